using System.CodeDom.Compiler;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NationalInstruments.Skyline.OpcClient.Http
{
     /// <summary>
     /// Direction of a monitored item: Read carries node values to the tag, Write carries tag values to the node.
     /// </summary>
     [GeneratedCode("ixtalix-swagger-codegen", "1.1.0")]
     [JsonConverter(typeof(StringEnumConverter))]
     public enum MonitoredItemDirectionEnum
     {
          Read,
          Write
     }
}
