using System;
using System.CodeDom.Compiler;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NationalInstruments.Skyline.OpcClient.Http
{
     /// <summary>
     /// This is used to provide roor endpoint management access to the OpcClient Web Service.
     /// </summary>
     [GeneratedCode("ixtalix-swagger-codegen", "1.1.0")]
     public class RootEndpointResponse
     {
          /// <summary>
          /// Gets or Sets V1
          /// </summary>
          [JsonProperty("v1")]
          public V1Operations V1 { get; set; }

          /// <summary>
          /// Gets or Sets Version
          /// </summary>
          [JsonProperty("version")]
          public string Version { get; set; }
     }
}
