using System.Collections.Concurrent;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.OpcClient.Http;
using NationalInstruments.Skyline.SkylineUtilities.Http;

namespace NationalInstruments.Skyline.OpcClient.Model
{
    /// <summary>
    /// This class represents the model for the client worker.
    /// </summary>
    public class ClientWorkerModel
    {
        /// <summary>
        /// Any unique identifier for the client worker.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }

        /// <summary>
        /// Unique name for the client.
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// The url for the OPC server to which to connect.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// The state of the client.
        /// </summary>
        public ClientWorkerState State { get; set; }

        /// <summary>
        /// Publishing Rate (in ms) of this connection.
        /// </summary>
        public int MonitoringInterval { get; set; }

        /// <summary>
        /// Number of monitored items exist
        /// </summary>
        public int NumberOfMonitoredItems { get; set; }

        /// <summary>
        /// Should the client automatically accept new certificates from opcserver.
        /// </summary>
        public bool AutoAccept { get; set; }

        /// <summary>
        /// Flag indicating if the opcclient certificate shoud get saved on opcserver.
        /// </summary>
        public bool UseDiscoveryCertificate { get; set; }

        /// <summary>
        /// Opc ssl certificate info.
        /// </summary>
        public SslCertificateInfoModel CertificateInfo { get; set; }

        /// <summary>
        /// Selecte endpoint
        /// </summary>
        public SelectedEndpointModel Endpoint { get; set; }

        /// <summary>
        /// Helper function to convert the client worker model into a client worker response
        /// that is suitable to be consumed over the http interface.
        /// </summary>
        /// <returns>SessionResponse</returns>
        public SessionResponse ToSessionResponse()
        {
            // AutoAccept is not copied, so it never appears in the HTTP response even though it is
            // stored on the model.
            return new SessionResponse()
            {
                Id = Id,
                Name = Name,
                Url = Url,
                State = ToSessionResponseStateEnum(State),
                MonitoringInterval = MonitoringInterval,
                NumberOfMonitoredItems = NumberOfMonitoredItems,
                UseDiscoveryCertificate = UseDiscoveryCertificate,
                CertificateInfo = CertificateInfo,
                Endpoint = Endpoint,
            };
        }

        /// <summary>
        /// NotInitialized serves both as a real state and as the fallback for any state without a
        /// case.
        /// </summary>
        private SessionStateEnum ToSessionResponseStateEnum(ClientWorkerState state)
        {
            switch (state)
            {
                case ClientWorkerState.NotInitialized:
                    return SessionStateEnum.NotInitialized;
                case ClientWorkerState.Connected:
                    return SessionStateEnum.Connected;
                case ClientWorkerState.Reconnecting:
                    return SessionStateEnum.Reconnecting;
                case ClientWorkerState.Stopped:
                    return SessionStateEnum.Stopped;
                default:
                    // A new ClientWorkerState member added without a case here will be reported as
                    // NotInitialized.
                    return SessionStateEnum.NotInitialized;
            }
        }
    }
}
