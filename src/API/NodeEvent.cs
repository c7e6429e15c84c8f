/*
 * Holds one timestamped event of a node, as passed to addNodeEvent and returned by getNodeEvents.
 */
using System;

namespace TempReport.API
{
    public class NodeEvent
    {
        public uint SerialNumber { get; set; }
        public string Name { get; set; }
        public DateTime Time { get; set; }
        public string Data { get; set; }
    }
}
