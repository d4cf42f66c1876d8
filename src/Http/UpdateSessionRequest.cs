using System.CodeDom.Compiler;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.OpcClient.Http
{
     /// <summary>
     /// New name and monitoring interval of a session.
     /// </summary>
     [GeneratedCode("ixtalix-swagger-codegen", "1.1.0")]
     public class UpdateSessionRequest
     {
          /// <summary>
          /// Id of the session.
          /// </summary>
          [JsonProperty("sessionId", Required = Required.Always)]
          public string SessionId { get; set; }

          /// <summary>
          /// New name of the session.
          /// </summary>
          [JsonProperty("name", Required = Required.Always)]
          public string Name { get; set; }

          /// <summary>
          /// New monitoring interval in ms.
          /// </summary>
          [JsonProperty("monitoringInterval", Required = Required.Always)]
          public int MonitoringInterval { get; set; }
     }
}
