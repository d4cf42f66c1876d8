using System;
using NationalInstruments.Skyline.OpcClient.Http;
using Opc.Ua.Client;

namespace NationalInstruments.Skyline.OpcClient.Model
{
    /// <summary>
    /// This class is used to represent a opcmonitoreditem in the form
    /// the underlying Opc UA library needs it in to create the item on the server.
    /// </summary>
    internal class OpcMonitoredItem
    {
        public string NodeId { get; set; }
        public Int32 SamplingInterval { get; set; }
        public UInt32 QueueSize { get; set; }

        /// <summary>
        /// Builds the form of a monitored item that the OPC UA library needs, from a stored model,
        /// an HTTP request, or a live library item.
        /// </summary>
        public OpcMonitoredItem(MonitoredItemModel monitoredItem)
        {
            NodeId = monitoredItem.OpcNodeId;
            SamplingInterval = monitoredItem.OpcSamplingInterval;
            QueueSize = monitoredItem.OpcQueueSize;
        }

        public OpcMonitoredItem(NewMonitoredItem monitoredItem)
        {
            NodeId = monitoredItem.OpcNodeId;
            SamplingInterval = monitoredItem.OpcSamplingInterval;
            // OpcQueueSize arrives as an int, so a negative request value casts to a very large
            // uint. For example, -1 becomes 4294967295.
            QueueSize = (uint)monitoredItem.OpcQueueSize;
        }

        public OpcMonitoredItem(Opc.Ua.Client.MonitoredItem monitoredItem)
        {
            // The node id is turned back into its string form so that items read from the server
            // can be compared with stored OpcNodeId strings.
            NodeId = monitoredItem.StartNodeId.Format();
            SamplingInterval = monitoredItem.SamplingInterval;
            QueueSize = monitoredItem.QueueSize;
        }
    }
}
