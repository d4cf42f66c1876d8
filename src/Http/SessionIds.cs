using System.CodeDom.Compiler;
using System.ComponentModel;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.OpcClient.Http
{
     /// <summary>
     /// A session to delete.
     /// </summary>
     [GeneratedCode("ixtalix-swagger-codegen", "1.1.0")]
     public class SessionIds
     {
          /// <summary>
          /// Id of the session.
          /// </summary>
          [JsonProperty("sessionId", Required = Required.Always)]
          public string SessionId { get; set; }

          /// <summary>
          /// The tags of the session's monitored items are also removed.
          /// </summary>
          [JsonProperty("removeTags", DefaultValueHandling = DefaultValueHandling.Populate)]
          [DefaultValue(false)]
          public bool RemoveTags { get; set; }
     }
}
