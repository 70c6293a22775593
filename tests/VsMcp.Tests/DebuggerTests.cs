/*
 * Drives the debugger tools on the Calc program through the shared HostFixture's Mcp client, one
 * scenario per test. xUnit builds a new instance for each test. The constructor therefore removes
 * the stop file before every test. Dispose afterwards stops debugging, writes the stop file so any
 * copy still running ends, waits for Calc processes and deletes the file again. Because the
 * fixture is shared, this reset keeps one test's program from running into the next.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VsMcp.Tests
{
    /// The debugger tools on the Calc sample (it prints "Calc started", then "tick N" twice a second
    /// until a file named "stop" appears beside it), through the devenv stand-in's plain debugger.
    public class DebuggerTests : IClassFixture<HostFixture>, IDisposable
    {
        readonly HostFixture _f;
        readonly Mcp _vs;
        readonly string _stop;

        public DebuggerTests(HostFixture fixture)
        {
            _f = fixture;
            _vs = fixture.Client;
            // The stop file lies beside the program's source under src/Calc, and the program ends
            // once it exists.
            _stop = Path.Combine(_f.Dir, "src", "Calc", "stop");
            File.Delete(_stop);
        }

        public void Dispose()
        {
            // Debugging is stopped first, then the stop file ends any copy started without the
            // debugger. Each Calc process gets up to 5 seconds before the file is deleted for the
            // next test.
            _vs.Call("debug_stop");
            File.WriteAllText(_stop, "");
            foreach (var p in Process.GetProcessesByName("Calc")) p.WaitForExit(5000);
            File.Delete(_stop);
        }

        /// <summary>
        /// Every wait in this class goes through debug_wait, either for a debugger mode (until) or
        /// for an output line (pattern).
        /// </summary>
        JToken Wait(object args) => _vs.Call("debug_wait", args);

        [Fact]
        public void DebugStartRunsTheProgramAndDebugWaitFollowsIt()
        {
            Assert.Equal("debugging", (string)_vs.Call("debug_start")["started"]);
            Assert.Equal("run", (string)Wait(new { until = "run" })["mode"]);
            // The pattern is anchored at both ends, so only the exact line "tick 2" matches.
            Assert.Equal("tick 2", (string)Wait(new { pattern = "^tick 2$" })["matched_line"]);
            // Starting again while running is not an error; the reply reports what is already
            // happening.
            Assert.Equal("running under the debugger", (string)_vs.Call("debug_start")["already"]);

            string log = Path.Combine(_f.Dir, "app.log");
            // The log already holds a matching line before the wait begins. The loop appends
            // another line every half second, for at most 40 × 500 ms = 20 seconds, until the wait
            // returns. The match must be the appended line, so text present at the start is not
            // matched.
            File.WriteAllText(log, "old ready\n");
            var waiting = Task.Run(() => Wait(new { pattern = "ready", source = log, timeout_seconds = 30 }));
            for (int i = 0; i < 40 && !waiting.Wait(500); i++) File.AppendAllText(log, "now ready\n");
            Assert.Equal("now ready", (string)waiting.Result["matched_line"]);

            // Building is refused while the program runs under the debugger.
            Assert.Contains("The debugger is in run mode", _vs.Fail("build"));
            // The stop file ends the program, and the debugger returns to design mode with
            // EndProgram as the reason.
            File.WriteAllText(_stop, "");
            JToken ended = Wait(new { until = "design", timeout_seconds = 30 });
            Assert.Equal("design", (string)ended["reached"]);
            Assert.Equal("EndProgram", (string)ended["end_reason"]);
            Assert.Contains("Calc done", _vs.Call("get_output", new { pane = "Debug" })["lines"].Select(l => (string)l));
        }

        [Fact]
        public void BreakSuspendsTheProgramAndShowsItsThreadsAndFrames()
        {
            _vs.Call("debug_start");
            Wait(new { pattern = "tick 1" });
            Assert.True((bool)_vs.Call("debug_break")["break_requested"]);
            JToken state = Wait(new { until = "break" })["state"];
            Assert.Equal("break", (string)state["mode"]);
            Assert.Equal("UserBreak", (string)state["break_reason"]);
            int pid = (int)state["processes"].Single()["id"];
            Assert.Equal("Calc", (string)state["processes"][0]["name"]);
            // The single frame comes from the Calc module and has no source file. Further down,
            // the locals are empty and evaluating i fails.
            Assert.Equal("Calc", (string)state["stack"].Single()["module"]);
            Assert.Null(state["stack"][0]["file"]);

            // While broken, the program prints nothing. After 1.2 seconds, more than two tick
            // intervals, the Debug pane's line count is unchanged.
            int lines = (int)_vs.Call("get_output", new { pane = "Debug" })["total_lines"];
            Thread.Sleep(1200);
            Assert.Equal(lines, (int)_vs.Call("get_output", new { pane = "Debug" })["total_lines"]);

            JToken threads = _vs.Call("threads");
            Assert.True((int)threads["total"] > 1);
            // Here the current thread's id equals the process id, so the first thread with another
            // id is not current, and selecting it makes it current.
            Assert.Equal(pid, (int)threads["threads"].Single(t => (bool?)t["current"] == true)["id"]);
            int other = (int)threads["threads"].First(t => (int)t["id"] != pid)["id"];
            Assert.Equal(other, (int)_vs.Call("threads", new { thread_id = other })["threads"].Single(t => (bool?)t["current"] == true)["id"]);
            Assert.All(_vs.Call("threads", new { filter = "Calc" })["threads"], t => Assert.Contains("Calc", (string)t["name"]));
            Assert.Contains("No thread 1 ", _vs.Fail("threads", new { thread_id = 1 }));

            Assert.Equal(0, (int)_vs.Call("select_frame", new { index = 0 })["index"]);
            // With only one frame, index 3 is out of range; the message wording is matched
            // exactly.
            Assert.Equal("The current thread has only 1 frames.", _vs.Fail("select_frame", new { index = 3 }));
            JToken locals = _vs.Call("get_locals");
            Assert.Empty(locals["locals"]);
            Assert.StartsWith("No variables", (string)locals["note"]);
            JToken value = _vs.Call("evaluate", new { expression = "i" });
            Assert.False((bool)value["valid"]);
            Assert.Contains("'i'", (string)value["value"]);

            // A step leaves the debugger in break mode. Continuing resumes it, a second continue
            // only adds a note, and ticks appear again.
            Assert.Equal("break", (string)_vs.Call("debug_step", new { kind = "over" })["mode"]);
            Assert.True((bool)_vs.Call("debug_continue")["continued"]);
            Assert.Equal("not stopped - nothing to continue", (string)_vs.Call("debug_continue")["note"]);
            Assert.StartsWith("tick", (string)Wait(new { pattern = "tick" })["matched_line"]);

            Assert.True((bool)_vs.Call("debug_stop")["stopped"]);
            Assert.Equal("design", (string)Wait(new { until = "design" })["mode"]);
            // Polls until the debugged process is gone. GetProcessById throws ArgumentException
            // once no process has that id, which also counts as ended.
            Started.Until(() => { try { return Process.GetProcessById(pid).HasExited; } catch (ArgumentException) { return true; } }, "the program ends", 10);
        }

        [Fact]
        public void StartWithoutDebuggingThenAttachAndDetach()
        {
            // Two starts without debugging give two Calc processes while the debugger stays in
            // design mode. The loop polls up to 40 times at 250 ms, about 10 seconds, until both
            // are seen.
            _vs.Call("debug_start", new { without_debugging = true });
            _vs.Call("debug_start", new { without_debugging = true });
            Assert.Equal("design", (string)_vs.Call("debug_state")["mode"]);
            Process[] running = Array.Empty<Process>();
            for (int i = 0; i < 40 && running.Length < 2; i++, Thread.Sleep(250)) running = Process.GetProcessesByName("Calc");

            // A name that matches two processes yields an error listing both matches instead of a
            // choice.
            JToken several = _vs.Call("debug_attach", new { process_name = "Calc" });
            Assert.Equal("Several processes match - pass process_id.", (string)several["error"]);
            Assert.Equal(2, several["matches"].Count());

            int pid = running[0].Id;
            Assert.Equal(pid, (int)_vs.Call("debug_attach", new { process_id = pid })["id"]);
            Assert.Equal("run", (string)Wait(new { until = "run" })["mode"]);
            Assert.Equal(pid, (int)_vs.Call("debug_state")["processes"][0]["id"]);
            Assert.Equal("attached", (string)_vs.Call("debug_attach", new { process_id = pid })["already"]);

            // Detaching ends the debug session but leaves the program running.
            Assert.True((bool)_vs.Call("debug_stop", new { detach = true })["detached"]);
            Assert.Equal("design", (string)_vs.Call("debug_state")["mode"]);
            Assert.False(running[0].HasExited);

            // After reattaching, a build with stop_debugging ends the session first and succeeds,
            // back in design mode. The Calc processes still running are ended by the stop file in
            // Dispose.
            _vs.Call("debug_attach", new { process_id = pid });
            Wait(new { until = "run" });
            Assert.True((bool)_vs.Call("build", new { stop_debugging = true, timeout_seconds = 240 })["succeeded"]);
            Assert.Equal("design", (string)_vs.Call("debug_state")["mode"]);
            Assert.Contains("No such process", _vs.Fail("debug_attach", new { process_name = "no-such-program" }));
        }

        [Fact]
        public void BreakpointsAndExceptionSettingsAreKept()
        {
            string file = Path.Combine(_f.Dir, "src", "Calc", "Program.cs");
            // Each breakpoints action returns the whole list after the change, keeping any
            // condition as given.
            _vs.Call("breakpoints", new { action = "add", file, line = 8, condition = "i > 2" });
            JToken list = _vs.Call("breakpoints", new { action = "add", file, line = 9 });
            Assert.Equal(2, list["breakpoints"].Count());
            Assert.Equal("i > 2", (string)list["breakpoints"][0]["condition"]);
            // Removing by bare file name matches the breakpoint added with the full path, and
            // removing it a second time fails.
            Assert.Single(_vs.Call("breakpoints", new { action = "remove", file = "Program.cs", line = 8 })["breakpoints"]);
            Assert.Equal("No breakpoint at Program.cs:8.", _vs.Fail("breakpoints", new { action = "remove", file = "Program.cs", line = 8 }));
            Assert.Empty(_vs.Call("breakpoints", new { action = "remove_all" })["breakpoints"]);

            var groups = _vs.Call("exception_settings")["groups"];
            Assert.Contains(groups, g => (string)g["group"] == "Common Language Runtime Exceptions" && (int)g["exceptions"] > 0);
            // The short group name clr resolves to the full Common Language Runtime group, which
            // the reply reports.
            JToken set = _vs.Call("exception_settings", new { group = "clr", exception = "System.NullReferenceException", break_when_thrown = true });
            Assert.Equal("Common Language Runtime Exceptions", (string)set["group"]);
            _vs.Call("exception_settings", new { group = "Win32", exception = "Access violation", break_when_thrown = true });
            // Listing a group returns the names set to break when thrown; Win32 holds exactly one
            // here.
            Assert.Equal("Access violation", (string)_vs.Call("exception_settings", new { group = "Win32" })["break_when_thrown"].Single());
            Assert.Contains("System.NullReferenceException", _vs.Call("exception_settings", new { group = "clr" })["break_when_thrown"].Select(e => (string)e));
            // An unknown group fails with a message listing the known groups, beginning with C++
            // Exceptions.
            Assert.StartsWith("No exception group 'Python'. Groups: C++ Exceptions", _vs.Fail("exception_settings", new { group = "Python" }));
        }

        [Fact]
        public void BreakModeToolsRefuseInDesignMode()
        {
            // In design mode the break-only tools refuse with a message naming the current mode.
            // Stop and break return a note instead of failing.
            foreach (string tool in new[] { "get_locals", "threads" })
                Assert.StartsWith("The debugger must be stopped (it is in design mode)", _vs.Fail(tool));
            Assert.Contains("must be stopped", _vs.Fail("select_frame", new { index = 0 }));
            Assert.Contains("must be stopped", _vs.Fail("evaluate", new { expression = "x" }));
            Assert.Equal("The debugger isn't stopped.", _vs.Fail("debug_step"));
            Assert.Equal("not debugging", (string)_vs.Call("debug_stop")["note"]);
            Assert.Equal("not running under the debugger", (string)_vs.Call("debug_break")["note"]);
        }
    }
}
