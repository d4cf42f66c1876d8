// Stand-in for small pieces of the platform libraries that live in their own namespaces: the trace log
// interface, the platform's error codes, configuration sections and the HTTP Operation description.
using System.Collections.Generic;
using System.Net;
using NationalInstruments.Skyline.MessageBus;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.MessageBus.Interfaces
{
    /// <summary>Trace log of a service.</summary>
    public interface ITraceLogger
    {
        TracePoint MakeTracePoint(string name);
        void Log(TracePoint point, string format, params object[] args);
    }
}

namespace NationalInstruments.Skyline.MessageBus.Errors
{
    /// <summary>Errors of the platform itself.</summary>
    public static class SkylineErrorCodes
    {
        public static readonly ErrorCode RequestTimedOut = ErrorCode.Register("Skyline", "RequestTimedOut", "The request timed out.", HttpStatusCode.GatewayTimeout);
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages
{
    /// <summary>One configuration section: its name and its key/values.</summary>
    public class SectionKeyValues
    {
        public string Name { get; set; }
        public Dictionary<string, string> KeyValues { get; set; } = new Dictionary<string, string>();
    }
}

namespace NationalInstruments.Skyline.SkylineUtilities.Http
{
    /// <summary>An HTTP operation and whether the caller may use it.</summary>
    public class Operation
    {
        [JsonProperty("available")] public bool Available { get; set; }
        [JsonProperty("version")] public int Version { get; set; }
    }
}
