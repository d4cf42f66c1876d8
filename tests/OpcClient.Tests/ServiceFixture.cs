/*
 * Test support for the integration suite: one xUnit collection fixture starts a Mongo server, a
 * Node-run demo OPC UA server and the service itself, and all tests in the "service" collection
 * share that one instance. The constructor's order matters: MongoPort and WebUrl must be set
 * before WriteConfig reads them, and the configuration file must exist before StartService. Send
 * and its wrappers return the status with the parsed JSON body, and the session, item and tag
 * helpers on top of them assert the expected success status. WaitFor polls a condition until a
 * deadline. DemoServer manages the Node process, and FindDroppingProxy sits between the service
 * and Mongo to cut a connection when a chosen find is sent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace OpcClient.Tests
{
    /// <summary>
    /// Starts the MongoDB stand-in and the demo OPC UA server on free local ports, then the service the
    /// way the host creates it, with a configuration file pointing at both.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string MongoUser = "opcclient";
        public const string MongoPassword = "mongo-test-password";
        public const string OpcUser = "demo";
        public const string OpcPassword = "demo123";

        private readonly MongoServer.MongoStandInServer _mongo;
        private ManualResetEvent _shutdownEvent;
        /// <summary>
        /// A new GUID per fixture gives each run its own temporary folder for the configuration and
        /// the server's certificates.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "opcclient-tests-" + Guid.NewGuid().ToString("N"));

        public ServiceFixture()
        {
            Directory.CreateDirectory(_directory);
            _mongo = new MongoServer.MongoStandInServer(MongoUser, MongoPassword);
            // Start(0) lets the server choose a port and returns it.
            MongoPort = _mongo.Start(0);
            OpcServer = new DemoServer(Path.Combine(_directory, "server-pki"));
            WebUrl = "http://127.0.0.1:" + FreePort();
            ConfigPath = WriteConfig("opcclient.config.json", MongoPassword);
            Http = new HttpClient { BaseAddress = new Uri(WebUrl), Timeout = TimeSpan.FromSeconds(60) };
            StartService();
        }

        public int MongoPort { get; }
        public DemoServer OpcServer { get; }
        public string WebUrl { get; }
        public string ConfigPath { get; }
        public HttpClient Http { get; }
        public ManagedServiceBase Service { get; private set; }

        /// <summary>
        /// Writes a configuration with the fixture's web URL and Mongo settings. A mongoPort of 0
        /// means the fixture's own Mongo port. Any other port, such as a proxy's, or a different
        /// password lets a test point a second service at a bad or interrupted database. All values
        /// are written as strings.
        /// </summary>
        public string WriteConfig(string name, string mongoPassword, int mongoPort = 0)
        {
            string path = Path.Combine(_directory, name);
            JObject config = new JObject
            {
                ["WebServer"] = new JObject { ["Url"] = WebUrl },
                ["OpcClient"] = new JObject
                {
                    ["Mongo.Host"] = "127.0.0.1",
                    ["Mongo.Port"] = (mongoPort == 0 ? MongoPort : mongoPort).ToString(),
                    ["Mongo.User"] = MongoUser,
                    ["Mongo.Password"] = mongoPassword,
                    ["Mongo.Database"] = "opcclient",
                    ["MaxUploadFileSize"] = "65536"
                }
            };
            File.WriteAllText(path, config.ToString());
            return path;
        }

        /// <summary>Creates the service through the host's MEF composition.</summary>
        public ManagedServiceBase CreateService(string configPath, ManualResetEvent shutdownEvent)
        {
            // The configuration path is a static setting, so it must be set before the host
            // creates the service and it applies to every service created afterwards.
            ManagedServiceBase.ConfigurationFilePath = configPath;
            return OpcClientHost.Program.CreateService("-oc", shutdownEvent);
        }

        public void StartService()
        {
            // Each start gets a new unset event, because an event that was set once would stop the
            // next service at once.
            _shutdownEvent = new ManualResetEvent(false);
            Service = CreateService(ConfigPath, _shutdownEvent);
        }

        /// <summary>Sets the shutdown event as Ctrl+C does in the host, and waits until HTTP stops answering.</summary>
        public async Task StopService()
        {
            _shutdownEvent.Set();
            // Any HTTP reply, even an error status, means the service is still up. Only a failed
            // connection counts as stopped.
            await WaitFor(async () =>
            {
                try
                {
                    await Http.GetAsync("/niopcclient");
                    return false;
                }
                catch (HttpRequestException)
                {
                    return true;
                }
            }, "the service to stop");
            Service.Dispose();
        }

        public async Task<(HttpStatusCode Status, JToken Body)> Send(HttpMethod method, string path, object body = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, path);
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            }
            HttpResponseMessage response = await Http.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            // An empty reply, such as a 204, gives a null body. Any other text is parsed as JSON
            // whatever the status.
            return (response.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
        }

        public Task<(HttpStatusCode Status, JToken Body)> Get(string path) => Send(HttpMethod.Get, path);

        public Task<(HttpStatusCode Status, JToken Body)> Post(string path, object body) => Send(HttpMethod.Post, path, body);

        /// <summary>Creates a session on the demo server; the URL's host part keeps URLs unique.</summary>
        public async Task<JToken> CreateSession(string name, string host, object endpoint = null, DemoServer server = null, bool useDiscoveryCertificate = false)
        {
            // All sessions reach the same server port, so the host passed in keeps each URL
            // distinct. The endpoint defaults to no security and anonymous login.
            var (status, body) = await Post("/niopcclient/v1/sessions", new
            {
                name,
                url = $"opc.tcp://{host}:{(server ?? OpcServer).Port}",
                monitoringInterval = 1000,
                useDiscoveryCertificate,
                endpoint = endpoint ?? new { securityMode = "None", securityPolicy = "None", tokenType = "Anonymous" }
            });
            Assert.True(status == HttpStatusCode.Created, body?.ToString());
            return body;
        }

        public async Task DeleteSession(string sessionId, bool removeTags = true)
        {
            // By default the session's tags are removed too. Only 204 counts as full success.
            var (status, body) = await Post("/niopcclient/v1/delete-sessions", new[] { new { sessionId, removeTags } });
            Assert.True(status == HttpStatusCode.NoContent, body?.ToString());
        }

        public async Task<JToken> CreateItems(string sessionId, params object[] items)
        {
            var (status, body) = await Post($"/niopcclient/v1/sessions/{sessionId}/monitoreditems", items);
            Assert.True(status == HttpStatusCode.Created, body?.ToString());
            return body;
        }

        public async Task<JToken> GetTag(string path)
        {
            var (status, body) = await Get("/nitag/v1/tags/" + Uri.EscapeDataString(path));
            // Any status but 200, such as a missing tag, gives null.
            return status == HttpStatusCode.OK ? body : null;
        }

        public async Task<string> GetTagValue(string path)
        {
            JToken tag = await GetTag(path);
            // The null-conditional reads give null when the tag or its current value is missing,
            // so callers can poll before the tag exists.
            return (string)tag?["current"]?["value"];
        }

        public async Task<string> WaitForTagValue(string path, Func<string, bool> condition)
        {
            string value = null;
            await WaitFor(async () => condition(value = await GetTagValue(path)), "a value of tag " + path);
            return value;
        }

        public async Task<JToken> GetSession(string sessionId)
        {
            var (_, body) = await Get("/niopcclient/v1/sessions");
            // Lists all sessions and gives null when none has the id.
            return body.FirstOrDefault(x => (string)x["id"] == sessionId);
        }

        public async Task<JToken> GetItem(string sessionId, string itemId)
        {
            var (_, body) = await Get($"/niopcclient/v1/sessions/{sessionId}/monitoreditems");
            return body.FirstOrDefault(x => (string)x["id"] == itemId);
        }

        /// <summary>
        /// The condition is tried first, and the deadline is checked only after a false result, so
        /// a condition that is already true never waits. Polls run every 250 ms, so the default 40
        /// s allows about 160 tries before the assertion fails with the given description.
        /// </summary>
        public static async Task WaitFor(Func<Task<bool>> condition, string what, int seconds = 40)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!await condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(seconds), "Timed out waiting for " + what);
                await Task.Delay(250);
            }
        }

        public static int FreePort()
        {
            // Port 0 makes the system pick a free loopback port, which is released at once for the
            // caller to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Setting the event first lets the service begin shutting down before it is disposed.
            // The servers it uses are stopped after it.
            _shutdownEvent.Set();
            Service?.Dispose();
            OpcServer.Dispose();
            _mongo.Dispose();
            Http.Dispose();
        }
    }

    /// <summary>The demo OPC UA server of stubs/OpcUa, run with node.</summary>
    public sealed class DemoServer : IDisposable
    {
        private readonly string _pki;
        private Process _process;

        public DemoServer(string pki)
        {
            _pki = pki;
            Port = ServiceFixture.FreePort();
            Start();
        }

        public int Port { get; }

        public void Start()
        {
            // The bridge folder holding server.js is read from assembly metadata on the OPC UA
            // client assembly. First throws if that entry is absent.
            string directory = typeof(Opc.Ua.Client.Session).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .First(x => x.Key == "OpcUaBridgeDirectory").Value;
            ProcessStartInfo info = new ProcessStartInfo("node")
            {
                ArgumentList = { Path.Combine(directory, "server.js"), "--port", Port.ToString(), "--user", ServiceFixture.OpcUser, "--password", ServiceFixture.OpcPassword, "--pki", _pki },
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            _process = Process.Start(info);
            // Standard error is read in the background so that its pipe never fills and blocks the
            // server.
            _process.BeginErrorReadLine();
            Task<string> ready = Task.Run(() =>
            {
                string line;
                // Reads output lines until one contains "listening". A null line means the output
                // ended before the server was ready.
                while ((line = _process.StandardOutput.ReadLine()) != null && !line.Contains("listening"))
                {
                }
                return line;
            });
            // Waits up to 60 s and fails the fixture if the ready line never came.
            Assert.True(ready.Wait(TimeSpan.FromSeconds(60)) && ready.Result != null, "The demo OPC UA server did not start");
            // Keeps reading standard output after start-up so that it never fills either.
            Task.Run(() => _process.StandardOutput.ReadToEnd());
        }

        public void Stop()
        {
            if (!_process.HasExited)
            {
                // Kills the whole process tree, then waits so that the port is free once Stop
                // returns.
                _process.Kill(true);
                _process.WaitForExit();
            }
        }

        public void Dispose() => Stop();
    }

    /// <summary>Passes MongoDB traffic on to the stand-in, and drops the connection when a find on the named collection passes.</summary>
    public sealed class FindDroppingProxy : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public FindDroppingProxy(int mongoPort, string collection)
        {
            // A client-to-server chunk is dropped only when it holds both this find marker and the
            // collection name's bytes.
            byte[] find = Encoding.UTF8.GetBytes("\u0002find\0");
            byte[] name = Encoding.UTF8.GetBytes(collection);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(async () =>
            {
                // Each accepted client gets its own connection to Mongo and one pipe in each
                // direction. Only the client-to-server pipe can drop.
                while (true)
                {
                    TcpClient client = await _listener.AcceptTcpClientAsync();
                    TcpClient server = new TcpClient("127.0.0.1", mongoPort);
                    _ = Pipe(client, server, data => data.IndexOf(find) >= 0 && data.IndexOf(name) >= 0);
                    _ = Pipe(server, client, data => false);
                }
            });
        }

        public int Port { get; }

        /// <summary>
        /// A custom delegate is needed because ReadOnlySpan&lt;byte&gt; cannot be a generic type
        /// argument, so Func&lt;ReadOnlySpan&lt;byte&gt;, bool&gt; is not allowed.
        /// </summary>
        private delegate bool Drop(ReadOnlySpan<byte> data);

        private static async Task Pipe(TcpClient from, TcpClient to, Drop drop)
        {
            byte[] buffer = new byte[65536];
            try
            {
                int read;
                // Copies chunk by chunk until the sender closes or a chunk matches the drop rule.
                // A matching chunk is never forwarded.
                while ((read = await from.GetStream().ReadAsync(buffer)) > 0 && !drop(buffer.AsSpan(0, read)))
                {
                    await to.GetStream().WriteAsync(buffer.AsMemory(0, read));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            // Closing both ends also breaks the pipe running the other way, whose next read or
            // write then throws and ends it.
            from.Close();
            to.Close();
        }

        /// <summary>
        /// Stopping the listener ends new connections, while pipes already open keep running until
        /// they close.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }

    /// <summary>
    /// Every test class in the "service" collection shares one ServiceFixture, and xUnit runs the
    /// tests of one collection one after another.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
