using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NationalInstruments.Skyline.OpcClient.Http
{
     /// <summary>
     /// Represents a new monitored item.
     /// </summary>
     [GeneratedCode("ixtalix-swagger-codegen", "1.1.0")]
     public class NewMonitoredItem
     {
          /// <summary>
          /// Tagpath of the item.
          /// </summary>
          [JsonProperty("displayName", Required = Required.Always)]
          public string DisplayName { get; set; }

          /// <summary>
          /// Nodeid of the item.
          /// </summary>
          [JsonProperty("opcNodeId", Required = Required.Always)]
          public string OpcNodeId { get; set; }

          /// <summary>
          /// Direction of the monitored item, nbw Read/Write monitored Item can be created.
          /// </summary>
          [JsonProperty("direction", DefaultValueHandling = DefaultValueHandling.Populate)]
          [DefaultValue(MonitoredItemDirectionEnum.Read)]
          public MonitoredItemDirectionEnum Direction { get; set; }

          /// <summary>
          /// Sampling interval for the new monitored item.
          /// </summary>
          [JsonProperty("opcSamplingInterval", DefaultValueHandling = DefaultValueHandling.Populate)]
          [DefaultValue(0)]
          public int OpcSamplingInterval { get; set; }

          /// <summary>
          /// Queue size to use for the new monitored item.
          /// </summary>
          [JsonProperty("opcQueueSize", DefaultValueHandling = DefaultValueHandling.Populate)]
          [DefaultValue(1000)]
          public int OpcQueueSize { get; set; }
     }
}
