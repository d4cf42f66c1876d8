using System.CodeDom.Compiler;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NationalInstruments.Skyline.OpcClient.Http
{
     /// <summary>
     /// State of a monitored item.
     /// </summary>
     [GeneratedCode("ixtalix-swagger-codegen", "1.1.0")]
     [JsonConverter(typeof(StringEnumConverter))]
     public enum MonitoredItemStateEnum
     {
          Monitoring,
          Paused,
          NoTagExists
     }
}
