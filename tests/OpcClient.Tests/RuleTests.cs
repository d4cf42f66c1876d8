/*
 * Integration tests that drive the running service over HTTP and check its validation rules,
 * conflict checks and partial-failure replies for discovery, sessions, monitored items and tag
 * write-back. Every test uses the shared ServiceFixture to send requests and to create and delete
 * sessions. Each test gives its sessions their own 127.0.0.x host so that their URLs never clash.
 * A refused batch item is reported in a "failed" list and in "error.innerErrors", while the rest
 * of the batch still applies. Each test deletes the sessions it made so later tests start from a
 * clean list.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using MongoDB.Bson;
using Newtonsoft.Json.Linq;
using Xunit;

namespace OpcClient.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    [Collection("service")]
    public class RuleTests
    {
        private readonly ServiceFixture _fixture;

        public RuleTests(ServiceFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Checks a batch reply with some failures: the top error is OneOrMoreErrorsOccurred, the
        /// failed ids match in any order, and every inner error has the same name.
        /// </summary>
        private static void AssertPartialSuccess(JToken body, string innerErrorName, params string[] failed)
        {
            Assert.Equal("OneOrMoreErrorsOccurred", (string)body["error"]["name"]);
            Assert.Equal(failed.OrderBy(x => x), body["failed"].ToObject<string[]>().OrderBy(x => x));
            Assert.All(body["error"]["innerErrors"], x => Assert.Equal(innerErrorName, (string)x["name"]));
        }

        /// <summary>
        /// Builds the create-session request by hand so that a test can send values the fixture's
        /// helper would refuse, such as a short interval or no endpoint. It returns the raw status
        /// and body rather than asserting success.
        /// </summary>
        private Task<(HttpStatusCode Status, JToken Body)> CreateSession(string url, int monitoringInterval = 1000, bool withEndpoint = true, string name = "rules")
        {
            JObject request = new JObject { ["name"] = name, ["url"] = url, ["monitoringInterval"] = monitoringInterval, ["useDiscoveryCertificate"] = false };
            if (withEndpoint)
            {
                request["endpoint"] = new JObject { ["securityMode"] = "None", ["securityPolicy"] = "None", ["tokenType"] = "Anonymous" };
            }
            return _fixture.Post("/niopcclient/v1/sessions", request);
        }

        [Fact]
        public async Task UrlsAreValidatedForDiscoveryAndSessions()
        {
            // Nothing listens on this port, so connecting to it fails.
            int closedPort = ServiceFixture.FreePort();
            var cases = new (string Url, HttpStatusCode Status, string Error)[]
            {
                ($"http://localhost:{_fixture.OpcServer.Port}", HttpStatusCode.NotImplemented, "NotSupported"),
                ("not a url", HttpStatusCode.BadRequest, "InvalidUrlFormat"),
            };
            foreach (var test in cases)
            {
                // The URL is escaped because it travels in the query string and may hold ':', '/'
                // or spaces.
                var (status, body) = await _fixture.Get("/niopcclient/v1/endpoints?uri=" + Uri.EscapeDataString(test.Url));
                Assert.Equal(test.Status, status);
                Assert.Equal(test.Error, (string)body["name"]);
                (status, body) = await CreateSession(test.Url);
                Assert.Equal(test.Status, status);
                Assert.Equal(test.Error, (string)body["name"]);
            }

            // A well-formed opc.tcp URL with no server behind it gets past validation and fails
            // only when connecting, which gives 500 rather than 400 or 501.
            var (noServer, error) = await _fixture.Get("/niopcclient/v1/endpoints?uri=" + Uri.EscapeDataString($"opc.tcp://127.0.0.1:{closedPort}"));
            Assert.Equal(HttpStatusCode.InternalServerError, noServer);
            Assert.Equal("OpcServerError", (string)error["name"]);
            var (unreachable, _) = await CreateSession($"opc.tcp://127.0.0.1:{closedPort}");
            Assert.Equal(HttpStatusCode.InternalServerError, unreachable);
        }

        [Fact]
        public async Task SessionsAreRefusedForShortIntervalMissingEndpointAndDuplicates()
        {
            string url = $"opc.tcp://127.0.0.30:{_fixture.OpcServer.Port}";
            // An interval of 999 ms is refused as NotSupported (501), just under the 1000 ms the
            // fixture uses.
            var (status, body) = await CreateSession(url, monitoringInterval: 999);
            Assert.Equal(HttpStatusCode.NotImplemented, status);
            Assert.Equal("NotSupported", (string)body["name"]);
            (status, _) = await CreateSession(url, withEndpoint: false);
            Assert.Equal(HttpStatusCode.BadRequest, status);

            // This succeeds only if the refused requests above left no session behind. The next
            // two requests then hit the URL check and the name check in turn.
            string id = (string)(await _fixture.CreateSession("rules-duplicates", "127.0.0.30"))["id"];
            (status, body) = await CreateSession(url, name: "rules-other-name");
            Assert.Equal(HttpStatusCode.Conflict, status);
            Assert.Contains("URL", (string)body["message"]);
            (status, body) = await CreateSession($"opc.tcp://127.0.0.31:{_fixture.OpcServer.Port}", name: "rules-duplicates");
            Assert.Equal(HttpStatusCode.Conflict, status);
            Assert.Contains("Name", (string)body["message"]);

            // Updates are refused for an interval under 1000 ms and for a name another session has.
            string otherId = (string)(await _fixture.CreateSession("rules-taken", "127.0.0.32"))["id"];
            (status, body) = await _fixture.Post("/niopcclient/v1/update-sessions", new[] { new { sessionId = id, name = "rules-renamed", monitoringInterval = 500 } });
            // The update-sessions route answers with a partial-success body rather than a failing
            // status, so only the body is checked.
            AssertPartialSuccess(body, "NotSupported", id);
            (status, body) = await _fixture.Post("/niopcclient/v1/update-sessions", new[] { new { sessionId = id, name = "rules-taken", monitoringInterval = 1000 } });
            AssertPartialSuccess(body, "OpcServerAlreadyExists", id);
            // Neither refused update changed the stored session, including the rename in the first
            // one.
            Assert.Equal("rules-duplicates", (string)(await _fixture.GetSession(id))["name"]);

            await _fixture.DeleteSession(id);
            await _fixture.DeleteSession(otherId);
        }

        [Fact]
        public async Task UnknownSessionAndItemIdsAreReported()
        {
            // A fresh ObjectId is well formed but matches no stored session.
            string unknownSession = ObjectId.GenerateNewId().ToString();
            var (status, body) = await _fixture.Get($"/niopcclient/v1/sessions/{unknownSession}/monitoreditems");
            Assert.Equal(HttpStatusCode.NotFound, status);
            Assert.Equal("OpcServerNotFound", (string)body["name"]);
            (status, _) = await _fixture.Get($"/niopcclient/v1/sessions/{unknownSession}/attributes/ns=1;s=Demo.Double");
            Assert.Equal(HttpStatusCode.NotFound, status);

            (status, body) = await _fixture.Post("/niopcclient/v1/delete-sessions", new[] { new { sessionId = unknownSession } });
            Assert.Equal(HttpStatusCode.OK, status);
            AssertPartialSuccess(body, "OpcServerNotFound", unknownSession);
            // The inner error names the kind of resource and its id.
            Assert.Equal("session", (string)body["error"]["innerErrors"][0]["resourceType"]);
            Assert.Equal(unknownSession, (string)body["error"]["innerErrors"][0]["resourceId"]);

            string id = (string)(await _fixture.CreateSession("rules-unknown-items", "127.0.0.33"))["id"];
            string unknownItem = ObjectId.GenerateNewId().ToString();
            // Pause and resume take a bare array of item ids, while delete takes objects with an
            // "id" field.
            foreach (string route in new[] { "pause-monitoreditems", "resume-monitoreditems" })
            {
                (_, body) = await _fixture.Post($"/niopcclient/v1/sessions/{id}/{route}", new[] { unknownItem });
                AssertPartialSuccess(body, "MonitoredItemNotFound", unknownItem);
            }
            (_, body) = await _fixture.Post($"/niopcclient/v1/sessions/{id}/delete-monitoreditems", new[] { new { id = unknownItem } });
            AssertPartialSuccess(body, "MonitoredItemNotFound", unknownItem);
            await _fixture.DeleteSession(id);
        }

        [Fact]
        public async Task MonitoredItemsAreRefusedWithTheirReason()
        {
            string id = (string)(await _fixture.CreateSession("rules-items", "127.0.0.34"))["id"];
            string otherId = (string)(await _fixture.CreateSession("rules-items-other", "127.0.0.35"))["id"];
            // The other session holds the display name "tests.rules.taken", so display names are
            // checked across sessions as well as within one.
            await _fixture.CreateItems(otherId, new { displayName = "tests.rules.taken", opcNodeId = "ns=1;s=Demo.Int32" });
            await _fixture.CreateItems(id, new { displayName = "tests.rules.boolean", opcNodeId = "ns=1;s=Demo.Boolean" });

            // Each case pairs an item with the node id it is reported under and the expected
            // reason. The two -1 cases fail parameter checks, the next four are nodes the service
            // will not monitor, and the last three clash on node or display name.
            var cases = new (object Item, string NodeId, string Error)[]
            {
                (new { displayName = "tests.rules.queue", opcNodeId = "ns=1;s=Demo.Float", opcQueueSize = -1 }, "ns=1;s=Demo.Float", "InvalidMonitoredItemParameter"),
                (new { displayName = "tests.rules.sampling", opcNodeId = "ns=1;s=Demo.String", opcSamplingInterval = -1 }, "ns=1;s=Demo.String", "InvalidMonitoredItemParameter"),
                (new { displayName = "tests.rules.unknown", opcNodeId = "ns=1;s=Demo.Missing" }, "ns=1;s=Demo.Missing", "MonitoredItemNotSupported"),
                (new { displayName = "tests.rules.array", opcNodeId = "ns=1;s=Demo.DoubleArray" }, "ns=1;s=Demo.DoubleArray", "MonitoredItemNotSupported"),
                (new { displayName = "tests.rules.method", opcNodeId = "ns=1;s=Demo.Reset" }, "ns=1;s=Demo.Reset", "MonitoredItemNotSupported"),
                (new { displayName = "tests.rules.structure", opcNodeId = "i=2256" }, "i=2256", "MonitoredItemNotSupported"),
                (new { displayName = "tests.rules.boolean2", opcNodeId = "ns=1;s=Demo.Boolean" }, "ns=1;s=Demo.Boolean", "MonitorAlreadyExists"),
                (new { displayName = "tests.rules.taken", opcNodeId = "ns=1;s=Demo.DateTime" }, "ns=1;s=Demo.DateTime", "MonitorAlreadyExists"),
                (new { displayName = "tests.rules.accepted2", opcNodeId = "ns=1;s=Demo.UInt32" }, "ns=1;s=Demo.UInt32", "MonitorAlreadyExists"),
            };
            // The accepted UInt32 item comes first in the same request, so "tests.rules.accepted2"
            // clashes with an item of the same batch. Creating an item on an existing Boolean node
            // and using another session's display name are refused the same way.
            var (status, body) = await _fixture.Post($"/niopcclient/v1/sessions/{id}/monitoreditems", cases.Select(x => x.Item).Prepend(new { displayName = "tests.rules.accepted", opcNodeId = "ns=1;s=Demo.UInt32" }));
            // A batch with some refusals answers 200, not the 201 the fixture's CreateItems
            // expects.
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(cases.Select(x => x.NodeId).OrderBy(x => x), body["failed"].ToObject<string[]>().OrderBy(x => x));
            foreach (var test in cases)
            {
                // Failed items are keyed by node id in resourceId, so each case's inner error is
                // found by its node.
                JToken inner = body["error"]["innerErrors"].Single(x => (string)x["resourceId"] == test.NodeId);
                Assert.Equal(test.Error, (string)inner["name"]);
            }
            // The messages give the reason: the node class for the method node and the ValueRank
            // for the array node.
            Assert.Contains("Nodeclass Method", (string)body["error"]["innerErrors"].Single(x => (string)x["resourceId"] == "ns=1;s=Demo.Reset")["message"]);
            Assert.Contains("ValueRank", (string)body["error"]["innerErrors"].Single(x => (string)x["resourceId"] == "ns=1;s=Demo.DoubleArray")["message"]);

            var (_, items) = await _fixture.Get($"/niopcclient/v1/sessions/{id}/monitoreditems");
            // Only the accepted item and the earlier Boolean item were stored, so no refused item
            // was kept.
            Assert.Equal(new[] { "tests.rules.accepted", "tests.rules.boolean" }, items.Select(x => (string)x["displayName"]).OrderBy(x => x));
            await _fixture.DeleteSession(id);
            await _fixture.DeleteSession(otherId);
        }

        [Fact]
        public async Task TagValuesAreConvertedToTheNodeTypeOnWriteBack()
        {
            string id = (string)(await _fixture.CreateSession("rules-write", "127.0.0.36"))["id"];
            // Each case gives the string written to the tag and how the node's Value attribute
            // should read afterwards. The UInt32 value is above Int32 range but fits UInt32, and
            // 1e39 is beyond float range and reads back as float.MaxValue.
            var cases = new (string Node, string Written, string Expected)[]
            {
                ("Boolean", "True", "True"),
                ("Int32", "-17", "-17"),
                ("UInt32", "3000000000", "3000000000"),
                ("Float", "1e39", float.MaxValue.ToString(CultureInfo.InvariantCulture)),
                ("String", "hello", "hello"),
                ("DateTime", "2026-01-02T03:04:05Z", new DateTime(2026, 1, 2, 3, 4, 5).ToString(CultureInfo.InvariantCulture)),
            };
            // Items with direction "Write" send tag values to their OPC node, the reverse of
            // monitoring.
            await _fixture.CreateItems(id, cases.Select(x => (object)new { displayName = "tests.write." + x.Node, opcNodeId = "ns=1;s=Demo." + x.Node, direction = "Write" }).ToArray());

            foreach (var test in cases)
            {
                // Writing through the tag service returns 204.
                var (status, _) = await _fixture.Send(HttpMethod.Put, "/nitag/v1/tags/tests.write." + test.Node + "/value", new { value = test.Written });
                Assert.Equal(HttpStatusCode.NoContent, status);
            }
            foreach (var test in cases)
            {
                string value = null;
                // The write reaches the node some time later, so the attribute is polled for up to
                // 15 s until it reads as expected.
                await ServiceFixture.WaitFor(async () =>
                    (value = (string)(await _fixture.Get($"/niopcclient/v1/sessions/{id}/attributes/ns=1;s=Demo.{test.Node}")).Body["attributes"]["Value"]) == test.Expected,
                    $"Demo.{test.Node} to be {test.Expected}", 15);
            }
            await _fixture.DeleteSession(id);
        }
    }
}
