using System.CodeDom.Compiler;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;

namespace NationalInstruments.Skyline.OpcClient.Http
{
     [GeneratedCode("ixtalix-swagger-codegen", "1.1.0")]
     public class PartialSuccess
     {
          [JsonProperty("failed")]
          public List<string> Failed { get; set; }

          [JsonProperty("error")]
          public HttpError Error { get; set; }
     }

}
