// Stand-in for the OPC UA .NET stack's transport and discovery (Opc.Ua): the OPC UA conversation is
// handed to node-opcua in a child process (bridge.js), one per Session or DiscoveryClient, JSON lines
// on its stdin/stdout.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Opc.Ua;

/// <summary>One node process running bridge.js.</summary>
internal sealed class NodeBridge : IDisposable
{
    private readonly Process _process;
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonObject>> _pending = new ConcurrentDictionary<long, TaskCompletionSource<JsonObject>>();
    private readonly object _writeLock = new object();
    private long _nextId;
    private int _disposed;
    private volatile bool _exited;
    private volatile string _lostText;

    public NodeBridge()
    {
        string dir = Environment.GetEnvironmentVariable("OPCUA_BRIDGE_DIR");
        if (string.IsNullOrEmpty(dir))
        {
            dir = typeof(NodeBridge).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "OpcUaBridgeDirectory")?.Value;
        }
        var start = new ProcessStartInfo("node")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            WorkingDirectory = dir, StandardOutputEncoding = Encoding.UTF8, StandardInputEncoding = new UTF8Encoding(false)
        };
        start.ArgumentList.Add(Path.Combine(dir ?? ".", "bridge.js"));
        try
        {
            _process = Process.Start(start);
        }
        catch (Exception e) when (e is Win32Exception || e is InvalidOperationException)
        {
            throw new ServiceResultException(StatusCodes.BadInternalError, "Cannot start the OPC UA bridge (node): " + e.Message);
        }
        _process.ErrorDataReceived += (s, e) => { if (e.Data != null) Console.Error.WriteLine("[opcua-bridge] " + e.Data); };
        _process.BeginErrorReadLine();
        new Thread(ReadLoop) { IsBackground = true, Name = "opcua-bridge" }.Start();
    }

    /// <summary>Raised on the reader thread for each event line (data changes).</summary>
    public event Action<JsonObject> EventReceived;

    public bool IsAlive => !_exited;

    private void ReadLoop()
    {
        try
        {
            string line;
            while ((line = _process.StandardOutput.ReadLine()) != null)
            {
                JsonObject message;
                try { message = JsonNode.Parse(line) as JsonObject; }
                catch (JsonException) { Console.Error.WriteLine("[opcua-bridge] " + line); continue; }
                if (message == null) continue;
                if (message["id"] != null)
                {
                    if (_pending.TryRemove((long)message["id"], out var waiter)) waiter.TrySetResult(message);
                }
                else if ((string)message["event"] == "lost")
                {
                    _lostText = (string)message["text"];
                }
                else
                {
                    try { EventReceived?.Invoke(message); }
                    catch (Exception e) { Console.Error.WriteLine("[opcua-bridge] event handler failed: " + e); }
                }
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
        {
        }
        _exited = true;
        foreach (long id in _pending.Keys)
        {
            if (_pending.TryRemove(id, out var waiter)) waiter.TrySetResult(null);
        }
    }

    private ServiceResultException Closed() =>
        new ServiceResultException(StatusCodes.BadConnectionClosed, _lostText ?? "The connection to the OPC UA server is closed.");

    /// <summary>Sends one request and waits for its answer; errors become ServiceResultException.</summary>
    public JsonNode Call(string op, JsonObject request, int timeoutMs)
    {
        request ??= new JsonObject();
        long id = Interlocked.Increment(ref _nextId);
        request["id"] = id;
        request["op"] = op;
        var waiter = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = waiter;
        try
        {
            if (_exited) throw Closed();
            lock (_writeLock)
            {
                _process.StandardInput.WriteLine(request.ToJsonString());
                _process.StandardInput.Flush();
            }
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
        {
            _pending.TryRemove(id, out _);
            throw Closed();
        }
        if (!waiter.Task.Wait(timeoutMs))
        {
            _pending.TryRemove(id, out _);
            throw new ServiceResultException(StatusCodes.BadTimeout, $"No answer to '{op}' within {timeoutMs} ms.");
        }
        JsonObject message = waiter.Task.Result ?? throw Closed();
        if (message["error"] is JsonObject error)
        {
            uint code = (uint)error["code"];
            StatusCodes.Learn(code, (string)error["name"]);
            throw new ServiceResultException(code, (string)error["text"]);
        }
        return message["result"];
    }

    /// <summary>Ends the process: asks it to close, then kills it if it does not end soon.</summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        if (!_exited)
        {
            try { Call("close", null, 2000); }
            catch (ServiceResultException) { }
        }
        try
        {
            if (!_process.WaitForExit(300)) _process.Kill(true); // node can take seconds to end (host name lookups)
        }
        catch (Exception e) when (e is InvalidOperationException || e is Win32Exception || e is NotSupportedException)
        {
        }
    }

    // Values travel as {t: OPC UA type name, v: value, a: 1 for arrays}; 64-bit integers as decimal text.
    private static readonly Dictionary<string, (Type Type, Func<JsonNode, object> Read)> Readers = new Dictionary<string, (Type, Func<JsonNode, object>)>
    {
        ["Boolean"] = (typeof(bool), n => (bool)n), ["SByte"] = (typeof(sbyte), n => (sbyte)n), ["Byte"] = (typeof(byte), n => (byte)n),
        ["Int16"] = (typeof(short), n => (short)n), ["UInt16"] = (typeof(ushort), n => (ushort)n), ["Int32"] = (typeof(int), n => (int)n),
        ["UInt32"] = (typeof(uint), n => (uint)n), ["Float"] = (typeof(float), n => (float)n), ["Double"] = (typeof(double), n => (double)n),
        ["Int64"] = (typeof(long), n => long.Parse((string)n, CultureInfo.InvariantCulture)),
        ["UInt64"] = (typeof(ulong), n => ulong.Parse((string)n, CultureInfo.InvariantCulture)),
        ["String"] = (typeof(string), n => (string)n), ["Guid"] = (typeof(Guid), n => Guid.Parse((string)n)),
        ["DateTime"] = (typeof(DateTime), n => DateTime.Parse((string)n, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)),
        ["ByteString"] = (typeof(byte[]), n => Convert.FromBase64String((string)n)),
        ["NodeId"] = (typeof(NodeId), n => NodeId.Parse((string)n)), ["ExpandedNodeId"] = (typeof(NodeId), n => NodeId.Parse((string)n)),
        ["QualifiedName"] = (typeof(QualifiedName), n => new QualifiedName((string)n["name"], (ushort)n["ns"])),
        ["LocalizedText"] = (typeof(LocalizedText), n => new LocalizedText((string)n["locale"], (string)n["text"])),
        ["StatusCode"] = (typeof(StatusCode), n => new StatusCode((uint)n))
    };

    internal static object DecodeValue(JsonNode variant)
    {
        string type = (string)variant?["t"];
        JsonNode value = variant?["v"];
        if (type == null || value == null) return null;
        if (!Readers.TryGetValue(type, out var reader))
        {
            // In this stub, an OPC UA type with no reader comes back as a string holding its JSON
            // text, and ExpandedNodeId comes back as a plain NodeId. The real stack decodes each
            // built-in type and structure to its own class.
            reader = (typeof(string), n => n is JsonValue v && v.TryGetValue(out string s) ? s : n.ToJsonString());
        }
        object Read(JsonNode n) => n == null ? null : reader.Read(n);
        if (variant["a"] == null) return Read(value);
        JsonArray items = value.AsArray();
        Array array = Array.CreateInstance(reader.Type, items.Count);
        for (int i = 0; i < items.Count; i++) array.SetValue(Read(items[i]), i);
        return array;
    }

    /// <summary>
    /// Only the CLR types listed below can be written here, and any other value throws
    /// BadNotSupported. The real stack encodes every Variant type, such as byte arrays, NodeIds and
    /// arrays. DateTime is sent with millisecond precision, which drops the sub-millisecond ticks
    /// that an OPC UA DateTime keeps.
    /// </summary>
    internal static JsonObject EncodeValue(object value)
    {
        (string, JsonNode) encoded = value switch
        {
            null => ("Null", (JsonNode)null), bool b => ("Boolean", b), sbyte sb => ("SByte", sb), byte by => ("Byte", by), short sh => ("Int16", sh),
            ushort us => ("UInt16", us), int i => ("Int32", i), uint ui => ("UInt32", ui), float f => ("Float", f), double d => ("Double", d),
            long l => ("Int64", l.ToString(CultureInfo.InvariantCulture)), ulong ul => ("UInt64", ul.ToString(CultureInfo.InvariantCulture)),
            string s => ("String", s),
            DateTime t => ("DateTime", (t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : t).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)),
            _ => throw new ServiceResultException(StatusCodes.BadNotSupported, $"Values of type {value.GetType().Name} cannot be written.")
        };
        return new JsonObject { ["t"] = encoded.Item1, ["v"] = encoded.Item2 };
    }

    internal static StatusCode DecodeStatus(JsonNode item)
    {
        uint code = (uint)item["s"];
        StatusCodes.Learn(code, (string)item["sn"]);
        return code;
    }

    internal static DataValue DecodeDataValue(JsonNode item)
    {
        string time = (string)item["t"];
        // Only the status and the source timestamp are read from the answer. ServerTimestamp and
        // the picosecond fields keep their defaults even when a read asks for both timestamps,
        // whereas the real stack fills them from the server's response.
        return new DataValue(new Variant(DecodeValue(item["v"])))
        {
            StatusCode = DecodeStatus(item),
            SourceTimestamp = time == null ? DateTime.MinValue : DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
        };
    }
}

