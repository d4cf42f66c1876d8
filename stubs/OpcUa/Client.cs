// Stand-in for the OPC UA .NET stack's client (Opc.Ua.Client): Session, Subscription, MonitoredItem and
// SessionReconnectHandler, each call handed to a node-opcua bridge process (see Bridge.cs, bridge.js).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Opc.Ua.Client;

public delegate void KeepAliveEventHandler(Session session, KeepAliveEventArgs e);
public delegate void FastDataChangeNotificationEventHandler(Subscription subscription, DataChangeNotification notification, IList<string> stringTable);

public class KeepAliveEventArgs : EventArgs
{
    public KeepAliveEventArgs(ServiceResult status) { Status = status; }
    public ServiceResult Status { get; }
}

/// <summary>A session with a server, run by its own bridge process; raises KeepAlive every 2.5 s.</summary>
public class Session : IDisposable
{
    /// <summary>
    /// The keep-alive period is fixed in this stub. The real Session has a settable
    /// KeepAliveInterval.
    /// </summary>
    private const int KeepAlivePeriod = 2500, KeepAliveTimeout = 4000;
    private readonly List<Subscription> _subscriptions = new List<Subscription>();
    private readonly ApplicationConfiguration _configuration;
    private readonly ConfiguredEndpoint _endpoint;
    private readonly JsonObject _request;
    private NodeBridge _bridge;
    private Timer _keepAliveTimer;
    private int _outstanding, _defunct, _closed;

    private Session(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint, JsonObject request)
    {
        _configuration = configuration;
        _endpoint = endpoint;
        _request = request;
    }

    public event KeepAliveEventHandler KeepAlive;
    public int OutstandingRequestCount => _outstanding;
    public int DefunctRequestCount => _defunct;
    public Subscription DefaultSubscription { get; } = new Subscription();
    public NamespaceTable NamespaceUris { get; private set; }
    internal bool IsConnected => Volatile.Read(ref _closed) == 0 && _bridge.IsAlive;
    private int OperationTimeout => _endpoint.Configuration.OperationTimeout;

    /// <summary>Checks the server certificate (secured endpoint or user name), then connects and activates.</summary>
    public static Task<Session> Create(ApplicationConfiguration configuration, ConfiguredEndpoint endpoint, bool updateBeforeConnect,
        string sessionName, uint sessionTimeout, UserIdentity identity, IList<string> preferredLocales)
    {
        // updateBeforeConnect and preferredLocales are ignored in this stub. Only a UserName
        // identity sends credentials, so other identity types send none, whereas the real stack
        // also sends certificate and issued tokens.
        EndpointDescription description = endpoint.Description;
        JsonObject request = configuration.BridgeArgs();
        request["url"] = description.EndpointUrl;
        request["mode"] = (int)description.SecurityMode;
        request["policy"] = description.SecurityPolicyUri;
        request["timeout"] = endpoint.Configuration.OperationTimeout;
        request["sessionName"] = sessionName;
        request["sessionTimeout"] = sessionTimeout;
        if (identity?.TokenType == UserTokenType.UserName)
        {
            request["user"] = identity.UserName;
            request["password"] = identity.Password;
        }
        return Task.Run(() => new Session(configuration, endpoint, request).Open());
    }

    private Session Open()
    {
        EndpointDescription description = _endpoint.Description;
        if (description.SecurityPolicyUri != SecurityPolicies.None || _request["user"] != null)
        {
            X509Certificate2 certificate;
            try { certificate = X509CertificateLoader.LoadCertificate(description.ServerCertificate ?? new byte[0]); }
            catch (CryptographicException e) { throw new ServiceResultException(StatusCodes.BadCertificateInvalid, "The server certificate cannot be read: " + e.Message); }
            _configuration.CertificateValidator.Validate(certificate);
        }
        _bridge = new NodeBridge();
        _bridge.EventReceived += OnBridgeEvent;
        try
        {
            JsonNode result = _bridge.Call("connect", (JsonObject)_request.DeepClone(), OperationTimeout);
            NamespaceUris = new NamespaceTable(result["namespaces"].AsArray().Select(x => (string)x));
        }
        catch
        {
            _bridge.Dispose();
            throw;
        }
        _keepAliveTimer = new Timer(OnKeepAliveTimer, null, KeepAlivePeriod, Timeout.Infinite);
        return this;
    }

    /// <summary>A new session like this one, with this one's KeepAlive handlers moved to it.</summary>
    internal Session Recreate()
    {
        Session session = new Session(_configuration, _endpoint, _request).Open();
        session.KeepAlive = Interlocked.Exchange(ref KeepAlive, null);
        return session;
    }

