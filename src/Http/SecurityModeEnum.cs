using System.CodeDom.Compiler;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NationalInstruments.Skyline.OpcClient.Http
{
     /// <summary>
     /// Message security mode of an OPC UA endpoint.
     /// </summary>
     [GeneratedCode("ixtalix-swagger-codegen", "1.1.0")]
     [JsonConverter(typeof(StringEnumConverter))]
     public enum SecurityModeEnum
     {
          Invalid,
          None,
          Sign,
          SignAndEncrypt
     }
}
