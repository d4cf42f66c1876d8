using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NationalInstruments.Skyline.OpcClient.Http
{
     /// <summary>
     /// Represents an OPC node.
     /// </summary>
     [GeneratedCode("ixtalix-swagger-codegen", "1.1.0")]
     public class OpcNode
     {
          /// <summary>
          /// Creates an <see cref="OpcNode" /> tree from an XML element up to the given depth.
          /// </summary>
          public static OpcNode Create(XElement xmlTree, int depth)
          {
               if (depth < 0)
               {
                    return null;
               }

               var opcNode = new OpcNode(xmlTree);

               foreach (XElement child in xmlTree.Elements())
               {
                    var childNode = Create(child, depth-1);

                    if (childNode != null)
                         opcNode.OpcNodes.Add(childNode);
               }

               return opcNode;
          }

          private OpcNode(XElement node)
          {
               IsLeaf = Convert.ToBoolean(node.Attribute("IsLeaf")?.Value ?? "False");
               Id = node.Attribute("Id")?.Value ?? string.Empty;
               BrowsePath = node.Attribute("BrowsePath")?.Value ?? string.Empty;
               DisplayName = node.Attribute("DisplayName")?.Value ?? string.Empty;
               OpcNodes = new List<OpcNode>();
          }


          /// <summary>
          /// ID of the node.
          /// </summary>
          [JsonProperty("id")]
          public string Id { get; set; }

          /// <summary>
          /// DisplayName of the node.
          /// </summary>
          [JsonProperty("displayName")]
          public string DisplayName { get; set; }

          /// <summary>
          /// BrowsePath of the node.
          /// </summary>
          [JsonProperty("browsePath")]
          public string BrowsePath { get; set; }

          /// <summary>
          /// Gets or Sets IsLeaf
          /// </summary>
          [JsonProperty("isLeaf")]
          public bool? IsLeaf { get; set; }

          /// <summary>
          /// Array of child nodes.
          /// </summary>
          [JsonProperty("opcNodes")]
          public List<OpcNode> OpcNodes { get; set; }
     }
}
