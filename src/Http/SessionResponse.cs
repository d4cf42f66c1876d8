using System.CodeDom.Compiler;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.OpcClient.Http
{
     /// <summary>
     /// Representation of a session when sent by HTTP.
     /// </summary>
     [GeneratedCode("ixtalix-swagger-codegen", "1.1.0")]
     public class SessionResponse
     {
          /// <summary>
          /// Id of the session.
          /// </summary>
          [JsonProperty("id")]
          public string Id { get; set; }

          /// <summary>
          /// Name of the session.
          /// </summary>
          [JsonProperty("name")]
          public string Name { get; set; }

          /// <summary>
          /// URL of the OPC UA server.
          /// </summary>
          [JsonProperty("url")]
          public string Url { get; set; }

          /// <summary>
          /// State of the session.
          /// </summary>
          [JsonProperty("state")]
          public SessionStateEnum State { get; set; }

          /// <summary>
          /// Publishing interval in ms.
          /// </summary>
          [JsonProperty("monitoringInterval")]
          public int MonitoringInterval { get; set; }

          /// <summary>
          /// Number of monitored items.
          /// </summary>
          [JsonProperty("numberOfMonitoredItems")]
          public int NumberOfMonitoredItems { get; set; }

          /// <summary>
          /// Flag indicating if the discovery certificate is used.
          /// </summary>
          [JsonProperty("useDiscoveryCertificate")]
          public bool UseDiscoveryCertificate { get; set; }

          /// <summary>
          /// The server certificate saved from discovery.
          /// </summary>
          [JsonProperty("certificateInfo")]
          public SslCertificateInfoModel CertificateInfo { get; set; }

          /// <summary>
          /// Selected endpoint.
          /// </summary>
          [JsonProperty("endpoint")]
          public SelectedEndpointModel Endpoint { get; set; }
     }
}
