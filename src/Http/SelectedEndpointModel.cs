using System.CodeDom.Compiler;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.OpcClient.Http
{
     /// <summary>
     /// The endpoint and user identity chosen for a session.
     /// </summary>
     [GeneratedCode("ixtalix-swagger-codegen", "1.1.0")]
     public class SelectedEndpointModel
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
          /// Type of the user identity.
          /// </summary>
          [JsonProperty("tokenType")]
          public UserTokenTypeEnum TokenType { get; set; }

          /// <summary>
          /// Security policy URI of the user token.
          /// </summary>
          [JsonProperty("userTokenSecurityPolicy")]
          public string UserTokenSecurityPolicy { get; set; }

          /// <summary>
          /// User name, for the Username token type.
          /// </summary>
          [JsonProperty("userName")]
          public string UserName { get; set; }

          /// <summary>
          /// Password, for the Username token type. Stored encrypted.
          /// </summary>
          [JsonProperty("password")]
          public string Password { get; set; }
     }
}