    internal JsonNode Call(string op, JsonObject request, int timeoutMs = 0)
    {
        if (Volatile.Read(ref _closed) != 0) throw new ServiceResultException(StatusCodes.BadSessionClosed, "The session is closed.");
        Interlocked.Increment(ref _outstanding);
        try { return _bridge.Call(op, request, timeoutMs > 0 ? timeoutMs : OperationTimeout); }
        catch (ServiceResultException e) when (e.StatusCode == StatusCodes.BadTimeout) { Interlocked.Increment(ref _defunct); throw; }
        finally { Interlocked.Decrement(ref _outstanding); }
    }

    private void OnKeepAliveTimer(object state)
    {
        if (Volatile.Read(ref _closed) != 0) return;
        ServiceResult status;
        try { status = new ServiceResult(NodeBridge.DecodeStatus(Call("ping", null, KeepAliveTimeout))); }
        catch (ServiceResultException e) { status = e.Result; }
        foreach (KeepAliveEventHandler handler in KeepAlive?.GetInvocationList() ?? new Delegate[0])
        {
            try { handler(this, new KeepAliveEventArgs(status)); }
            catch (Exception e) { Console.Error.WriteLine("[opcua] KeepAlive handler failed: " + e); }
        }
        try { if (Volatile.Read(ref _closed) == 0) _keepAliveTimer.Change(KeepAlivePeriod, Timeout.Infinite); }
        catch (ObjectDisposedException) { }
    }

    private void OnBridgeEvent(JsonObject message)
    {
        if ((string)message["event"] != "data") return;
        Subscription subscription;
        lock (_subscriptions) subscription = _subscriptions.FirstOrDefault(x => x.BridgeId == (int)message["sub"]);
        subscription?.Enqueue(message["items"].AsArray().Select(x => new MonitoredItemNotification { ClientHandle = (uint)x["h"], Value = NodeBridge.DecodeDataValue(x) }));
    }

    public void AddSubscription(Subscription subscription)
    {
        subscription.Session = this;
        lock (_subscriptions) _subscriptions.Add(subscription);
    }

    internal void RemoveSubscription(Subscription subscription)
    {
        lock (_subscriptions) _subscriptions.Remove(subscription);
    }

    /// <summary>
    /// requestHeader, view and maxResultsToReturn are not sent, and continuationPoint is always
    /// null here. The real Session passes the limit to the server and returns the server's
    /// continuation point when more references remain. Display names also lose their locale.
    /// </summary>
    public void Browse(RequestHeader requestHeader, ViewDescription view, NodeId nodeToBrowse, uint maxResultsToReturn,
        BrowseDirection browseDirection, NodeId referenceTypeId, bool includeSubtypes, uint nodeClassMask,
        out byte[] continuationPoint, out ReferenceDescriptionCollection references)
    {
        JsonNode result = Call("browse", new JsonObject
        {
            ["node"] = (nodeToBrowse ?? NodeId.Null).Format(), ["dir"] = (int)browseDirection,
            ["ref"] = (referenceTypeId ?? NodeId.Null).Format(), ["sub"] = includeSubtypes, ["mask"] = nodeClassMask
        });
        continuationPoint = null;
        references = new ReferenceDescriptionCollection(result.AsArray().Select(x => new ReferenceDescription
        {
            NodeId = NodeId.Parse((string)x["n"]), BrowseName = new QualifiedName((string)x["b"]["name"], (ushort)x["b"]["ns"]),
            DisplayName = new LocalizedText(null, (string)x["d"]), NodeClass = (NodeClass)(int)x["c"]
        }));
    }

    /// <summary>
    /// requestHeader and timestampsToReturn are not sent to the bridge, and diagnosticInfos is
    /// always empty in this stub. The real Session sends both settings and returns the diagnostics
    /// the server gives.
    /// </summary>
    public void Read(RequestHeader requestHeader, double maxAge, TimestampsToReturn timestampsToReturn, ReadValueIdCollection nodesToRead,
        out DataValueCollection results, out DiagnosticInfoCollection diagnosticInfos)
    {
        JsonNode result = Call("read", new JsonObject
        {
            ["maxAge"] = maxAge,
            ["items"] = new JsonArray(nodesToRead.Select(x => (JsonNode)new JsonObject { ["n"] = (x.NodeId ?? NodeId.Null).Format(), ["a"] = x.AttributeId }).ToArray())
        });
        results = new DataValueCollection(result.AsArray().Select(NodeBridge.DecodeDataValue));
        diagnosticInfos = new DiagnosticInfoCollection();
    }

