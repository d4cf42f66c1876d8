using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using Xunit;

namespace OpcClient.Tests
{
    /// <summary>
    /// One test for each job of the service, over HTTP, against the demo OPC UA server and the
    /// MongoDB stand-in.
    /// </summary>
    [Collection("service")]
    public class JobTests
    {
        private readonly ServiceFixture _fixture;

        public JobTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        internal static byte[] NewCertificate(string subject)
        {
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
                {
                    return certificate.Export(X509ContentType.Cert);
                }
            }
        }

        internal static MultipartFormDataContent Upload(params (string Name, byte[] Data)[] files)
        {
            MultipartFormDataContent content = new MultipartFormDataContent();
            foreach (var file in files)
            {
                content.Add(new ByteArrayContent(file.Data), "file", file.Name);
            }
            return content;
        }

        [Fact]
        public async Task StartAndStop()
        {
            // A wrong MongoDB password stops the start with InvalidConfiguration.
            string badConfig = _fixture.WriteConfig("wrong-password.json", "wrong");
            Exception error = Record.Exception(() => _fixture.CreateService(badConfig, new ManualResetEvent(false)));
            Assert.NotNull(error);
            Assert.Contains("InvalidConfiguration", error.ToString());

            // A database that fails while the stored sessions or monitored items are read stops the start with DatabaseError.
            foreach (string collection in new[] { "OpcCollection", "MonitoredItems" })
            {
                using (FindDroppingProxy proxy = new FindDroppingProxy(_fixture.MongoPort, collection))
                {
                    string droppingConfig = _fixture.WriteConfig("dropped-find.json", ServiceFixture.MongoPassword, proxy.Port);
                    error = Record.Exception(() => _fixture.CreateService(droppingConfig, new ManualResetEvent(false)));
                    Assert.Contains("DatabaseError", error?.ToString());
                }
            }

            Assert.Equal(HttpStatusCode.OK, (await _fixture.Get("/niopcclient")).Status);
            await _fixture.StopService();
            _fixture.StartService();
            Assert.Equal(HttpStatusCode.OK, (await _fixture.Get("/niopcclient")).Status);
        }

        [Fact]
        public async Task VersionAndOperations()
        {
            var (status, root) = await _fixture.Get("/niopcclient");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("18.5.0.55240", (string)root["version"]);
            Assert.True((bool)root["v1"]["operations"]["getsessions"]["available"]);

            var (v1Status, v1) = await _fixture.Get("/niopcclient/v1");
            Assert.Equal(HttpStatusCode.OK, v1Status);
            Assert.Equal(12, ((JObject)v1["operations"]).Count);

            Assert.Equal(HttpStatusCode.NotFound, (await _fixture.Get("/niopcclient/v2")).Status);
        }

        [Fact]
        public async Task ClientCertificate()
        {
            HttpResponseMessage response = await _fixture.Http.GetAsync("/niopcclient/v1/certificate");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("attachment", response.Content.Headers.ContentDisposition.DispositionType);
            X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(await response.Content.ReadAsByteArrayAsync());
            Assert.Contains("OPC UA Client", certificate.Subject);
        }

