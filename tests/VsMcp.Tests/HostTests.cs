/*
 * Drives the extension's MCP tools over HTTP, through the shared fixture's client or fresh
 * clients, and checks the transport, auth and each tool's answers. xUnit runs the tests of one
 * class one after another against a single fixture, so they share one open solution, one build
 * state and one lease. Any test that changes those restores them in a finally block or a closing
 * call. Otherwise a later test would see another solution, configuration, startup project or
 * holder. PackageStartTests starts its own host, so it can watch the instance file appear and
 * vanish.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Devenv;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VsMcp.Tests
{
    /// The extension's tools through the devenv stand-in, spoken to over HTTP.
    public class HostTests : IClassFixture<HostFixture>
    {
        /// <summary>
        /// The shared fixture. It supplies the port, the solution path, its folder and the
        /// in-process host.
        /// </summary>
        readonly HostFixture _f;
        /// <summary>
        /// The fixture's client. Its lease, owned by "tests", is added to every tool call, which is
        /// why `in_use_by` reports that owner.
        /// </summary>
        readonly Mcp _vs;

        public HostTests(HostFixture fixture)
        {
            _f = fixture;
            _vs = fixture.Client;
        }

        [Fact]
        public void EndpointAnswersInitializePingToolsListAndBatches()
        {
            JToken init = _vs.Rpc("initialize", new JObject { ["protocolVersion"] = "2025-03-26" });
            Assert.Equal("2025-03-26", (string)init["result"]["protocolVersion"]);
            Assert.Equal("1.0.0", (string)init["result"]["serverInfo"]["version"]);
            Assert.NotNull(_vs.Rpc("ping")["result"]);

            var tools = (JArray)_vs.Rpc("tools/list")["result"]["tools"];
            // The whole tool count is pinned, so adding or removing a tool breaks this assertion.
            Assert.Equal(36, tools.Count);
            JObject run = tools.OfType<JObject>().Single(t => (string)t["name"] == "run_tests");
            Assert.NotNull(run["inputSchema"]["properties"]["max_failures"]);
            Assert.NotNull(run["inputSchema"]["properties"]["lease"]);
            // `instances` is lease-free, so its schema has no `lease` property, unlike
            // `run_tests`.
            Assert.Null(tools.OfType<JObject>().Single(t => (string)t["name"] == "instances")["inputSchema"]["properties"]["lease"]);

            // The batch holds a request, a notification and an unknown method. Notifications get
            // no reply, so two answers come back. The unknown method gets the JSON-RPC "method not
            // found" code, -32601.
            using var res = _vs.Send(HttpMethod.Post, "[{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\"},{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"},{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"nope\"}]");
            var batch = JArray.Parse(res.Content.ReadAsStringAsync().Result);
            Assert.Equal(2, batch.Count);
            Assert.Equal(-32601, (int)batch[1]["error"]["code"]);
            using var note = _vs.Send(HttpMethod.Post, "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
            // A lone notification has no response body, so the endpoint answers 202 Accepted.
            Assert.Equal(HttpStatusCode.Accepted, note.StatusCode);
        }

        [Fact]
        public void EndpointRefusesWrongTokenOriginPathMethodAndBodies()
        {
            string ping = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\"}";
            // A missing or wrong bearer token is refused. `token: null` makes Send omit the
            // Authorization header entirely.
            Assert.Equal(HttpStatusCode.Forbidden, _vs.Send(HttpMethod.Post, ping, token: null).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, _vs.Send(HttpMethod.Post, ping, token: "wrong").StatusCode);
            // A foreign Origin header is refused, while a localhost origin on another port is
            // accepted.
            Assert.Equal(HttpStatusCode.Forbidden, _vs.Send(HttpMethod.Post, ping, edit: r => r.Headers.Add("Origin", "http://evil.example")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, _vs.Send(HttpMethod.Post, ping, edit: r => r.Headers.Add("Origin", "http://localhost:3000")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, _vs.Send(HttpMethod.Post, ping, path: "/other").StatusCode);
            // GET on the endpoint is not allowed, while DELETE is accepted.
            Assert.Equal(HttpStatusCode.MethodNotAllowed, _vs.Send(HttpMethod.Get, null).StatusCode);
            Assert.Equal(HttpStatusCode.OK, _vs.Send(HttpMethod.Delete, null).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, _vs.Send(HttpMethod.Post, "{not json").StatusCode);
            // A chunked body has no Content-Length, and the server answers 411 instead of reading
            // it.
            Assert.Equal(HttpStatusCode.LengthRequired, _vs.Send(HttpMethod.Post, ping, edit: r => r.Headers.TransferEncodingChunked = true).StatusCode);
            // HttpClient will not send a declared length with no body, so a raw request head
            // claims 8388609 bytes. It gets 413 without any body being sent.
            Assert.Equal(413, Mcp.RawStatus(_f.Port, "POST /mcp HTTP/1.1\r\nContent-Length: 8388609\r\n\r\n"));

            // A token file that cannot be read leaves authentication on: nothing gets in.
            using (Started.LockedTokenFile(out var unreadable))
            using (var window = Started.Devenv(Path.Combine(Samples.Copy("Broken"), "Broken.sln"), unreadable))
                Assert.Equal(HttpStatusCode.Forbidden, new Mcp(window.Port).Send(HttpMethod.Post, ping, token: null).StatusCode);
        }

        [Fact]
        public void SolutionInfoDescribesTheOpenSolution()
        {
            JToken info = _vs.Call("solution_info");
            Assert.Equal(_f.Solution, (string)info["solution"]);
            // The server runs inside the test process, so its process id is the test run's own.
            Assert.Equal(Environment.ProcessId, (int)info["process_id"]);
            Assert.Equal(_f.Port, (int)info["mcp_port"]);
            Assert.Equal("Debug", (string)info["configuration"]);
            Assert.Equal(new[] { "Calc", "Calc.Tests" }, info["projects"].Select(p => (string)p["name"]));
            Assert.Equal("src\\Calc\\Calc.csproj", (string)info["startup_projects"][0]);
            Assert.Equal("design", (string)info["debugger_mode"]);
            Assert.Equal("tests", (string)info["in_use_by"]["owner"]);
        }

        [Fact]
        public void BuildWithoutWaitingIsFollowedByStatusWaitAndLog()
        {
            // Cancelling with no build running is refused.
            Assert.Contains("not available", _vs.Fail("build_cancel"));
            // `wait = false` returns at once with what was started, so the build is still running
            // for the next two checks.
            Assert.Equal("build solution", (string)_vs.Call("build", new { wait = false })["started"]);
            Assert.Equal("in_progress", (string)_vs.Call("build_status")["state"]);
            // A second build is refused while one is in progress.
            Assert.Contains("already running", _vs.Fail("build"));
            JToken done = _vs.Call("build_wait", new { timeout_seconds = 240 });
            Assert.True((bool)done["succeeded"]);
            // The first wait blocks until the build ends and reports `waited` true. A second wait
            // finds it already done and reports false.
            Assert.True((bool)done["waited"]);
            Assert.False((bool)_vs.Call("build_wait")["waited"]);
            Assert.Equal("done", (string)_vs.Call("build_status")["state"]);

            // Log paging: `from_line` 0 with `max_lines` 2 returns two lines. `next_line` from
            // that page continues where it stopped, and `filter` keeps only matching lines.
            JToken page = _vs.Call("get_build_log", new { from_line = 0, max_lines = 2 });
            Assert.Equal(2, (int)page["returned"]);
            Assert.StartsWith("------ build started: Calc.sln", (string)page["lines"][0]);
            JToken next = _vs.Call("get_build_log", new { from_line = (int)page["next_line"], filter = "Calc.Tests ->" });
            Assert.Single(next["lines"]);

            string file = Path.Combine(_f.Dir, "build.log");
            File.WriteAllText(file, "one\nsrc/a.cs(1,2): error CS1002: ; expected\nthree\n");
            // With a `source` file, `errors_only` keeps only the line in compiler error form and
            // drops the other two.
            JToken fromFile = _vs.Call("get_build_log", new { source = file, errors_only = true });
            Assert.Equal("src/a.cs(1,2): error CS1002: ; expected", (string)fromFile["lines"].Single());
        }

        [Fact]
        public void FailingBuildShowsItsErrorsInResultErrorListAndLog()
        {
            string broken = Path.Combine(Samples.Copy("Broken"), "Broken.sln");
            try
            {
                // Opening another solution reports the one it replaced. The finally block reopens
                // the fixture's solution so later tests see Calc again.
                Assert.Equal(_f.Solution, (string)_vs.Call("open_solution", new { path = broken })["previous"]);
                JToken build = _vs.Call("build", new { timeout_seconds = 240 });
                Assert.False((bool)build["succeeded"]);
                Assert.Equal(1, (int)build["failed_projects"]);
                JToken error = build["errors"].Single();
                Assert.Equal("CS0103: The name 'Missing' does not exist in the current context", (string)error["message"]);
                Assert.Equal(1, (int)error["line"]);
                Assert.Equal(26, (int)error["column"]);
                Assert.Equal("Broken", (string)error["project"]);

                JToken list = _vs.Call("get_errors");
                Assert.Equal(1, (int)list["errors"]);
                Assert.EndsWith("Program.cs", (string)list["items"][0]["file"]);

                JToken log = _vs.Call("get_build_log", new { errors_only = true });
                Assert.Contains(log["lines"], l => ((string)l).Contains("error CS0103"));
                // `more` false means the errors-only page reached the end of the log.
                Assert.False((bool)log["more"]);
            }
            finally
            {
                _vs.Call("open_solution", new { path = _f.Solution });
            }
        }

        [Fact]
        public void GetOutputListsPanesAndReadsOne()
        {
            // An empty pane name lists the panes instead of reading one.
            var panes = _vs.Call("get_output", new { pane = "" })["panes"].Select(p => (string)p).ToList();
            Assert.Equal(new[] { "Build", "Debug", "Claude MCP" }, panes);
            JToken log = _vs.Call("get_output", new { pane = "Claude MCP", filter = "MCP server listening" });
            Assert.Contains($"http://127.0.0.1:{_f.Port}/mcp", (string)log["lines"][0]);
            // An unknown pane comes back as an `error` field in a normal result, not as a tool
            // failure, so Call does not throw.
            Assert.Equal("No Output pane 'Nope'.", (string)_vs.Call("get_output", new { pane = "Nope" })["error"]);
        }

        [Fact]
        public void ConfigurationAndStartupProjectSwitch()
        {
            JToken list = _vs.Call("set_configuration");
            Assert.Equal(new[] { "Debug | Any CPU", "Release | Any CPU" }, list["available"].Select(c => (string)c));
            // Naming only the configuration keeps the current platform, so "Release" becomes
            // "Release | Any CPU".
            Assert.Equal("Release | Any CPU", (string)_vs.Call("set_configuration", new { configuration = "Release" })["active"]);
            Assert.Equal("No configuration 'Debug' | x64.", (string)_vs.Call("set_configuration", new { configuration = "Debug", platform = "x64" })["error"]);
            // Restores Debug, because other tests expect the fixture in Debug.
            _vs.Call("set_configuration", new { configuration = "Debug" });

            // Project names match case-insensitively: "calc.tests" selects Calc.Tests. Calc is set
            // back afterwards.
            Assert.Equal("tests\\Calc.Tests\\Calc.Tests.csproj", (string)_vs.Call("set_startup_project", new { project = "calc.tests" })["startup_project"]);
            Assert.Equal("tests\\Calc.Tests\\Calc.Tests.csproj", (string)_vs.Call("solution_info")["startup_projects"][0]);
            _vs.Call("set_startup_project", new { project = "Calc" });
            Assert.Contains("No project named 'Nope'", _vs.Fail("set_startup_project", new { project = "Nope" }));
        }

        [Fact]
        public void ReadLogReadsTheEndOfAFile()
        {
            string file = Path.Combine(_f.Dir, "app.log");
            File.WriteAllLines(file, Enumerable.Range(1, 10).Select(i => "line " + i));
            JToken tail = _vs.Call("read_log", new { path = file, max_lines = 3 });
            Assert.Equal(new[] { "line 8", "line 9", "line 10" }, tail["lines"].Select(l => (string)l));
            Assert.Equal(7, (int)tail["from_line"]);
            Assert.Contains("absolute", _vs.Fail("read_log", new { path = "app.log" }));

            // With no path, the tool looks under the solution folder's Saved/Logs. It fails until
            // that folder exists, then the keyword "unreal" reads the log file there.
            Assert.Contains("No Unreal project", _vs.Fail("read_log"));
            Directory.CreateDirectory(Path.Combine(_f.Dir, "Saved", "Logs"));
            File.WriteAllText(Path.Combine(_f.Dir, "Saved", "Logs", "Calc.log"), "LogInit: engine up\n");
            Assert.Equal("LogInit: engine up", (string)_vs.Call("read_log", new { path = "unreal" })["lines"].Single());
        }

        [Fact]
        public void SolutionClosesAndOpensAgain()
        {
            try
            {
                // With no solution open, solution_info still answers, with a null solution, while
                // `build` is refused.
                Assert.True((bool)_vs.Call("close_solution")["closed"]);
                Assert.Null((string)_vs.Call("solution_info")["solution"]);
                Assert.Contains("No solution is open", _vs.Fail("build"));
                Assert.Contains("Solution not found", _vs.Fail("open_solution", new { path = Path.Combine(_f.Dir, "none.sln") }));
            }
            finally
            {
                // Reopening in finally restores the fixture's state. The count of 2 checks both
                // projects loaded again.
                JToken opened = _vs.Call("open_solution", new { path = _f.Solution });
                Assert.Equal(2, (int)opened["projects"]);
            }
        }

        [Fact]
        public void EditorOpensSavesReloadsAndClosesDocuments()
        {
            string file = Path.Combine(_f.Dir, "src", "Calc", "Program.cs");
            Assert.Equal("Program.cs", (string)_vs.Call("open_file", new { path = file, line = 5 })["opened"]);
            // Nothing is dirty yet, so `save_all` reports nothing saved.
            Assert.False((bool)_vs.Call("save_all")["saved"]);

            // Marks the only open document unsaved directly on the host's DTE. This runs on the
            // host's UI thread, which the call goes through.
            DevenvHost.UiThread.Invoke(() => _f.Host.Dte.Documents.Items.Single().Saved = false);
            JToken docs = _vs.Call("documents", new { unsaved_only = true });
            Assert.Equal(1, (int)docs["unsaved_count"]);
            Assert.True((bool)docs["documents"][0]["active"]);
            // Reload is refused while the document has unsaved edits, so it cannot silently drop
            // them.
            Assert.Contains("has unsaved edits", _vs.Fail("documents", new { action = "reload", path = file }));
            Assert.True((bool)_vs.Call("save_all")["saved"]);
            Assert.Equal(0, (int)_vs.Call("documents")["unsaved_count"]);

            // After reload, the cursor line given to open_file (5) is reported back.
            Assert.Equal(5, (int)_vs.Call("documents", new { action = "reload", path = file })["line"]);
            Assert.True((bool)_vs.Call("documents", new { action = "close", path = file })["closed"]);
            // Closing an already closed document is not an error. It reports `open` false instead
            // of `closed`.
            Assert.False((bool)_vs.Call("documents", new { action = "close", path = file })["open"]);

            Assert.Equal("Build.RebuildSolution", (string)_vs.Call("execute_command", new { command = "Build.RebuildSolution" })["executed"]);
            // Waits for the rebuild started by the command so no build is still running when the
            // next test starts.
            _vs.Call("build_wait", new { timeout_seconds = 240 });
            Assert.Equal("Command \"Edit.Nope\" is not valid.", _vs.Fail("execute_command", new { command = "Edit.Nope" }));
        }

        [Fact]
        public void RunTestsReportsCountsAndFailuresFromTheTrx()
        {
            // The sample has one passing and one failing test, and the failure's name and message
            // come from the results file.
            JToken run = _vs.Call("run_tests", new { timeout_seconds = 240 });
            Assert.Equal("finished", (string)run["state"]);
            Assert.Equal(2, (int)run["total"]);
            Assert.Equal(1, (int)run["passed"]);
            Assert.Equal(1, (int)run["failed"]);
            Assert.Equal("CalcTests.Divides", (string)run["failures"][0]["test"]);
            Assert.Contains("Expected: 3.5", (string)run["failures"][0]["message"]);

            // `build = false` skips the build step. The filter leaves only the passing test.
            JToken filtered = _vs.Call("run_tests", new { build = false, filter = "FullyQualifiedName~Adds", timeout_seconds = 240 });
            Assert.Equal(1, (int)filtered["passed"]);
            Assert.Equal(0, (int)filtered["failed"]);
            // `test_status` reflects the latest run, the filtered one with a total of 1.
            JToken status = _vs.Call("test_status");
            Assert.Equal("finished", (string)status["state"]);
            Assert.Equal(1, (int)status["total"]);
            Assert.Contains("No test project named 'Calc'", _vs.Fail("run_tests", new { project = "Calc" }));
        }

        [Fact]
        public void LeasesGateEveryToolButTheLeaseFreeOnes()
        {
            // A second client holds no lease. It can use lease-free tools like solution_info but
            // is refused the others.
            var stranger = new Mcp(_f.Port);
            Assert.NotNull(stranger.Call("solution_info"));
            Assert.Contains("In use: solution 'Calc.sln' is claimed by another session ('tests'", stranger.Fail("get_errors"));
            Assert.Contains("In use", stranger.Fail("claim_solution", new { owner = "other" }));
            Assert.Contains("Only the holder can release", stranger.Fail("release_solution"));

            // Only after the holder releases can another client claim. The refusal text then
            // changes from "In use" to "Claim the solution first".
            Assert.True((bool)_vs.Call("release_solution")["released"]);
            try
            {
                Assert.Contains("Claim the solution first", stranger.Fail("get_errors"));
                stranger.Lease = (string)stranger.Call("claim_solution", new { owner = "other" })["lease"];
                Assert.NotNull(stranger.Call("get_errors"));
                Assert.Contains("('other'", _vs.Fail("get_errors"));
                Assert.True((bool)stranger.Call("release_solution")["released"]);
            }
            finally
            {
                // Reclaims for the fixture's client and stores the new lease, since every later
                // test sends it.
                _vs.Lease = (string)_vs.Call("claim_solution", new { owner = "tests" })["lease"];
            }
        }

        [Fact]
        public void InstancesListsAndCallsAnotherWindowAndForwardsBySolution()
        {
            string broken = Path.Combine(Samples.Copy("Broken"), "Broken.sln");
            // A second window runs as a separate process on the Broken sample, so the two register
            // separately.
            using var other = Process.Start(new ProcessStartInfo(Programs.Devenv, broken) { RedirectStandardOutput = true });
            try
            {
                JToken list = null;
                // Polls up to 60 times at 250 ms, about 15 s, until the new window shows up in the
                // list.
                for (int i = 0; i < 60 && (list == null || list["instances"].Count() < 2); i++, Thread.Sleep(250))
                    list = _vs.Call("instances");
                var mine = list["instances"].Single(i => (bool)i["this_instance"]);
                var theirs = list["instances"].Single(i => !(bool)i["this_instance"]);
                Assert.Equal(_f.Solution, (string)mine["solution"]);
                Assert.Equal(broken, (string)theirs["solution"]);
                Assert.Equal(other.Id, (int)theirs["process_id"]);

                // `action = "call"` forwards one tool call to the window picked by `instance` and
                // returns that window's port with the result.
                JToken called = _vs.Call("instances", new { action = "call", instance = "Broken", tool = "solution_info" });
                Assert.Equal((int)theirs["port"], (int)called["instance"]["port"]);
                Assert.Equal(broken, (string)called["result"]["solution"]);

                // A call naming the other solution runs there, under that window's lease.
                var there = new Mcp(_f.Port);
                // The claim carries `solution = "Broken"`, so it is forwarded and made on the
                // other window. This client has no stored Lease, so the lease is passed explicitly
                // below.
                string lease = (string)there.Call("claim_solution", new { solution = "Broken", owner = "forwarded" })["lease"];
                Assert.Equal(broken, (string)_vs.Call("solution_info", new { solution = "Broken" })["solution"]);
                Assert.Equal(0, (int)there.Call("get_errors", new { solution = "Broken", lease })["errors"]);
                // The fixture's lease belongs to its own window, so a forwarded call to the other
                // window is refused there.
                Assert.Contains("In use", _vs.Fail("get_errors", new { solution = "Broken" }));
                Assert.Contains("No Visual Studio window has solution 'Nothing'", _vs.Fail("get_errors", new { solution = "Nothing" }));

                // Exits the other window through a forwarded command. The test then expects a
                // clean exit within 20 s, and the finally kills it if it is still running.
                there.Call("execute_command", new { solution = "Broken", lease, command = "File.Exit" });
                Assert.True(other.WaitForExit(20000));
                Assert.Equal(0, other.ExitCode);
            }
            finally
            {
                if (!other.HasExited) other.Kill();
            }
        }
    }

    /// The package's own start, alone: port, instance file, log pane, and the file's removal on exit.
    public class PackageStartTests
    {
        /// <summary>
        /// Starts a host in this process on Broken. The port is looked up by process id, and the
        /// instance file is named after that port.
        /// </summary>
        [Fact]
        public void PackageStartRegistersTheInstanceAndRemovesItOnExit()
        {
            string sln = Path.Combine(Samples.Copy("Broken"), "Broken.sln");
            DevenvHost host = DevenvHost.Start(sln);
            int port = HostFixture.PortOf(Environment.ProcessId);
            string file = Path.Combine(InstanceRegistry.Dir, port + ".json");
            try
            {
                // The port is expected from the range 8765 to 8789.
                Assert.InRange(port, 8765, 8789);
                JObject entry = JObject.Parse(File.ReadAllText(file));
                Assert.Equal(sln, (string)entry["solution"]);
                Assert.Equal("Stand-in 17.0", (string)entry["visual_studio"]);
                Assert.Equal("1.0.0", (string)entry["version"]);

                var vs = new Mcp(port);
                vs.Lease = (string)vs.Call("claim_solution", new { owner = "start" })["lease"];
                vs.Call("close_solution");
                // Closing the solution rewrites the instance file with a null solution.
                Assert.Null((string)JObject.Parse(File.ReadAllText(file))["solution"]);
                Assert.Contains(vs.Call("get_output", new { pane = "" })["panes"], p => (string)p == "Claude MCP");
            }
            finally
            {
                host.Dispose();
            }
            // Runs only after the try succeeded. Disposing the host must delete the instance file.
            Assert.False(File.Exists(file));
        }
    }
}