    /// <summary>Reads the Value attribute; throws ServiceResultException on a bad status.</summary>
    public DataValue ReadValue(NodeId nodeId)
    {
        Read(null, 0, TimestampsToReturn.Both, new ReadValueIdCollection { new ReadValueId { NodeId = nodeId } }, out DataValueCollection results, out _);
        StatusCode status = results[0].StatusCode;
        if (StatusCode.IsBad(status)) throw new ServiceResultException(status, $"Reading the value of {nodeId} returned {status}.");
        return results[0];
    }

    /// <summary>Writes values; the CLR type of each value picks the OPC UA type written.</summary>
    public void Write(RequestHeader requestHeader, WriteValueCollection nodesToWrite, out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
    {
        JsonNode result = Call("write", new JsonObject
        {
            ["items"] = new JsonArray(nodesToWrite.Select(x => (JsonNode)new JsonObject
            {
                ["n"] = (x.NodeId ?? NodeId.Null).Format(), ["a"] = x.AttributeId, ["v"] = NodeBridge.EncodeValue(x.Value?.Value)
            }).ToArray())
        });
        results = new StatusCodeCollection(result.AsArray().Select(NodeBridge.DecodeStatus));
        diagnosticInfos = new DiagnosticInfoCollection();
    }

    /// <summary>Closes the session and ends its bridge process; safe to call more than once.</summary>
    public void Close()
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        _keepAliveTimer?.Dispose();
        lock (_subscriptions) _subscriptions.ForEach(x => x.StopTimer());
        _bridge?.Dispose();
    }

    public void Dispose() => Close();
}

/// <summary>Items and their data changes, delivered in batches once per publishing interval.</summary>
public class Subscription : IDisposable
{
    private readonly List<MonitoredItem> _items = new List<MonitoredItem>(), _removed = new List<MonitoredItem>();
    private readonly List<MonitoredItemNotification> _queue = new List<MonitoredItemNotification>();
    private readonly object _flushLock = new object();
    private Timer _timer;

    public Subscription() { }
    public Subscription(Subscription template)
    {
        PublishingInterval = template.PublishingInterval;
        DefaultItem = new MonitoredItem(template.DefaultItem);
    }

    public int PublishingInterval { get; set; } = 1000;
    public MonitoredItem DefaultItem { get; set; } = new MonitoredItem();
    public Session Session { get; internal set; }
    public IEnumerable<MonitoredItem> MonitoredItems { get { lock (_items) return _items.ToList(); } }
    public event FastDataChangeNotificationEventHandler FastDataChangeCallback;
    internal int BridgeId { get; private set; }

    private JsonNode Call(string op, JsonObject request) =>
        (Session ?? throw new ServiceResultException(StatusCodes.BadInvalidState, "The subscription is not added to a session.")).Call(op, request);

    public void Create()
    {
        BridgeId = (int)Call("subCreate", new JsonObject { ["interval"] = PublishingInterval })["sub"];
        RestartTimer();
    }

    public void Modify()
    {
        Call("subModify", new JsonObject { ["sub"] = BridgeId, ["interval"] = PublishingInterval });
        RestartTimer();
    }

    public void AddItems(IEnumerable<MonitoredItem> items)
    {
        lock (_items) _items.AddRange(items.Where(x => !_items.Contains(x)).ToList());
    }

    public void RemoveItems(IEnumerable<MonitoredItem> items)
    {
        lock (_items) _removed.AddRange(items.ToList().Where(x => _items.Remove(x) && x.Status.Created));
    }

    /// <summary>Creates the added items and deletes the removed ones on the server in one round trip.</summary>
    public void ApplyChanges()
    {
        List<MonitoredItem> add, remove;
        lock (_items)
        {
            add = _items.Where(x => !x.Status.Created).ToList();
            remove = _removed.ToList();
            _removed.Clear();
        }
        JsonNode result;
        try
        {
            // Each item's Filter is never sent, so a deadband or other filter has no effect here.
            // The real stack sends the filter with the create request.
            result = Call("subApply", new JsonObject
            {
                ["sub"] = BridgeId, ["remove"] = new JsonArray(remove.Select(x => (JsonNode)x.ClientHandle).ToArray()),
                ["add"] = new JsonArray(add.Select(x => (JsonNode)new JsonObject
                {
                    ["h"] = x.ClientHandle, ["n"] = (x.StartNodeId ?? NodeId.Null).Format(), ["a"] = x.AttributeId, ["si"] = x.SamplingInterval, ["q"] = x.QueueSize
                }).ToArray())
            });
        }
        catch (ServiceResultException e)
        {
            add.ForEach(x => x.Status.Error = e.Result);
            throw;
        }
        for (int i = 0; i < add.Count; i++)
        {
            StatusCode status = NodeBridge.DecodeStatus(result[i]);
            add[i].Status.Created = StatusCode.IsGood(status);
            add[i].Status.Error = StatusCode.IsGood(status) ? null : new ServiceResult(status);
        }
        RestartTimer();
    }

