/*
 * Checks the bridge's Router against real windows started from copied samples. Sessions are
 * created or refreshed by Touch with an id, folders and an owner name. Tool calls then go through
 * CallAsync and the session tool through SessionAsync, each blocked on synchronously. Value turns
 * a tool result into JSON and throws when the result is an error, and Error captures the message
 * so the tests can check refusal texts. Each test uses its own router, windows and sample copies.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using VsMcpBridge;
using Xunit;

namespace VsMcp.Tests
{
    /// The bridge's routing as the service joins it (behind the licence gate, which refuses here):
    /// Router against devenv windows.
    public class RouterTests
    {
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets a fresh router.
        /// </summary>
        readonly Router _router = new Router(new VsClient(Mcp.Token));

        static JToken Value(JObject result)
        {
            string text = (string)result["content"][0]["text"];
            JToken value;
            try { value = JToken.Parse(text); } catch (Newtonsoft.Json.JsonReaderException) { value = text; }
            if ((bool)result["isError"]) throw new InvalidOperationException((string)value["error"]);
            return value;
        }

        JToken Call(Session s, string tool, object args = null) =>
            Value(_router.CallAsync(s, tool, args == null ? new JObject() : JObject.FromObject(args)).GetAwaiter().GetResult());

        JToken Vs(Session s, object args) => Value(_router.SessionAsync(s, JObject.FromObject(args)).GetAwaiter().GetResult());

        /// <summary>
        /// Runs a call that must fail and returns the message Value threw.
        /// </summary>
        static string Error(Func<object> call) => Assert.Throws<InvalidOperationException>(() => call()).Message;

        [Fact]
        public void SessionIsRoutedToTheWindowOfItsFolderAndKeepsItsLease()
        {
            string dir = Samples.Copy("Calc"), sln = Path.Combine(dir, "Calc.sln");
            using var window = Started.Devenv(sln);
            // The first tool call routes the session to the window holding its folder's solution
            // and claims a lease. The lease is kept in `Leases`, keyed by solution path.
            Session first = _router.Touch("first", new[] { dir }, "first owner");
            Assert.Equal(0, (int)Call(first, "get_errors")["errors"]);
            string lease = first.Leases[sln];
            Assert.Equal(sln, (string)Call(first, "solution_info")["solution"]);
            Call(first, "get_errors");
            // Later calls reuse the stored lease instead of claiming again.
            Assert.Equal(lease, first.Leases[sln]);

            // The window's lease is released behind the session's back: the router claims once more.
            new VsClient(Mcp.Token).CallToolAsync(window.Port, "release_solution", new JObject { ["force"] = true }, TimeSpan.FromSeconds(10)).Wait();
            Assert.NotNull(Call(first, "get_errors"));
            // After a forced release on the window, the next call claims again and stores a
            // different lease.
            Assert.NotEqual(lease, first.Leases[sln]);

            Session second = _router.Touch("second", new[] { dir }, "second owner");
            // A second session on the same folder is refused while the first holds the window.
            Assert.StartsWith("Already in use: solution 'Calc.sln' is routed to another Claude session ('first owner'", Error(() => Call(second, "get_errors")));
            // `solution` may name a window by its port or by the solution name.
            Assert.Equal(sln, (string)Call(first, "solution_info", new { solution = window.Port.ToString() })["solution"]);
            Assert.Equal(sln, (string)Call(first, "solution_info", new { solution = "Calc" })["solution"]);
            Assert.StartsWith("No Visual Studio window has 'Nope' open.", Error(() => Call(first, "solution_info", new { solution = "Nope" })));
        }

        [Fact]
        public void RouterStartsVisualStudioOnTheFoldersSolutionAndClosesIt()
        {
            string dir = Samples.Copy("Broken"), sln = Path.Combine(dir, "Broken.sln");
            Session s = _router.Touch("starter", new[] { dir }, "starter");
            // With no window open on the folder's only solution, the router starts one. Status
            // shows it as opened by and routed to this session.
            Assert.Equal(sln, (string)Call(s, "solution_info")["solution"]);
            JToken window = Vs(s, new { action = "status" })["windows"].Single();
            Assert.Equal("this session", (string)window["opened_by"]);
            Assert.Equal("this session", (string)window["routed_to"]);
            int pid = (int)window["process_id"];
            Assert.True(Discovery.IsDevenvAlive(pid));

            JToken closed = Vs(s, new { action = "close" });
            Assert.Equal(sln, (string)closed["closed"]);
            // Closing through the session ends the window's process.
            Assert.False(Discovery.IsDevenvAlive(pid));
            Assert.Null((string)Vs(s, new { action = "status" })["solution"]);
        }

        [Fact]
        public void VsSessionSelectsOpensReleasesAndClosesOnlyItsOwnWindows()
        {
            string calc = Samples.Copy("Calc"), calcSln = Path.Combine(calc, "Calc.sln");
            string broken = Samples.Copy("Broken");
            using var window = Started.Devenv(calcSln);
            // An empty temp folder holds no solution, so status reports a problem instead of
            // failing.
            Session s = _router.Touch("picker", new[] { Directory.CreateTempSubdirectory().FullName }, "picker");
            Assert.StartsWith("No Visual Studio window has a solution in this session's folder", (string)Vs(s, new { action = "status" })["problem"]);
            Assert.StartsWith("No Visual Studio window has 'Nope' open.", Error(() => Vs(s, new { action = "select", solution = "Nope" })));

            JToken selected = Vs(s, new { action = "select", solution = "Calc" });
            Assert.Equal("selected", (string)selected["mode"]);
            Assert.Equal(calcSln, (string)selected["solution"]);
            Call(s, "get_errors");
            // Release returns the solutions released and empties the session's leases.
            Assert.Equal(calcSln, (string)Vs(s, new { action = "release" })["released"].Single());
            Assert.Empty(s.Leases);
            Assert.StartsWith("auto", (string)Vs(s, new { action = "auto" })["mode"]);
            // A session may close only windows it started, so the window opened by the test is
            // refused.
            Assert.StartsWith("Not closed: this session did not start", Error(() => Vs(s, new { action = "close", solution = "Calc" })));

            // `open` accepts a folder, which resolves to its .sln, or the .sln path itself.
            JToken opened = Vs(s, new { action = "open", solution = broken });
            Assert.Equal(Path.Combine(broken, "Broken.sln"), (string)opened["solution"]);
            Assert.Equal(Path.Combine(broken, "Broken.sln"), (string)Vs(s, new { action = "close" })["closed"]);
            Assert.Equal(Path.Combine(broken, "Broken.sln"), (string)Vs(s, new { action = "open", solution = Path.Combine(broken, "Broken.sln") })["solution"]);
            Assert.Equal(Path.Combine(broken, "Broken.sln"), (string)Vs(s, new { action = "close", save = true })["closed"]);
            Assert.StartsWith("action must be status", Error(() => Vs(s, new { action = "nope" })));
        }

        [Fact]
        public void OpenSolutionOfAnotherWindowHandsTheSessionOver()
        {
            string calc = Samples.Copy("Calc"), brokenSln = Path.Combine(Samples.Copy("Broken"), "Broken.sln");
            using var calcWindow = Started.Devenv(Path.Combine(calc, "Calc.sln"));
            using var brokenWindow = Started.Devenv(brokenSln);
            Session s = _router.Touch("mover", new[] { calc }, "mover");
            Call(s, "get_errors");
            Assert.Single(s.Leases);

            // Opening a solution that another window already has moves the session to that window.
            // It drops the old lease instead of opening a second copy.
            JToken moved = Call(s, "open_solution", new { path = brokenSln });
            Assert.True((bool)moved["already_open"]);
            Assert.Equal(brokenWindow.Port, (int)moved["port"]);
            Assert.Empty(s.Leases);
            Assert.Equal(brokenSln, (string)Call(s, "solution_info")["solution"]);
        }

        [Fact]
        public void SeveralSolutionsInTheFolderAreNamedInTheError()
        {
            string dir = Samples.Copy("Calc");
            // A second .sln in the folder makes the choice ambiguous, and the error lists the
            // candidates.
            File.Copy(Path.Combine(dir, "Calc.sln"), Path.Combine(dir, "Other.sln"));
            Session s = _router.Touch("many", new[] { dir }, "many");
            string error = Error(() => Call(s, "solution_info"));
            Assert.Contains("several solutions are there", error);
            Assert.Contains(Path.Combine(dir, "Other.sln"), error);
        }

        [Fact]
        public void AToolListProbeThatTimesOutIsTriedAgainOnTheNextCall()
        {
            string dir = Samples.Copy("Calc");
            using var window = Started.Devenv(Path.Combine(dir, "Calc.sln"));
            Session s = _router.Touch("busy", new[] { dir }, "busy");
            // The window does not answer while the call asks for its tools (10 s), then resumes.
            window.Signal("STOP");
            var busy = _router.CallAsync(s, "get_errors", new JObject());
            // 13 s is longer than the 10 s tool-list probe, so the pending call gives up before
            // the window resumes.
            Thread.Sleep(13000);
            window.Signal("CONT");
            Assert.Contains("Claim the solution first", (string)busy.GetAwaiter().GetResult()["content"][0]["text"]);
            // The next call probes again and succeeds.
            Assert.Equal(0, (int)Call(s, "get_errors")["errors"]);
        }

        [Fact]
        public void SweepEndsSilentSessionsAndReleasesTheirLeases()
        {
            string dir = Samples.Copy("Calc");
            using var window = Started.Devenv(Path.Combine(dir, "Calc.sln"));
            Session quiet = _router.Touch("quiet", new[] { dir }, "quiet");
            Call(quiet, "get_errors");
            // Pushes the last-seen time one second past the idle limit so the sweep treats the
            // session as silent.
            quiet.LastSeen = DateTime.Now - Router.SessionIdle - TimeSpan.FromSeconds(1);
            _router.SweepAsync().Wait();
            Assert.Equal(0, _router.SessionCount);

            Session next = _router.Touch("next", new[] { dir }, "next");
            // A new session can claim at once, which shows the sweep released the old lease.
            Assert.Equal(0, (int)Call(next, "get_errors")["errors"]);
        }
    }
}
