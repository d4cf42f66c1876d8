using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using NationalInstruments.Skyline.SkylineUtilities.Http;

namespace NationalInstruments.Skyline.OpcClient.Http
{
     /// <summary>
     /// This class represents the list of operations available on the HTTP interface.
     /// </summary>
     [GeneratedCode("ixtalix-swagger-codegen", "1.1.0")]
     public class V1Operations
     {
          /// <summary>
          /// Class constrcutor.
          /// </summary>
          /// <param name="privileges">collection of privilages to determine the availablity of the var operations</param>
          public V1Operations(ICollection<string> privileges)
          {
               var read = privileges.Contains("Read");
               var write = privileges.Contains("Write");

               Operations = new Dictionary<string, Operation>
               {
                    {"getCertificate", new Operation{Available = read, Version = 1}},
                    {"uploadCertificates", new Operation{Available = write, Version = 1}},
                    {"deleteCertificates", new Operation{Available = write, Version = 1}},
                    {"getEndpoints", new Operation{Available = read, Version = 1}},
                    {"getsessions", new Operation{Available = read, Version = 1}},
                    {"modifysessions", new Operation{Available = write, Version = 1}},
                    {"deletesessions", new Operation{Available = write, Version = 1}},
                    {"getmonitoreditems", new Operation{Available = read, Version = 1}},
                    {"modifymonitoreditems", new Operation{Available = write, Version = 1}},
                    {"deletemonitoreditems", new Operation{Available = write, Version = 1}},
                    {"browsenode", new Operation{Available = read, Version = 1}},
                    {"readnode", new Operation{Available = read, Version = 1}}
               };
          }

          /// <summary>
          /// Gets or Sets Operations
          /// </summary>
          [JsonProperty("operations")]
          public Dictionary<string, Operation> Operations { get; set; }
     }
}
