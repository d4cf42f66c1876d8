using System.CodeDom.Compiler;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NationalInstruments.Skyline.OpcClient.Http
{
     /// <summary>
     /// Data to delete a monitored item.
     /// </summary>
     [GeneratedCode("ixtalix-swagger-codegen", "1.1.0")]
     public class MonitoredItemDeleteData
     {
          /// <summary>
          /// Gets or Sets Id
          /// </summary>
          [JsonProperty("id", Required = Required.Always)]
          public string Id { get; set; }

          /// <summary>
          /// Associated tag with the monitored item will also be removed if there is any
          /// </summary>
          [JsonProperty("removeTag", DefaultValueHandling = DefaultValueHandling.Populate)]
          [DefaultValue(false)]
          public bool RemoveTag { get; set; }

          /// <summary>
          /// OpcNodeId associated with the monitoreditem to delete.
          /// </summary>
          public string OpcNodeId { get; set; }

          /// <summary>
          /// Tagpath associated with the monitoreditem to delete
          /// </summary>
          public string DisplayName { get; set; }
     }
}
