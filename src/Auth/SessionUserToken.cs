using System.CodeDom.Compiler;
using NationalInstruments.Skyline.OpcClient.Http;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.OpcClient.Auth
{
     /// <summary>
     /// A user identity token that an OPC UA endpoint accepts.
     /// </summary>
     [GeneratedCode("ixtalix-swagger-codegen", "1.1.0")]
     public class SessionUserToken
     {
          /// <summary>
          /// Type of the user identity token.
          /// </summary>
          [JsonProperty("tokenType")]
          public UserTokenTypeEnum TokenType { get; set; }

          /// <summary>
          /// Security policy URI used to encrypt the token, empty when the endpoint's own policy applies.
          /// </summary>
          [JsonProperty("userTokenSecurityPolicy")]
          public string UserTokenSecurityPolicy { get; set; }
     }
}
