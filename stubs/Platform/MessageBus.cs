// Stand-in for the platform's message bus library: errors, results, messages, a console trace log and an
// in-process message service (broadcast callbacks run in order on one dispatcher thread per service).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;

namespace NationalInstruments.Skyline.MessageBus;

/// <summary>A kind of error: name, message pattern ({0}, {1}, ...) and HTTP status.</summary>
public sealed class ErrorCode
{
    public string Category { get; private init; }
    public string Name { get; private init; }
    public string Message { get; private init; }
    public HttpStatusCode HttpStatusCode { get; private init; }

    public static ErrorCode Register(string category, string name, string message, HttpStatusCode status) =>
        new ErrorCode { Category = category, Name = name, Message = message, HttpStatusCode = status };
}

/// <summary>An error: its code and the arguments filling the code's message (missing ones become empty).</summary>
public class Error
{
    private static readonly Regex Placeholder = new Regex(@"\{\{|\}\}|\{(\d+)\}");

    public Error(ErrorCode code, params string[] args)
    {
        Code = code;
        Args = (args ?? new string[0]).ToList();
        Message = Placeholder.Replace(code.Message ?? string.Empty, m =>
        {
            if (!m.Groups[1].Success)
            {
                return m.Value.Substring(1);
            }
            int i = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            return i < Args.Count ? Args[i] ?? string.Empty : string.Empty;
        });
    }

    public ErrorCode Code { get; }
    public string Name => Code.Name;
    public string Message { get; }
    public List<string> Args { get; }

    public override string ToString() => Name + ": " + Message;
}

/// <summary>Either a result or an error.</summary>
public class ResultTuple<T>
{
    public ResultTuple(T result) { Result = result; }
    public ResultTuple(Error error) { Error = error; }
    public T Result { get; }
    public Error Error { get; }
    public bool HasError => Error != null;
}

/// <summary>Base of every message on the bus.</summary>
public class GenericMessage
{
}

/// <summary>A reply, possibly carrying an error.</summary>
public class GenericResponse : GenericMessage
{
    public Error Error { get; set; }
    public bool HasError => Error != null;
}

/// <summary>Names the source of trace lines.</summary>
public class TracePoint
{
    public TracePoint(string name) { Name = name; }
    public string Name { get; }
}

/// <summary>Thrown by Initialize when TrySetConfiguration refuses the start.</summary>
public class ServiceStartException : Exception
{
    public ServiceStartException(Error error) : base(error.ToString()) { Error = error; }
    public Error Error { get; }
}

/// <summary>Names the service being built.</summary>
public class ManagedServiceBuilder
{
    public ManagedServiceBuilder(string name) { Name = name; }
    public string Name { get; }
}

/// <summary>A subscriber handle of a service; the in-process bus needs nothing more.</summary>
public class MessageSubscriber
{
}

/// <summary>One service's end of the bus: its HTTP handlers and its broadcast callbacks.</summary>
public class MessageService : IDisposable
{
    private static readonly List<MessageService> Live = new List<MessageService>();
    private readonly ConcurrentDictionary<Type, List<Action<GenericMessage>>> _callbacks = new ConcurrentDictionary<Type, List<Action<GenericMessage>>>();
    private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
    private readonly List<IRouteSource> _handlers = new List<IRouteSource>();
    private readonly Thread _dispatcher;

    public MessageService(string name)
    {
        Name = name;
        _dispatcher = new Thread(Dispatch) { IsBackground = true, Name = name + " dispatcher" };
        _dispatcher.Start();
        lock (Live)
        {
            Live.Add(this);
        }
    }

    public string Name { get; }

    internal List<IRouteSource> Handlers
    {
        get { lock (_handlers) { return _handlers.ToList(); } }
    }

    internal void RegisterHandler(IRouteSource handler)
    {
        lock (_handlers) { _handlers.Remove(handler); _handlers.Add(handler); }
    }

    internal void UnregisterHandler(IRouteSource handler)
    {
        lock (_handlers) { _handlers.Remove(handler); }
    }

    internal void Subscribe(Type messageType, Action<GenericMessage> callback)
    {
        List<Action<GenericMessage>> list = _callbacks.GetOrAdd(messageType, t => new List<Action<GenericMessage>>());
        lock (list) { list.Add(callback); }
    }

    /// <summary>Queues a broadcast to the callbacks that live services registered for its type.</summary>
    internal static void Broadcast(GenericMessage message)
    {
        lock (Live)
        {
            foreach (MessageService service in Live)
            {
                if (!service._callbacks.TryGetValue(message.GetType(), out List<Action<GenericMessage>> list))
                {
                    continue;
                }
                Action<GenericMessage>[] callbacks;
                lock (list) { callbacks = list.ToArray(); }
                foreach (Action<GenericMessage> callback in callbacks)
                {
                    service._queue.Add(() => callback(message));
                }
            }
        }
    }

    private void Dispatch()
    {
        foreach (Action action in _queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                ConsoleTraceLogger.Write(Name, "Message callback failed: " + e);
            }
        }
    }

    public void Dispose()
    {
        lock (Live)
        {
            if (!Live.Remove(this))
            {
                return;
            }
            _queue.CompleteAdding();
        }
        if (Thread.CurrentThread != _dispatcher)
        {
            _dispatcher.Join(TimeSpan.FromSeconds(10));
        }
    }
}

/// <summary>Trace log writing timestamped lines to the console.</summary>
internal class ConsoleTraceLogger : ITraceLogger
{
    public TracePoint MakeTracePoint(string name) => new TracePoint(name);

    public void Log(TracePoint point, string format, params object[] args)
    {
        string text = format;
        if (args != null && args.Length > 0)
        {
            try
            {
                text = string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException)
            {
                text = format + " " + string.Join(", ", args);
            }
        }
        Write(point?.Name, text);
    }

    internal static void Write(string source, string text) =>
        Console.WriteLine("{0:yyyy-MM-ddTHH:mm:ss.fff} [{1}] {2}", DateTime.Now, source, text);
}
