using System.CodeDom.Compiler;
using System.Collections.Generic;
using NationalInstruments.Skyline.OpcClient.Auth;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.OpcClient.Http
{
     /// <summary>
     /// An endpoint offered by an OPC UA server.
     /// </summary>
     [GeneratedCode("ixtalix-swagger-codegen", "1.1.0")]
     public class SessionEndpointModel
     {
          /// <summary>
          /// Message security mode of the endpoint.
          /// </summary>
          [JsonProperty("securityMode")]
          public SecurityModeEnum SecurityMode { get; set; }

          /// <summary>
          /// Security policy of the endpoint, the part of its URI after '#'.
          /// </summary>
          [JsonProperty("securityPolicy")]
          public string SecurityPolicy { get; set; }

          /// <summary>
          /// Certificate of the server, null when it cannot be read.
          /// </summary>
          [JsonProperty("certificateInfo")]
          public SslCertificateInfoModel CertificateInfo { get; set; }

          /// <summary>
          /// User identities the endpoint accepts.
          /// </summary>
          [JsonProperty("supportedUserIdentities")]
          public List<SessionUserToken> SupportedUserIdentities { get; set; }
     }
}
