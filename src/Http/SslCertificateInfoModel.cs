using System.CodeDom.Compiler;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.OpcClient.Http
{
     /// <summary>
     /// Information about a certificate.
     /// </summary>
     [GeneratedCode("ixtalix-swagger-codegen", "1.1.0")]
     public class SslCertificateInfoModel
     {
          /// <summary>
          /// Id of the certificate: its file name in the trusted store.
          /// </summary>
          [JsonProperty("id")]
          public string Id { get; set; }

          /// <summary>
          /// File name of the certificate.
          /// </summary>
          [JsonProperty("name")]
          public string Name { get; set; }

          /// <summary>
          /// Subject of the certificate.
          /// </summary>
          [JsonProperty("subjectName")]
          public string SubjectName { get; set; }

          /// <summary>
          /// Issuer of the certificate.
          /// </summary>
          [JsonProperty("issuerName")]
          public string IssuerName { get; set; }

          /// <summary>
          /// Start of the validity period.
          /// </summary>
          [JsonProperty("validFrom")]
          public string ValidFrom { get; set; }

          /// <summary>
          /// End of the validity period.
          /// </summary>
          [JsonProperty("validTo")]
          public string ValidTo { get; set; }

          /// <summary>
          /// Thumbprint of the certificate.
          /// </summary>
          [JsonProperty("thumbprint")]
          public string Thumbprint { get; set; }

          /// <summary>
          /// Flag indicating if the certificate is trusted.
          /// </summary>
          [JsonProperty("isCertificateTrusted")]
          public bool IsCertificateTrusted { get; set; }
     }
}