    internal void Enqueue(IEnumerable<MonitoredItemNotification> notifications)
    {
        lock (_items) _queue.AddRange(notifications);
    }

    private void RestartTimer()
    {
        int period = Math.Max(50, PublishingInterval);
        lock (_items)
        {
            if (_timer == null) _timer = new Timer(Flush, null, period, period);
            else _timer.Change(period, period);
        }
    }

    internal void StopTimer()
    {
        lock (_items)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    private void Flush(object state)
    {
        if (!Monitor.TryEnter(_flushLock)) return;
        try
        {
            var notification = new DataChangeNotification();
            lock (_items)
            {
                HashSet<uint> handles = _items.Select(x => x.ClientHandle).ToHashSet();
                notification.MonitoredItems.AddRange(_queue.Where(x => handles.Contains(x.ClientHandle)));
                _queue.Clear();
            }
            if (notification.MonitoredItems.Count == 0) return;
            foreach (FastDataChangeNotificationEventHandler handler in FastDataChangeCallback?.GetInvocationList() ?? new Delegate[0])
            {
                // The string table is always an empty list in this stub. The real stack passes the
                // one from the notification message.
                try { handler(this, notification, new List<string>()); }
                catch (Exception e) { Console.Error.WriteLine("[opcua] FastDataChangeCallback failed: " + e); }
            }
        }
        finally
        {
            Monitor.Exit(_flushLock);
        }
    }

    /// <summary>Stops deliveries and deletes the subscription on the server if still connected.</summary>
    public void Dispose()
    {
        StopTimer();
        Session session = Session;
        session?.RemoveSubscription(this);
        if (BridgeId == 0 || session == null || !session.IsConnected) return;
        try { session.Call("subDelete", new JsonObject { ["sub"] = BridgeId }, 3000); }
        catch (ServiceResultException e) { Console.Error.WriteLine("[opcua] Deleting a subscription failed: " + e.Message); }
    }
}

public class MonitoredItemStatus
{
    public ServiceResult Error { get; internal set; }
    public bool Created { get; internal set; }
}

/// <summary>One monitored node attribute; ClientHandle is unique in the process.</summary>
public class MonitoredItem
{
    private static int s_lastHandle;

    public MonitoredItem() { ClientHandle = (uint)Interlocked.Increment(ref s_lastHandle); }
    public MonitoredItem(MonitoredItem template) : this()
    {
        if (template == null) return;
        (StartNodeId, AttributeId, SamplingInterval, QueueSize, Filter) =
            (template.StartNodeId, template.AttributeId, template.SamplingInterval, template.QueueSize, template.Filter);
    }

    public uint ClientHandle { get; }
    public NodeId StartNodeId { get; set; }
    public uint AttributeId { get; set; } = Attributes.Value;
    public int SamplingInterval { get; set; } = -1;
    public uint QueueSize { get; set; } = 1;
    public MonitoringFilter Filter { get; set; }
    public MonitoredItemStatus Status { get; } = new MonitoredItemStatus();
}

/// <summary>Every period tries to create a new session like the old one, until it succeeds or is disposed.</summary>
public class SessionReconnectHandler : IDisposable
{
    private Timer _timer;
    private Session _old;
    private EventHandler _callback;
    private int _period;
    private volatile bool _disposed;

    public Session Session { get; private set; }

    /// <summary>
    /// Each attempt in this stub opens a brand-new session through Recreate. The real handler first
    /// tries to reactivate the old session on a new channel.
    /// </summary>
    public void BeginReconnect(Session session, int reconnectPeriod, EventHandler callback)
    {
        (_old, Session, _callback, _period) = (session, session, callback, Math.Max(100, reconnectPeriod));
        _timer = new Timer(TryReconnect, null, _period, Timeout.Infinite);
    }

    private void TryReconnect(object state)
    {
        if (_disposed) return;
        try
        {
            Session session = _old.Recreate();
            if (_disposed)
            {
                session.Dispose();
                return;
            }
            Session = session;
            try { _callback?.Invoke(this, EventArgs.Empty); }
            catch (Exception e) { Console.Error.WriteLine("[opcua] Reconnect callback failed: " + e); }
            return;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("[opcua] Reconnect attempt failed: " + e.Message);
        }
        try { if (!_disposed) _timer.Change(_period, Timeout.Infinite); }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        _disposed = true;
        _timer?.Dispose();
    }
}
