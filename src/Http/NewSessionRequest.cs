using System.CodeDom.Compiler;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NationalInstruments.Skyline.OpcClient.Http
{
     /// <summary>
     /// Create new Session
     /// </summary>
     [GeneratedCode("ixtalix-swagger-codegen", "1.1.0")]
     public class NewSessionRequest
     {
          /// <summary>
          /// name of the session
          /// </summary>
          [JsonProperty("name", Required = Required.Always)]
          public string Name { get; set; }

          /// <summary>
          /// URL of service
          /// </summary>
          [JsonProperty("url", Required = Required.Always)]
          public string Url { get; set; }

          /// <summary>
          /// Monitoring interval for the new session.
          /// </summary>
          [JsonProperty("monitoringInterval", DefaultValueHandling = DefaultValueHandling.Populate)]
          [DefaultValue(10000)]
          public int MonitoringInterval { get; set; }

          /// <summary>
          /// Flag Indicating if certificate discovery should be used.
          /// </summary>
          [JsonProperty("useDiscoveryCertificate", Required = Required.Always)]
          public bool UseDiscoveryCertificate { get; set; }

          /// <summary>
          /// Selected endpoint
          /// </summary>
          [JsonProperty("endpoint", Required = Required.Always)]
          public SelectedEndpointModel Endpoint { get; set; }
     }
}