/// <summary>Timeouts for the calls to a server.</summary>
public class EndpointConfiguration
{
    /// <summary>The longest wait for one operation, in milliseconds.</summary>
    public int OperationTimeout { get; set; } = 15000;
    internal ApplicationConfiguration Application { get; set; }
    public static EndpointConfiguration Create(ApplicationConfiguration applicationConfiguration) => new EndpointConfiguration { Application = applicationConfiguration };
}

/// <summary>An endpoint chosen for a session.</summary>
public class ConfiguredEndpoint
{
    /// <summary>
    /// The collection argument is ignored in this stub; the real class keeps it as the collection
    /// that owns the endpoint.
    /// </summary>
    public ConfiguredEndpoint(object collection, EndpointDescription description, EndpointConfiguration configuration)
    {
        Description = description;
        Configuration = configuration ?? new EndpointConfiguration();
    }
    public EndpointDescription Description { get; }
    public EndpointConfiguration Configuration { get; }
}

/// <summary>Asks a server for its endpoints.</summary>
public class DiscoveryClient : IDisposable
{
    private readonly Uri _url;
    private readonly EndpointConfiguration _configuration;
    private readonly NodeBridge _bridge;

    private DiscoveryClient(Uri url, EndpointConfiguration configuration)
    {
        _url = url;
        _configuration = configuration ?? new EndpointConfiguration();
        _bridge = new NodeBridge();
    }

