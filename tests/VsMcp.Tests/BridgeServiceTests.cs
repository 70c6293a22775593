/*
 * Starts the bridge service and a devenv window through Started, then speaks HTTP to the service
 * with Mcp clients on Mcp.BridgePort. /status is read as the record of the service process, its
 * windows and its sessions. The connector test drives the bridge over stdin and stdout as an MCP
 * host would. The --list test runs it once without a service and once with one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VsMcp.Tests
{
    /// VsMcpBridge --service, its connector and --list, spoken to as their clients do.
    public class BridgeServiceTests
    {
        /// <summary>
        /// Builds a fresh client per call; the session id and folder stay null unless a test
        /// supplies them.
        /// </summary>
        static Mcp Client(string session = null, string folder = null) => new Mcp(Mcp.BridgePort) { Session = session, Folder = folder };

        /// <summary>
        /// Fetches /status and blocks on the body, so each call sees the service's state at that
        /// moment.
        /// </summary>
        static JObject Status() => JObject.Parse(Client().Send(HttpMethod.Get, null, path: "/status").Content.ReadAsStringAsync().Result);

        [Fact]
        public void ServiceAnswersTheProtocolAndGatesToolsBehindTheLicence()
        {
            // The window is opened before the service and outlives the first service block, so
            // both the live tool listing and the cached catalogue can be checked.
            using var window = Started.Devenv(Path.Combine(Samples.Copy("Calc"), "Calc.sln"));
            using (var service = Started.Service())
            {
                JObject status = Status();
                Assert.Equal(service.Process.Id, (int)status["service"]["process_id"]);
                Assert.Equal(window.Port, (int)status["windows"].Single()["port"]);
                using (var second = Started.Service()) // a second service on the port stays out of the way
                {
                    // The second service must exit with code 0 within 20 seconds while the first
                    // keeps the port.
                    Assert.True(second.Process.WaitForExit(20000));
                    Assert.Equal(0, second.Process.ExitCode);
                }

                // /nowhere is never created; it serves only to find this session in /status and to
                // watch it vanish after DELETE.
                var client = Client("s1", "/nowhere");
                JToken init = client.Rpc("initialize", new JObject());
                Assert.Equal("visual-studio-bridge", (string)init["result"]["serverInfo"]["name"]);
                Assert.Contains("vs_session", (string)init["result"]["instructions"]);
                Assert.NotNull(client.Rpc("ping")["result"]);

                var tools = ((JArray)client.Rpc("tools/list")["result"]["tools"]).Select(t => (JObject)t).ToList();
                // 36 - 2 + 3 = 37. The next two lines check that claim_solution and every lease
                // parameter are gone, and that the bridge's own three tools come last, from index
                // 34.
                Assert.Equal(36 - 2 + 3, tools.Count);
                Assert.DoesNotContain(tools, t => (string)t["name"] == "claim_solution" || t["inputSchema"]["properties"]["lease"] != null);
                Assert.Equal(new[] { "vs_session", "license_status", "license_install" }, tools.Skip(34).Select(t => (string)t["name"]));

                // The two licence tools work while unlicensed; every other tool, vs_session
                // included, is refused as not licensed.
                Assert.Contains("Machine ID:", (string)client.Try("license_status").value);
                Assert.Contains("rejected", client.Fail("license_install", new { key = "OBRENIX1-ABCD" }));
                Assert.Contains("not licensed", client.Fail("solution_info"));
                Assert.Contains("not licensed", client.Fail("vs_session"));

                // A batch holding one request and one notification yields an array with a single
                // reply, since notifications get no answer.
                using var batch = client.Send(HttpMethod.Post, "[{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\"},{\"jsonrpc\":\"2.0\",\"method\":\"notifications/vsmcp/heartbeat\"}]");
                Assert.Single(JArray.Parse(batch.Content.ReadAsStringAsync().Result));
                Assert.Contains(Status()["sessions"], s => (string)s["folders"][0] == "/nowhere");
                Assert.Equal(HttpStatusCode.OK, client.Send(HttpMethod.Delete, null).StatusCode);
                Assert.DoesNotContain(Status()["sessions"], s => (string)s["folders"].FirstOrDefault() == "/nowhere");

                // The HTTP gate: a wrong token and a foreign Origin get 403, a localhost Origin
                // passes, other paths get 404 and PUT gets 405.
                Assert.Equal(HttpStatusCode.Forbidden, client.Send(HttpMethod.Get, null, token: "wrong", path: "/status").StatusCode);
                string ping = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\"}";
                Assert.Equal(HttpStatusCode.Forbidden, client.Send(HttpMethod.Post, ping, edit: r => r.Headers.Add("Origin", "http://evil.example")).StatusCode);
                Assert.Equal(HttpStatusCode.OK, client.Send(HttpMethod.Post, ping, edit: r => r.Headers.Add("Origin", "http://localhost:3000")).StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, client.Send(HttpMethod.Post, "{}", path: "/other").StatusCode);
                Assert.Equal(HttpStatusCode.MethodNotAllowed, client.Send(HttpMethod.Put, "{}").StatusCode);
                // Sent as raw request text so the headers arrive exactly as written. A chunked
                // body without Content-Length gets 411. A declared length of 8388609, one byte
                // over 8 × 1024 × 1024, gets 413.
                Assert.Equal(411, Mcp.RawStatus(Mcp.BridgePort, "POST /mcp HTTP/1.1\r\nTransfer-Encoding: chunked\r\n\r\n"));
                Assert.Equal(413, Mcp.RawStatus(Mcp.BridgePort, "POST /mcp HTTP/1.1\r\nContent-Length: 8388609\r\n\r\n"));
                service.Process.Kill();
            }

            // Without a running window the service advertises the catalogue it cached.
            window.Process.Kill();
            using (Started.Service())
                Assert.Equal(37, ((JArray)Client("s2").Rpc("tools/list")["result"]["tools"]).Count);

            // A token file that cannot be read leaves authentication on: nothing gets in.
            using (Started.LockedTokenFile(out var unreadable))
            using (Started.Service(unreadable))
                Assert.Equal(HttpStatusCode.Forbidden, Client().Send(HttpMethod.Get, null, token: null, path: "/status").StatusCode);
        }

        [Fact]
        public void ConnectorRelaysStdioAsksForRootsAndEndsTheSession()
        {
            string folder = Samples.Copy("Broken");
            using var service = Started.Service();
            // No arguments runs the connector. Its working directory is the temp folder, so it is
            // not the sample folder checked below.
            var psi = new ProcessStartInfo(Programs.Bridge) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetTempPath() };
            // VSMCP_OWNER is reported as the session owner in /status, which is how the session is
            // found below.
            psi.Environment["VSMCP_OWNER"] = "connector test";
            using var connector = Process.Start(psi);
            // Standard error is redirected and drained with an empty handler, so the child does
            // not stall on a full error pipe.
            connector.ErrorDataReceived += (s, e) => { };
            connector.BeginErrorReadLine();
            // Messages travel one JSON object per line. Send flushes each line, and Read blocks
            // until a whole line arrives.
            void Send(string json) { connector.StandardInput.WriteLine(json); connector.StandardInput.Flush(); }
            JObject Read() => JObject.Parse(connector.StandardOutput.ReadLine());

            // Declaring the roots capability leads the connector to ask roots/list once the
            // initialized notification is sent.
            Send("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"capabilities\":{\"roots\":{}}}}");
            Assert.Equal("visual-studio-bridge", (string)Read()["result"]["serverInfo"]["name"]);
            Send("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
            JObject ask = Read();
            Assert.Equal("roots/list", (string)ask["method"]);
            // The reply echoes the connector's own request id and gives the folder as a file URI.
            Send(new JObject { ["jsonrpc"] = "2.0", ["id"] = ask["id"], ["result"] = new JObject { ["roots"] = new JArray(new JObject { ["uri"] = new Uri(folder).AbsoluteUri }) } }.ToString(Newtonsoft.Json.Formatting.None));
            Send("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/call\",\"params\":{\"name\":\"license_status\",\"arguments\":{}}}");
            JObject answer = Read();
            // The reply to id 2 must be the very next line read, so nothing else may be written in
            // between.
            Assert.Equal(2, (int)answer["id"]);
            Assert.Contains("State: NotLicensed", (string)answer["result"]["content"][0]["text"]);

            JToken session = Status()["sessions"].Single(s => (string)s["owner"] == "connector test");
            Assert.Equal(folder, (string)session["folders"].Single());

            // Closing stdin ends the connector, which must exit 0 and remove its session from the
            // service.
            connector.StandardInput.Close();
            Assert.True(connector.WaitForExit(20000));
            Assert.Equal(0, connector.ExitCode);
            Assert.DoesNotContain(Status()["sessions"], s => (string)s["owner"] == "connector test");
        }

        [Fact]
        public void ListAsksTheServiceOrAnswersLocally()
        {
            string folder = Samples.Copy("Calc");
            // With no service on the port, --list answers from the working folder alone and says
            // what the next tool call would do.
            var (code, output) = Programs.Run(Programs.Bridge, folder, "--list");
            Assert.Equal(0, code);
            JObject local = JObject.Parse(output);
            Assert.StartsWith("not running on port " + Mcp.BridgePort, (string)local["service"]);
            Assert.Equal(folder, (string)local["session_folders"].Single());
            Assert.Contains("the next tool call starts Visual Studio on " + Path.Combine(folder, "Calc.sln"), (string)local["problem"]);

            using var service = Started.Service();
            (code, output) = Programs.Run(Programs.Bridge, folder, "--list");
            Assert.Equal(0, code);
            JObject remote = JObject.Parse(output);
            Assert.Equal(service.Process.Id, (int)remote["service"]["process_id"]);
            Assert.Equal(folder, (string)remote["session_folders"].Single());
            Assert.Empty(Status()["sessions"]);
        }
    }
}