        private async Task<JToken> UploadCertificate(string name, string subject)
        {
            HttpResponseMessage upload = await _fixture.Http.PostAsync("/niopcclient/v1/servercertificates", Upload((name, NewCertificate(subject))));
            Assert.Equal(HttpStatusCode.Created, upload.StatusCode);
            return JToken.Parse(await upload.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ListServerCertificates()
        {
            string name = Guid.NewGuid() + ".der";
            JToken uploaded = await UploadCertificate(name, "CN=Job04");

            var (status, list) = await _fixture.Get("/niopcclient/v1/servercertificates");
            Assert.Equal(HttpStatusCode.OK, status);
            JToken listed = list.Single(x => (string)x["name"] == name);
            Assert.Equal((string)uploaded["thumbprint"], (string)listed["thumbprint"]);
            Assert.Equal("CN=Job04", (string)listed["issuerName"]);
            Assert.True((bool)listed["isCertificateTrusted"]);
            Assert.NotNull((string)listed["validTo"]);
        }

        [Fact]
        public async Task UploadServerCertificate()
        {
            string name = Guid.NewGuid() + ".der";
            JToken uploaded = await UploadCertificate(name, "CN=Job05");
            Assert.Equal(name, (string)uploaded["name"]);
            Assert.Equal("CN=Job05", (string)uploaded["subjectName"]);
        }

        [Fact]
        public async Task DeleteServerCertificates()
        {
            string name = Guid.NewGuid() + ".der";
            await UploadCertificate(name, "CN=Job06");

            var (status, partial) = await _fixture.Post("/niopcclient/v1/delete-servercertificates", new[] { name, "unknown.der" });
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(new[] { "unknown.der" }, partial["failed"].ToObject<string[]>());
            var (_, list) = await _fixture.Get("/niopcclient/v1/servercertificates");
            Assert.DoesNotContain(list, x => (string)x["name"] == name);
        }

        [Fact]
        public async Task DiscoverEndpoints()
        {
            var (status, endpoints) = await _fixture.Get("/niopcclient/v1/endpoints?uri=" + Uri.EscapeDataString($"opc.tcp://localhost:{_fixture.OpcServer.Port}"));
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains(endpoints, x => (string)x["securityMode"] == "None" && (string)x["securityPolicy"] == "None");
            JToken secure = endpoints.First(x => (string)x["securityMode"] == "SignAndEncrypt" && (string)x["securityPolicy"] == "Basic256Sha256");
            Assert.NotNull((string)secure["certificateInfo"]["thumbprint"]);
            Assert.Contains(secure["supportedUserIdentities"], x => (string)x["tokenType"] == "Username");
            Assert.Contains(secure["supportedUserIdentities"], x => (string)x["tokenType"] == "Anonymous");
        }

        [Fact]
        public async Task CreateSession()
        {
            JToken anonymous = await _fixture.CreateSession("job08-anonymous", "127.0.0.8");
            Assert.Equal("Connected", (string)anonymous["state"]);

            JToken secure = await _fixture.CreateSession("job08-user", "localhost", new
            {
                securityMode = "SignAndEncrypt",
                securityPolicy = "Basic256Sha256",
                tokenType = "Username",
                userName = ServiceFixture.OpcUser,
                password = ServiceFixture.OpcPassword
            }, useDiscoveryCertificate: true);
            Assert.Equal("Connected", (string)secure["state"]);
            Assert.NotNull((string)secure["certificateInfo"]["name"]);

            // A user name on the None endpoint, with no user token policy named.
            JToken user = await _fixture.CreateSession("job08-user-none", "127.0.8.1", new { securityMode = "None", securityPolicy = "None", tokenType = "Username", userName = ServiceFixture.OpcUser, password = ServiceFixture.OpcPassword }, useDiscoveryCertificate: true);
            Assert.Equal("Connected", (string)user["state"]);

            // The session is stored, with its password encrypted.
            IMongoCollection<BsonDocument> stored = new MongoClient($"mongodb://{ServiceFixture.MongoUser}:{ServiceFixture.MongoPassword}@127.0.0.1:{_fixture.MongoPort}/opcclient")
                .GetDatabase("opcclient").GetCollection<BsonDocument>("OpcCollection");
            BsonDocument document = stored.Find(new BsonDocument("_id", ObjectId.Parse((string)secure["id"]))).Single();
            Assert.Equal("job08-user", document["Name"].AsString);
            string password = document["Endpoint"]["Password"].AsString;
            Assert.False(string.IsNullOrEmpty(password));
            Assert.DoesNotContain(ServiceFixture.OpcPassword, password);

            await _fixture.DeleteSession((string)anonymous["id"]);
            await _fixture.DeleteSession((string)secure["id"]);
            await _fixture.DeleteSession((string)user["id"]);
        }

        [Fact]
        public async Task ListSessions()
        {
            JToken session = await _fixture.CreateSession("job09", "127.0.0.9");
            string id = (string)session["id"];
            await _fixture.CreateItems(id, new { displayName = "tests.job09.counter", opcNodeId = "ns=1;s=Demo.Counter" });

            JToken listed = await _fixture.GetSession(id);
            Assert.Equal("Connected", (string)listed["state"]);
            Assert.Equal(1, (int)listed["numberOfMonitoredItems"]);
            await _fixture.DeleteSession(id);
        }

        [Fact]
        public async Task UpdateSessions()
        {
            string id = (string)(await _fixture.CreateSession("job10", "127.0.0.10"))["id"];
            var (status, partial) = await _fixture.Post("/niopcclient/v1/update-sessions", new object[]
            {
                new { sessionId = id, name = "job10-renamed", monitoringInterval = 2000 },
                new { sessionId = ObjectId.GenerateNewId().ToString(), name = "job10-unknown", monitoringInterval = 2000 }
            });
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Single(partial["failed"]);

            JToken listed = await _fixture.GetSession(id);
            Assert.Equal("job10-renamed", (string)listed["name"]);
            Assert.Equal(2000, (int)listed["monitoringInterval"]);
            await _fixture.DeleteSession(id);
        }

        [Fact]
        public async Task DeleteSessions()
        {
            string id = (string)(await _fixture.CreateSession("job11", "127.0.0.11"))["id"];
            await _fixture.CreateItems(id, new { displayName = "tests.job11.counter", opcNodeId = "ns=1;s=Demo.Counter" });
            Assert.NotNull(await _fixture.GetTag("tests.job11.counter"));

            var (status, _) = await _fixture.Post("/niopcclient/v1/delete-sessions", new[] { new { sessionId = id, removeTags = true } });
            Assert.Equal(HttpStatusCode.NoContent, status);
            Assert.Null(await _fixture.GetSession(id));
            await ServiceFixture.WaitFor(async () => await _fixture.GetTag("tests.job11.counter") == null, "the tag to go");
            Assert.Equal(HttpStatusCode.NotFound, (await _fixture.Get($"/niopcclient/v1/sessions/{id}/monitoreditems")).Status);
        }

        [Fact]
        public async Task Browse()
        {
            string id = (string)(await _fixture.CreateSession("job12", "127.0.0.12"))["id"];
            var (status, root) = await _fixture.Get($"/niopcclient/v1/sessions/{id}/browse/?depth=3");
            Assert.Equal(HttpStatusCode.OK, status);
            JToken objects = root["opcNodes"].Single(x => (string)x["browsePath"] == "/Objects");
            JToken demo = objects["opcNodes"].Single(x => (string)x["displayName"] == "Demo");
            Assert.Contains(demo["opcNodes"], x => (string)x["id"] == "ns=1;s=Demo.Double" && (bool)x["isLeaf"]);

            string demoPath = (string)demo["browsePath"];
            var (_, cached) = await _fixture.Get($"/niopcclient/v1/sessions/{id}/browse{demoPath}?depth=1");
            Assert.Contains(cached["opcNodes"], x => (string)x["id"] == "ns=1;s=Demo.Counter");
            var (_, refreshed) = await _fixture.Get($"/niopcclient/v1/sessions/{id}/browse{demoPath}?depth=1&refresh=true");
            Assert.Equal(cached["opcNodes"].Count(), refreshed["opcNodes"].Count());

            Assert.Equal(HttpStatusCode.InternalServerError, (await _fixture.Get($"/niopcclient/v1/sessions/{id}/browse/Nowhere")).Status);
            Assert.Equal(HttpStatusCode.NotFound, (await _fixture.Get($"/niopcclient/v1/sessions/{ObjectId.GenerateNewId()}/browse/")).Status);
            await _fixture.DeleteSession(id);
        }

        [Fact]
        public async Task ReadAttributes()
        {
            string id = (string)(await _fixture.CreateSession("job13", "127.0.0.13"))["id"];
            var (status, read) = await _fixture.Get($"/niopcclient/v1/sessions/{id}/attributes/ns=1;s=Demo.Double");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("Variable", (string)read["attributes"]["NodeClass"]);
            Assert.Equal("Scalar", (string)read["attributes"]["ValueRank"]);
            Assert.Equal("Double", (string)read["attributes"]["DataType"]);
            Assert.True((bool)read["isCompatibleForTag"]);
            await _fixture.DeleteSession(id);
        }

        [Fact]
        public async Task CreateMonitoredItems()
        {
            string id = (string)(await _fixture.CreateSession("job14", "127.0.0.14"))["id"];
            JToken created = await _fixture.CreateItems(id, new { displayName = "tests.job14.counter", opcNodeId = "ns=1;s=Demo.Counter", opcSamplingInterval = 500 });
            Assert.Equal("Int", (string)created.Single()["dataType"]);
            Assert.Equal("Monitoring", (string)created.Single()["state"]);

            JToken tag = await _fixture.GetTag("tests.job14.counter");
            Assert.Equal("INT32", (string)tag["type"]);
            Assert.Equal("Int32", (string)tag["properties"]["DataType"]);
            Assert.Equal("DURATION", (string)tag["properties"]["nitagRetention"]);
            Assert.Null(tag["properties"]["Value"]);
            await _fixture.WaitForTagValue("tests.job14.counter", x => x != null);
            await _fixture.DeleteSession(id);
        }

        [Fact]
        public async Task ListMonitoredItems()
        {
            string id = (string)(await _fixture.CreateSession("job15", "127.0.0.15"))["id"];
            await _fixture.CreateItems(id,
                new { displayName = "tests.job15.string", opcNodeId = "ns=1;s=Demo.String", direction = "Write" },
                new { displayName = "tests.job15.uint32", opcNodeId = "ns=1;s=Demo.UInt32" });

            var (_, items) = await _fixture.Get($"/niopcclient/v1/sessions/{id}/monitoreditems");
            JToken write = items.Single(x => (string)x["displayName"] == "tests.job15.string");
            Assert.Equal("String", (string)write["dataType"]);
            Assert.Equal("Write", (string)write["direction"]);
            Assert.Equal("Uint64", (string)items.Single(x => (string)x["displayName"] == "tests.job15.uint32")["dataType"]);
            await _fixture.DeleteSession(id);
        }

        [Fact]
        public async Task PauseAndResume()
        {
            string id = (string)(await _fixture.CreateSession("job16", "127.0.0.16"))["id"];
            string itemId = (string)(await _fixture.CreateItems(id, new { displayName = "tests.job16.counter", opcNodeId = "ns=1;s=Demo.Counter" })).Single()["id"];
            await _fixture.WaitForTagValue("tests.job16.counter", x => x != null);

            Assert.Equal(HttpStatusCode.NoContent, (await _fixture.Post($"/niopcclient/v1/sessions/{id}/pause-monitoreditems", new[] { itemId })).Status);
            Assert.Equal("Paused", (string)(await _fixture.GetItem(id, itemId))["state"]);
            await Task.Delay(1500);
            string paused = await _fixture.GetTagValue("tests.job16.counter");
            await Task.Delay(3000);
            Assert.Equal(paused, await _fixture.GetTagValue("tests.job16.counter"));

            Assert.Equal(HttpStatusCode.NoContent, (await _fixture.Post($"/niopcclient/v1/sessions/{id}/resume-monitoreditems", new[] { itemId })).Status);
            await _fixture.WaitForTagValue("tests.job16.counter", x => x != paused);
            await _fixture.DeleteSession(id);
        }

        [Fact]
        public async Task DeleteMonitoredItems()
        {
            string id = (string)(await _fixture.CreateSession("job17", "127.0.0.17"))["id"];
            string itemId = (string)(await _fixture.CreateItems(id, new { displayName = "tests.job17.counter", opcNodeId = "ns=1;s=Demo.Counter" })).Single()["id"];

            var (status, _) = await _fixture.Post($"/niopcclient/v1/sessions/{id}/delete-monitoreditems", new[] { new { id = itemId, removeTag = true } });
            Assert.Equal(HttpStatusCode.NoContent, status);
            Assert.Null(await _fixture.GetItem(id, itemId));
            Assert.Equal(0, (int)(await _fixture.GetSession(id))["numberOfMonitoredItems"]);
            await ServiceFixture.WaitFor(async () => await _fixture.GetTag("tests.job17.counter") == null, "the tag to go");
            await _fixture.DeleteSession(id);
        }

        [Fact]
        public async Task NodeValuesToTags()
        {
            string id = (string)(await _fixture.CreateSession("job18", "127.0.0.18"))["id"];
            await _fixture.CreateItems(id, new { displayName = "tests.job18.counter", opcNodeId = "ns=1;s=Demo.Counter" });
            string first = await _fixture.WaitForTagValue("tests.job18.counter", x => x != null);
            string next = await _fixture.WaitForTagValue("tests.job18.counter", x => x != first);
            Assert.True(int.Parse(next) > int.Parse(first));
            Assert.Equal("INT32", (string)(await _fixture.GetTag("tests.job18.counter"))["current"]["type"]);
            await _fixture.DeleteSession(id);
        }

        [Fact]
        public async Task TagsToNodeValues()
        {
            string id = (string)(await _fixture.CreateSession("job19", "127.0.0.19"))["id"];
            await _fixture.CreateItems(id, new { displayName = "tests.job19.double", opcNodeId = "ns=1;s=Demo.Double", direction = "Write" });

            var (status, _) = await _fixture.Send(HttpMethod.Put, "/nitag/v1/tags/tests.job19.double/value", new { value = "42.5" });
            Assert.Equal(HttpStatusCode.NoContent, status);
            await ServiceFixture.WaitFor(async () =>
                (string)(await _fixture.Get($"/niopcclient/v1/sessions/{id}/attributes/ns=1;s=Demo.Double")).Body["attributes"]["Value"] == "42.5", "the node value");
            await _fixture.DeleteSession(id);
        }

        [Fact]
        public async Task TagDeletedElsewhere()
        {
            string id = (string)(await _fixture.CreateSession("job20", "127.0.0.20"))["id"];
            string itemId = (string)(await _fixture.CreateItems(id, new { displayName = "tests.job20.counter", opcNodeId = "ns=1;s=Demo.Counter" })).Single()["id"];

            Assert.Equal(HttpStatusCode.NoContent, (await _fixture.Send(HttpMethod.Delete, "/nitag/v1/tags/tests.job20.counter")).Status);
            await ServiceFixture.WaitFor(async () => (string)(await _fixture.GetItem(id, itemId))["state"] == "NoTagExists", "the item's state");
            await _fixture.DeleteSession(id);
        }

        [Fact]
        public async Task Restart()
        {
            string id = (string)(await _fixture.CreateSession("job21", "127.0.0.21"))["id"];
            string itemId = (string)(await _fixture.CreateItems(id, new { displayName = "tests.job21.counter", opcNodeId = "ns=1;s=Demo.Counter" })).Single()["id"];
            await _fixture.Post($"/niopcclient/v1/sessions/{id}/pause-monitoreditems", new[] { itemId });

            await _fixture.StopService();
            _fixture.StartService();

            JToken session = await _fixture.GetSession(id);
            Assert.Equal("Connected", (string)session["state"]);
            Assert.Equal("Paused", (string)(await _fixture.GetItem(id, itemId))["state"]);
            string before = await _fixture.GetTagValue("tests.job21.counter");
            await _fixture.Post($"/niopcclient/v1/sessions/{id}/resume-monitoreditems", new[] { itemId });
            await _fixture.WaitForTagValue("tests.job21.counter", x => x != before);
            await _fixture.DeleteSession(id);
        }

        [Fact]
        public async Task Reconnect()
        {
            using (DemoServer server = new DemoServer(Path.Combine(Path.GetTempPath(), "opcclient-reconnect-" + Guid.NewGuid().ToString("N"))))
            {
                string id = (string)(await _fixture.CreateSession("job22", "localhost", server: server))["id"];
                await _fixture.CreateItems(id, new { displayName = "tests.job22.counter", opcNodeId = "ns=1;s=Demo.Counter" });
                await _fixture.WaitForTagValue("tests.job22.counter", x => x != null);

                server.Stop();
                // The first browse of the session fails on the lost server and answers its error, not an empty tree.
                Assert.Equal(HttpStatusCode.InternalServerError, (await _fixture.Get($"/niopcclient/v1/sessions/{id}/browse/")).Status);
                await ServiceFixture.WaitFor(async () => (string)(await _fixture.GetSession(id))["state"] != "Connected", "the session to show the loss");
                string before = await _fixture.GetTagValue("tests.job22.counter");
                server.Start();
                await ServiceFixture.WaitFor(async () => (string)(await _fixture.GetSession(id))["state"] == "Connected", "the session to reconnect", 60);
                await _fixture.WaitForTagValue("tests.job22.counter", x => x != before);
                Assert.Equal(1, (int)(await _fixture.GetSession(id))["numberOfMonitoredItems"]);
                await _fixture.DeleteSession(id);
            }
        }
    }
}