    public static DiscoveryClient Create(Uri discoveryUrl, EndpointConfiguration configuration)
    {
        if (discoveryUrl == null) throw new ServiceResultException(StatusCodes.BadTcpEndpointUrlInvalid, "No discovery URL.");
        return new DiscoveryClient(discoveryUrl, configuration);
    }

    public EndpointDescriptionCollection GetEndpoints(IList<string> profileUris = null)
    {
        JsonObject request = _configuration.Application?.BridgeArgs() ?? new JsonObject();
        request["url"] = _url.OriginalString;
        request["timeout"] = _configuration.OperationTimeout;
        request["profileUris"] = new JsonArray((profileUris ?? new string[0]).Select(x => (JsonNode)x).ToArray());
        JsonNode result = _bridge.Call("endpoints", request, _configuration.OperationTimeout);
        // Only the URL, security mode and policy, transport profile, certificate and each token's
        // id, type and policy are filled in. The real stack returns the whole endpoint
        // description, including the server description and security level.
        return new EndpointDescriptionCollection(result.AsArray().Select(e => new EndpointDescription
        {
            EndpointUrl = (string)e["url"],
            SecurityMode = (MessageSecurityMode)(int)e["mode"],
            SecurityPolicyUri = (string)e["policy"],
            TransportProfileUri = (string)e["transport"],
            ServerCertificate = e["cert"] == null ? null : Convert.FromBase64String((string)e["cert"]),
            UserIdentityTokens = new UserTokenPolicyCollection(e["tokens"].AsArray().Select(t => new UserTokenPolicy
            {
                PolicyId = (string)t["id"], TokenType = (UserTokenType)(int)t["type"], SecurityPolicyUri = (string)t["policy"]
            }))
        }));
    }

    public void Close() => _bridge.Dispose();
    public void Dispose() => Close();
}
