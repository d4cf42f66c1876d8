using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NationalInstruments.Skyline.OpcClient.Http
{
    /// <summary>
    /// Object containing attributes associated with a Node.
    /// </summary>
    [GeneratedCode("ixtalix-swagger-codegen", "1.1.0")]
    public class ReadAttributesResponse
    {
        /// <summary>
        /// Gets or Sets Attributes
        /// </summary>
        [JsonProperty("attributes")]
        public Dictionary<string, string> Attributes { get; set; }

        /// <summary>
        /// Flag indicating if the associated node is compatible for creating a tag.
        /// </summary>
        [JsonProperty("isCompatibleForTag")]
        public bool? IsCompatibleForTag { get; set; }
    }
}
