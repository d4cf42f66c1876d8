using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NationalInstruments.Skyline.OpcClient.Http
{
     /// <summary>
     /// Representation of MonitoredItem object when sent by HTTP.
     /// </summary>
     [GeneratedCode("ixtalix-swagger-codegen", "1.1.0")]
     public class MonitoredItemResponse
     {
          /// <summary>
          /// Gets or Sets Id
          /// </summary>
          [JsonProperty("id")]
          public string Id { get; set; }

          /// <summary>
          /// SessionId
          /// </summary>
          [JsonProperty("sessionId")]
          public string SessionId { get; set; }

          /// <summary>
          /// Gets or Sets DataType
          /// </summary>
          [JsonProperty("dataType")]
          public DatatypeEnum? DataType { get; set; }

          /// <summary>
          /// TagPath of the associated tag.
          /// </summary>
          [JsonProperty("displayName")]
          public string DisplayName { get; set; }

          /// <summary>
          /// NodeId.
          /// </summary>
          [JsonProperty("opcNodeId")]
          public string OpcNodeId { get; set; }

          /// <summary>
          /// Gets or Sets Direction
          /// </summary>
          [JsonProperty("direction", DefaultValueHandling = DefaultValueHandling.Populate)]
          [DefaultValue(MonitoredItemDirectionEnum.Read)]
          public MonitoredItemDirectionEnum Direction { get; set; }

          /// <summary>
          /// Sampling Interval.
          /// </summary>
          [JsonProperty("opcSamplingInterval")]
          public int? OpcSamplingInterval { get; set; }

          /// <summary>
          /// Queue size.
          /// </summary>
          [JsonProperty("opcQueueSize")]
          public int? OpcQueueSize { get; set; }

          /// <summary>
          /// State of the monitoreditem.
          /// </summary>
          [JsonProperty("state")]
          public MonitoredItemStateEnum? State { get; set; }
     }
}
