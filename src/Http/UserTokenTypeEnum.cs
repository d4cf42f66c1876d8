using System.CodeDom.Compiler;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NationalInstruments.Skyline.OpcClient.Http
{
     /// <summary>
     /// Type of a user identity token.
     /// </summary>
     [GeneratedCode("ixtalix-swagger-codegen", "1.1.0")]
     [JsonConverter(typeof(StringEnumConverter))]
     public enum UserTokenTypeEnum
     {
          Anonymous,
          Username,
          Certificate,
          Issuedtoken
     }
}
