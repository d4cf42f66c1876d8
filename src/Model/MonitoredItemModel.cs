using System;
using System.Collections.Concurrent;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using NationalInstruments.Skyline.OpcClient.Http;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;

namespace NationalInstruments.Skyline.OpcClient.Model
{
    /// <summary>
    /// This class represents an opc monitored item.
    /// </summary>
    public class MonitoredItemModel
    {
        /// <summary>
        /// OpcClient unique identifier for the monitored item.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string Id { get; set; }

        /// <summary>
        /// The identifier of the session containing the monitored item.
        /// </summary>
        public string SessionId { get; set; }

        /// <summary>
        /// The data type as used within Skyline.
        /// </summary>
        public DataType DataType { get; set; }

        /// <summary>
        /// The data type as used within the underlying OPC UA library.
        /// </summary>
        public string OpcDataType { get; set; }

        /// <summary>
        /// Direction of monitored item (read/write)
        /// </summary>
        public MonitoredItemDirectionEnum Direction { get; set; }

        /// <summary>
        /// Tag path of the monitored item.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// The node id of the monitored item.
        /// </summary>
        public string OpcNodeId { get; set; }

        /// <summary>
        /// The sampling interval of the monitored item.
        /// </summary>
        public int OpcSamplingInterval { get; set; }

        /// <summary>
        /// The queue size of the monitored item.
        /// </summary>
        public UInt32 OpcQueueSize { get; set; }

        /// <summary>
        /// State of the monitored item.
        /// </summary>
        public MonitoredItemState State { get; set; }


        /// <summary>
        /// Helper function to convert this model to a http response over the http interface.
        /// </summary>
        /// <returns></returns>
        public MonitoredItemResponse ToHttpResponse()
        {
            return new MonitoredItemResponse
            {
                Id = this.Id,
                SessionId = this.SessionId,
                DataType = this.ToMonitoredItemResponseDataTypeEnum(this.DataType),
                DisplayName = this.DisplayName,
                OpcSamplingInterval = this.OpcSamplingInterval,
                OpcQueueSize = (int) this.OpcQueueSize,
                OpcNodeId = this.OpcNodeId,
                Direction = this.Direction,
                State = this.ToMonitoredItemResponseStateEnum(this.State)
            };
        }

        /// <summary>
        /// Unknown states fall back to Monitoring, not to an error state, so a new
        /// MonitoredItemState member is shown as Monitoring until a case is added.
        /// </summary>
        private MonitoredItemStateEnum ToMonitoredItemResponseStateEnum(MonitoredItemState state)
        {
            switch (state)
            {
                case MonitoredItemState.NoTagExist:
                    return MonitoredItemStateEnum.NoTagExists;
                case MonitoredItemState.Monitoring:
                    return MonitoredItemStateEnum.Monitoring;
                case MonitoredItemState.Paused:
                    return MonitoredItemStateEnum.Paused;
                default:
                    return MonitoredItemStateEnum.Monitoring;
            }
        }

        /// <summary>
        /// Only six data types have a response equivalent. Every other DataType member is reported
        /// as DatatypeEnum.None.
        /// </summary>
        private DatatypeEnum ToMonitoredItemResponseDataTypeEnum(DataType dataType)
        {
            switch (dataType)
            {
                case DataType.I4:
                    return DatatypeEnum.Int;
                case DataType.Bool:
                    return DatatypeEnum.Boolean;
                case DataType.U8:
                    return DatatypeEnum.Uint64;
                case DataType.Dbl:
                    return DatatypeEnum.Double;
                case DataType.String:
                    return DatatypeEnum.String;
                case DataType.TimeStamp:
                    return DatatypeEnum.DateTime;
                default:
                    return DatatypeEnum.None;
            }
        }
    }
}
