using System;
using System.Globalization;
using Opc.Ua;
using Opc.Ua.Client;

namespace NationalInstruments.Skyline.OpcClient
{
    /// <summary>
    /// Turns the attribute values that a client worker reads into the texts it reports.
    /// </summary>
    public static class ClientWorkerUtils
    {
        /// <summary>
        /// Gets the text of an attribute value: the name of a NodeClass or ValueRank, the display name
        /// of a DataType node (read through the session), and the plain text of any other value.
        /// </summary>
        /// <param name="session">Session to read the display name of a data type with.</param>
        /// <param name="attributeId">Id of the attribute the value belongs to.</param>
        /// <param name="value">Value of the attribute.</param>
        public static string GetAttributeDisplayText(Session session, uint attributeId, Variant value)
        {
            if (value.Value == null)
            {
                return string.Empty;
            }

            if (attributeId == Attributes.NodeClass)
            {
                return ((NodeClass)Convert.ToInt32(value.Value, CultureInfo.InvariantCulture)).ToString();
            }

            if (attributeId == Attributes.ValueRank)
            {
                return GetValueRankName(Convert.ToInt32(value.Value, CultureInfo.InvariantCulture));
            }

            NodeId dataTypeId = value.Value as NodeId;
            if ((attributeId == Attributes.DataType) && (dataTypeId != null))
            {
                return GetDisplayName(session, dataTypeId);
            }

            return value.ToString();
        }

        private static string GetValueRankName(int valueRank)
        {
            switch (valueRank)
            {
                case ValueRanks.ScalarOrOneDimension:
                    return "ScalarOrOneDimension";
                case ValueRanks.Any:
                    return "Any";
                case ValueRanks.Scalar:
                    return "Scalar";
                case ValueRanks.OneOrMoreDimensions:
                    return "OneOrMoreDimensions";
                case ValueRanks.OneDimension:
                    return "OneDimension";
                default:
                    return valueRank.ToString(CultureInfo.InvariantCulture);
            }
        }

        private static string GetDisplayName(Session session, NodeId nodeId)
        {
            ReadValueIdCollection nodesToRead = new ReadValueIdCollection
            {
                new ReadValueId { NodeId = nodeId, AttributeId = Attributes.DisplayName }
            };

            session.Read(null, 0, TimestampsToReturn.Neither, nodesToRead, out DataValueCollection results, out DiagnosticInfoCollection diagnosticInfos);

            // A data type whose display name cannot be read is named by its node id.
            if ((results.Count == 0) || StatusCode.IsBad(results[0].StatusCode) || (results[0].Value == null))
            {
                return nodeId.Format();
            }
            return results[0].Value.ToString();
        }
    }
}
