/*
 * Serves tool calls that read Output panes and log files, run the solution's unit tests and report
 * on a test run. Calls to Visual Studio automation switch to the main thread, and file, process
 * and reply work moves to the thread pool through await TaskScheduler.Default. RunTestsAsync
 * checks that no run is unfinished, finds the test projects, can build them, resolves their output
 * assemblies, then has StartVsTest launch vstest.console and store the run in _testRun under
 * _lock. It waits only until one shared deadline. The run keeps going in the background and
 * TestStatusAsync later waits on it, cancels it or reports it through TestRunState.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json.Linq;

namespace VsMcp
{
    internal sealed partial class VsTools
    {
        private async Task<JToken> ReadOutputPaneAsync(JObject a)
        {
            string pane = (string)a["pane"];
            await _jtf.SwitchToMainThreadAsync();
            // Without a pane name the call only lists pane names; the same list is returned
            // alongside the error for an unknown pane.
            if (string.IsNullOrEmpty(pane))
                return new JObject { ["panes"] = new JArray(PaneNames()) };
            bool found;
            int total, first;
            // The out values go to LineWindow as the offset and total of the lines, the role that
            // ReadLogAsync fills with 0 and the full count.
            List<string> lines = ReadPaneWindow(pane, a, out found, out total, out first);
            if (!found)
                return new JObject { ["error"] = "No Output pane '" + pane + "'.", ["panes"] = new JArray(PaneNames()) };
            await TaskScheduler.Default;
            return LineWindow(lines, first, total, a, "Output window: " + pane);
        }

        private async Task<JToken> ReadLogAsync(JObject a)
        {
            string path = (string)a["path"];
            // An empty path or the keyword value both select the default log found from the open
            // solution, and finding it needs the main thread.
            if (string.IsNullOrEmpty(path) || path.Equals("unreal", StringComparison.OrdinalIgnoreCase))
            {
                await _jtf.SwitchToMainThreadAsync();
                string unrealLog = UnrealLogPath();
                if (unrealLog == null)
                    throw new ArgumentException("No Unreal project next to the open solution; pass an absolute log file path.");
                path = unrealLog;
            }
            await TaskScheduler.Default;
            // The absolute-path check also applies to the resolved default path.
            if (!Path.IsPathRooted(path))
                throw new ArgumentException("path must be 'unreal' or an absolute file path.");
            if (!File.Exists(path))
                throw new FileNotFoundException("Log file not found: " + path);
            bool truncated;
            List<string> lines = ReadFileLines(path, out truncated);
            JObject result = LineWindow(lines, 0, lines.Count, a, path);
            // modified is the file's local write time, to the second.
            result["modified"] = File.GetLastWriteTime(path).ToString("yyyy-MM-ddTHH:mm:ss");
            if (truncated)
                result["note"] = "File is over 64 MB: only its last 64 MB were read (line numbers count from there).";
            return result;
        }

        private async Task<JToken> RunTestsAsync(JObject a)
        {
            string projectArg = (string)a["project"];
            string filter = (string)a["filter"];
            bool build = (bool?)a["build"] ?? true;
            // timeout_seconds defaults to 50 and is clamped to 1..280, so 0 becomes 1 and 600
            // becomes 280. The deadline covers the build and the test wait together.
            int timeout = Math.Max(1, Math.Min((int?)a["timeout_seconds"] ?? 50, 280));
            // A negative max_failures becomes 0, which lists no failures but leaves the counts
            // intact.
            int maxFails = Math.Max(0, (int?)a["max_failures"] ?? 20);
            DateTime deadline = DateTime.Now.AddSeconds(timeout);

            // Only an unfinished run blocks a new one; a finished run is simply replaced when
            // StartVsTest stores the next one.
            lock (_lock) { if (_testRun != null && _testRun.Ended == null)
                    throw new InvalidOperationException("A test run is already running. Follow it with test_status, or stop it with test_status cancel=true."); }

            await _jtf.SwitchToMainThreadAsync();
            if (!_dte.Solution.IsOpen)
                throw new InvalidOperationException("No solution is open in this Visual Studio instance.");
            List<Project> tprojs = FindTestProjects(projectArg);
            // _dte.FullName is the running IDE executable, and the console test runner is looked
            // for under that folder's Extensions\TestPlatform.
            string vstest = Path.Combine(Path.GetDirectoryName(_dte.FullName), "Extensions", "TestPlatform", "vstest.console.exe");
            if (!File.Exists(vstest))
                throw new InvalidOperationException("vstest.console.exe not found at " + vstest);

            if (build)
            {
                // The build gets what is left of the deadline, at least 1 second. For example,
                // timeout 50 with 3 seconds already spent gives 47. Only a single test project
                // narrows the build; otherwise BuildAsync gets no project.
                JObject buildArgs = new JObject { ["wait"] = true, ["timeout_seconds"] = Math.Max(1, (int)(deadline - DateTime.Now).TotalSeconds) };
                if (tprojs.Count == 1) buildArgs["project"] = tprojs[0].UniqueName;
                JObject built = (JObject)await BuildAsync(buildArgs);
                // If the build has not finished or has failed, its own reply is returned with
                // tests_run false and no test process is started.
                if (!((bool?)built["finished"] ?? false)) { built["tests_run"] = false; built["hint"] = "Still building; when build_status says done, call run_tests again with build=false."; return built; }
                if (!((bool?)built["succeeded"] ?? false)) { built["tests_run"] = false; built["hint"] = "The build failed, so no tests ran."; return built; }
                // OutputAssembly needs the main thread, and the await on BuildAsync need not have
                // resumed there.
                await _jtf.SwitchToMainThreadAsync();
            }

            List<string> targets = new List<string>();
            JArray missing = new JArray();
            // A project whose output path can't be resolved or doesn't exist is listed as missing,
            // and the run still goes ahead while at least one assembly exists.
            foreach (Project f in tprojs)
            {
                string target = OutputAssembly(f);
                if (target != null && File.Exists(target))
                    targets.Add(target);
                else
                    missing.Add(new JObject { ["project"] = f.Name, ["expected"] = target });
            }
            if (targets.Count == 0)
                return new JObject { ["tests_run"] = false, ["error"] = "No built test assemblies found; build the test projects (or pass build=true).", ["missing"] = missing };

            string label = tprojs.Count == 1 ? tprojs[0].Name : string.Format("{0} test projects", tprojs.Count);
            await TaskScheduler.Default;
            TestRun run = StartVsTest(vstest, targets, filter, label);
            // After a long build this can be zero or negative; the state is then returned without
            // waiting, while the process keeps running for test_status.
            int remaining = (int)(deadline - DateTime.Now).TotalSeconds;
            if (remaining > 0)
                await Task.WhenAny(run.Done.Task, Task.Delay(TimeSpan.FromSeconds(remaining)));
            JObject state = TestRunState(run, maxFails);
            state["assemblies"] = new JArray(targets);
            if (missing.Count > 0)
                state["not_built"] = missing;
            return state;
        }

        private async Task<JToken> TestStatusAsync(JObject a)
        {
            // wait_seconds is clamped to 0..280, and 0 means report at once.
            int wait = Math.Max(0, Math.Min((int?)a["wait_seconds"] ?? 0, 280));
            bool cancel = (bool?)a["cancel"] ?? false;
            int maxFails = Math.Max(0, (int?)a["max_failures"] ?? 20);
            TestRun run;
            // _testRun is read under the same lock StartVsTest writes it with.
            lock (_lock) { run = _testRun; }
            if (run == null)
                return new JObject { ["state"] = "none", ["hint"] = "No tests have been run yet; use run_tests." };
            await TaskScheduler.Default;
            if (cancel && run.Ended == null)
            {
                // Canceled is set before the kill so that, once Exited records the end time,
                // TestRunState reports canceled rather than finished; the wait then gives Exited
                // up to 5 seconds.
                run.Canceled = true;
                KillTree(run.Process);
                await Task.WhenAny(run.Done.Task, Task.Delay(5000));
            }
            else if (wait > 0 && run.Ended == null)
            {
                // Returns when the run ends or the wait elapses, whichever is first; a run still
                // going is reported as running.
                await Task.WhenAny(run.Done.Task, Task.Delay(TimeSpan.FromSeconds(wait)));
            }
            return TestRunState(run, maxFails);
        }

        /// <summary>
        /// The defaults advertised here (build true, 50 seconds, 20 failures) match the fallbacks
        /// applied in RunTestsAsync.
        /// </summary>
        static JObject TestTool() => Tool("run_tests",
            "Build and run the solution's unit tests (vstest) and return the counts and the failed tests. A run that outlasts timeout_seconds keeps going: follow it with test_status.",
            new JObject
            {
                ["project"]         = Prop("string", "Test project name or unique name. Omit for every test project of the solution."),
                ["filter"]          = Prop("string", "vstest /TestCaseFilter expression, e.g. 'FullyQualifiedName~Parser'"),
                ["build"]           = Prop("boolean", "Build first", true),
                ["timeout_seconds"] = Prop("integer", "How long to wait for build and tests together (max 280)", 50),
                ["max_failures"]    = Prop("integer", "Maximum failed tests to list", 20),
            });

        /// <summary>
        /// The defaults 0 and 20 match the fallbacks in TestStatusAsync.
        /// </summary>
        static JObject TestStatusTool() => Tool("test_status",
            "State of the last run_tests run: running or finished, counts, failed tests and the end of its output. Can wait for it or cancel it.",
            new JObject
            {
                ["wait_seconds"] = Prop("integer", "Wait up to this long for the run to finish (max 280)", 0),
                ["cancel"]       = Prop("boolean", "Stop the running test run", false),
                ["max_failures"] = Prop("integer", "Maximum failed tests to list", 20),
            });

        /// The solution's test projects (through solution folders): those whose project file
        /// matches TestProjectMarker; with project, that one only.
        List<Project> FindTestProjects(string project)
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(FindTestProjects));
            var found = new List<Project>();
            // Solution folders have no project file; their children are reached through each
            // item's SubProject, and a null SubProject is skipped by the first check.
            void Walk(Project p)
            {
                if (p == null) return;
                if (p.Kind == ProjectKinds.vsProjectKindSolutionFolder)
                {
                    foreach (ProjectItem pi in p.ProjectItems) Walk(pi.SubProject);
                    return;
                }
                string file = null, unique = null;
                // Either property read may throw. If FullName fails, file stays null and the
                // project is skipped; if only UniqueName fails, a name match still works.
                try { file = p.FullName; unique = p.UniqueName; } catch { }
                // The whole project file is read and tested against TestProjectMarker.
                if (string.IsNullOrEmpty(file) || !File.Exists(file) || !TestProjectMarker.IsMatch(File.ReadAllText(file))) return;
                // Matches either the display name or the unique name, case-insensitively.
                if (string.IsNullOrEmpty(project) || string.Equals(p.Name, project, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(unique, project, StringComparison.OrdinalIgnoreCase))
                    found.Add(p);
            }
            foreach (Project p in _dte.Solution.Projects) Walk(p);
            if (found.Count == 0)
                throw new ArgumentException(string.IsNullOrEmpty(project)
                    ? "No test projects in this solution."
                    : "No test project named '" + project + "' (see solution_info).");
            return found;
        }

        /// Full path of the project's built assembly for the active configuration.
        static string OutputAssembly(Project p)
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(OutputAssembly));
            try
            {
                // Example: FullPath C:\src\Tests\ with OutputPath bin\Debug\ and OutputFileName
                // Tests.dll gives C:\src\Tests\bin\Debug\Tests.dll. GetFullPath also collapses a
                // relative OutputPath such as ..\out. Any failed property read yields null, which
                // the caller reports as missing.
                string dir = (string)p.Properties.Item("FullPath").Value;
                string outputPath = (string)p.ConfigurationManager.ActiveConfiguration.Properties.Item("OutputPath").Value;
                string file = (string)p.Properties.Item("OutputFileName").Value;
                return Path.GetFullPath(Path.Combine(dir, outputPath, file));
            }
            catch (Exception) { return null; }
        }

        /// Starts vstest.console on the assemblies with a TRX logger and makes it the current run.
        TestRun StartVsTest(string vstest, List<string> assemblies, string filter, string label)
        {
            // Each run gets its own millisecond-stamped folder, so the fixed name results.trx
            // never collides with an earlier run's file.
            string results = Path.Combine(Path.GetTempPath(), "VsMcp", "TestResults", DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            Directory.CreateDirectory(results);
            var run = new TestRun { What = label, Started = DateTime.Now, Trx = Path.Combine(results, "results.trx") };
            var psi = new ProcessStartInfo(vstest)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
            };
            // ArgumentList passes each item as one argument, so assembly paths containing spaces
            // need no manual quoting.
            foreach (string assembly in assemblies) psi.ArgumentList.Add(assembly);
            if (!string.IsNullOrEmpty(filter)) psi.ArgumentList.Add("/TestCaseFilter:" + filter);
            psi.ArgumentList.Add("/logger:trx;LogFileName=results.trx");
            psi.ArgumentList.Add("/ResultsDirectory:" + results);

            var process = new System.Diagnostics.Process { StartInfo = psi, EnableRaisingEvents = true };
            // Standard output and standard error share one buffer capped at MaxTestOutputLines,
            // dropping the oldest line. The lock is needed because the two handlers can run on
            // different threads, and TestRunState copies the buffer under the same lock.
            DataReceivedEventHandler onLine = (s, e) =>
            {
                if (e.Data == null) return;
                lock (run.Output)
                {
                    run.Output.Add(e.Data);
                    if (run.Output.Count > MaxTestOutputLines) run.Output.RemoveAt(0);
                }
            };
            process.OutputDataReceived += onLine;
            process.ErrorDataReceived += onLine;
            process.Exited += (s, e) =>
            {
                process.WaitForExit(); // drains the redirected output
                // ExitCode and Ended are set before Done completes, so anything awaiting Done sees
                // them filled.
                run.ExitCode = process.ExitCode;
                run.Ended = DateTime.Now;
                run.Done.TrySetResult(true);
            };
            run.Process = process;
            // The run is stored before Start, so test_status can find it as soon as the process
            // may be running.
            lock (_lock) _testRun = run;
            process.Start();
            // Asynchronous reading can only begin after Start; from then on every line reaches
            // onLine.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return run;
        }

        /// The run's state: counts from the TRX (else from the console summary), failed tests, output tail.
        JObject TestRunState(TestRun run, int maxFails)
        {
            List<string> output;
            // The buffer is copied under its lock so the handlers can keep appending while the
            // copy is parsed.
            lock (run.Output) output = run.Output.ToList();
            // Precedence: no end time means running even when cancel was requested, then canceled,
            // else finished. While running, elapsed counts up to now.
            var o = new JObject
            {
                ["state"] = run.Ended == null ? "running" : run.Canceled ? "canceled" : "finished",
                ["what"] = run.What,
                ["elapsed_seconds"] = (int)((run.Ended ?? DateTime.Now) - run.Started).TotalSeconds,
                ["exit_code"] = run.ExitCode,
            };
            // TRX counts are used only after the process has ended and the file exists; otherwise
            // counts come from matching console lines.
            if (run.Ended != null && File.Exists(run.Trx))
            {
                XElement root = XDocument.Load(run.Trx).Root;
                // Elements are matched by local name, so the TRX namespace doesn't matter; a
                // missing counter attribute counts as 0.
                XElement counters = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "Counters");
                o["total"] = int.Parse(AttrValue(counters, "total") ?? "0");
                o["passed"] = int.Parse(AttrValue(counters, "passed") ?? "0");
                o["failed"] = int.Parse(AttrValue(counters, "failed") ?? "0");
                // The TRX notExecuted counter is reported as skipped.
                o["skipped"] = int.Parse(AttrValue(counters, "notExecuted") ?? "0");
                var failures = new JArray();
                // Take limits only the listed failures; the failed count above stays complete.
                foreach (XElement r in root.Descendants().Where(e => e.Name.LocalName == "UnitTestResult" && AttrValue(e, "outcome") == "Failed").Take(maxFails))
                    failures.Add(new JObject { ["test"] = AttrValue(r, "testName"), ["message"] = ElementValue(r, "Output", "ErrorInfo", "Message") });
                o["failures"] = failures;
                o["trx"] = run.Trx;
            }
            else
            {
                foreach (string line in output)
                {
                    Match m = ConsoleCount.Match(line);
                    // A label starting with Total maps to the key total, and any other captured
                    // label is lowercased as the key, so a captured Passed with 12 sets passed to
                    // 12. A later match of the same label overwrites an earlier one.
                    if (m.Success) o[m.Groups[1].Value.StartsWith("Total", StringComparison.OrdinalIgnoreCase) ? "total" : m.Groups[1].Value.ToLowerInvariant()] = int.Parse(m.Groups[2].Value);
                }
            }
            // The last 20 lines: with 35 buffered lines, the first 15 are skipped, and with fewer
            // than 20 all are kept.
            o["output_tail"] = new JArray(output.Skip(Math.Max(0, output.Count - 20)));
            return o;
        }

        /// Ends the process and its children.
        static void KillTree(System.Diagnostics.Process process)
        {
            // A null process or any exception from Kill is ignored.
            try { process?.Kill(entireProcessTree: true); } catch (Exception) { }
        }
    }
}
