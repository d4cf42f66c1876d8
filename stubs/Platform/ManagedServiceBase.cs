// Stand-in for the platform's service base class: reads the configuration file, starts the web server,
// connects the service to the in-process message bus and shuts it down when the shutdown event is set.
using System;
using System.Collections.Generic;
using System.Threading;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;

namespace NationalInstruments.Skyline.MessageBus;

/// <summary>Base of a service hosted by the platform.</summary>
public abstract class ManagedServiceBase : IDisposable
{
    private readonly object _disposeLock = new object();
    private readonly ManualResetEvent _shutdownEvent;
    private readonly ManualResetEvent _stopped = new ManualResetEvent(false);
    private WebServer _webServer;
    private bool _disposed;

    protected ManagedServiceBase(ManagedServiceBuilder builder, ManualResetEvent shutdownEvent)
    {
        _shutdownEvent = shutdownEvent ?? new ManualResetEvent(false);
        MessageService = new MessageService(builder.Name);
    }

    /// <summary>Path of the JSON configuration file (one object per section); set by the host before the service is created.</summary>
    public static string ConfigurationFilePath { get; set; }

    protected MessageService MessageService { get; }
    protected MessageSubscriber WorkSubscriber { get; } = new MessageSubscriber();
    protected MessageSubscriber InstanceSubscriber { get; } = new MessageSubscriber();
    protected ITraceLogger TraceLogger { get; } = new ConsoleTraceLogger();

    /// <summary>Reads the configuration, configures the service, starts the web server and the shutdown watch.</summary>
    protected void Initialize()
    {
        try
        {
            List<SectionKeyValues> sections = ConfigurationFilePath == null ? new List<SectionKeyValues>() : ConfigurationManagerService.ReadFile(ConfigurationFilePath);
            TagServiceStandIn.UseFile(ConfigurationManagerService.GetValue(ConfigurationManagerService.GetSection(sections, "TagService"), "File", null));
            Error error = TrySetConfiguration(sections);
            if (error != null)
            {
                Console.WriteLine("{0} failed to start: {1}", MessageService.Name, error);
                throw new ServiceStartException(error);
            }
            _webServer = new WebServer(ConfigurationManagerService.GetValue(ConfigurationManagerService.GetSection(sections, "WebServer"), "Url", "http://127.0.0.1:9090"), MessageService);
            _webServer.Start();
        }
        catch (Exception)
        {
            try
            {
                Dispose();
            }
            catch (Exception e)
            {
                Console.WriteLine("Cleaning up after a failed start: " + e);
            }
            throw;
        }
        new Thread(WatchShutdown) { IsBackground = true, Name = MessageService.Name + " shutdown watch" }.Start();
    }

    /// <summary>Applies the configuration; an Error refuses the start.</summary>
    protected abstract Error TrySetConfiguration(List<SectionKeyValues> sections);

    /// <summary>Stops serving; runs once, before Dispose(true).</summary>
    protected virtual void Shutdown() => Interlocked.Exchange(ref _webServer, null)?.Stop();

    /// <summary>Runs Shutdown() then Dispose(true) once; other calls wait for that and do nothing.</summary>
    public void Dispose()
    {
        lock (_disposeLock)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _stopped.Set();
            try
            {
                Shutdown();
            }
            finally
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        Interlocked.Exchange(ref _webServer, null)?.Stop();
        MessageService.Dispose();
    }

    /// <summary>Broadcasts of this type reach the callback, in order, on the service's dispatcher thread.</summary>
    protected void RegisterWorkSubscriberCallback(Type messageType, Action<GenericMessage> callback) => MessageService.Subscribe(messageType, callback);

    /// <summary>Sends a request to the tag service; its reply, or null when nothing answers.</summary>
    protected GenericMessage PublishSynchronousMessage(GenericMessage message) => TagServiceStandIn.Handle(message);

    /// <summary>Hands a message to the tag service.</summary>
    protected void PublishRoutedMessage(GenericMessage message, bool persistent) => TagServiceStandIn.Handle(message);

    private void WatchShutdown()
    {
        if (WaitHandle.WaitAny(new WaitHandle[] { _shutdownEvent, _stopped }) != 0)
        {
            return;
        }
        try
        {
            Dispose();
        }
        catch (Exception e)
        {
            Console.WriteLine("Shutting down {0}: {1}", MessageService.Name, e);
        }
    }
}
