using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;
using Opc.Ua.Client;

namespace NationalInstruments.Skyline.OpcClient.Model
{
    /// <summary>
    /// Class representing OPC monitored item updates
    /// </summary>
    public class OpcMonitoredItemUpdates
    {
        /// <summary>
        /// OpcNodeId of monitored item
        /// </summary>
        public string OpcNodeId { get; set; }

        /// <summary>
        /// List of updates
        /// </summary>
        public List<Opc.Ua.Variant> Updates { get; set; }
    }
}
