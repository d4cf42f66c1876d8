using System.CodeDom.Compiler;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NationalInstruments.Skyline.OpcClient.Http
{
     /// <summary>
     /// Data type of the tag of a monitored item.
     /// </summary>
     [GeneratedCode("ixtalix-swagger-codegen", "1.1.0")]
     [JsonConverter(typeof(StringEnumConverter))]
     public enum DatatypeEnum
     {
          None,
          Int,
          Boolean,
          Uint64,
          Double,
          String,
          DateTime
     }
}
