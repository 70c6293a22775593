/*
 * Drives the Visual Studio debugger one step at a time, waits for debugger mode changes or
 * matching log lines, finds other server instances on nearby local ports, and reads build logs.
 * DTE calls run on the main thread through _jtf. Delays, file reads and HTTP probes run on the
 * thread pool, so the poll loops switch between the two on every pass. Waits compare the break,
 * run and design counters, read under _lock, with a snapshot taken at the start. Instances are
 * found by POSTing a JSON-RPC tools/call for solution_info to each port and keeping only the
 * replies that report mcp_port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VsMcp
{
    // ---- Debugger ----
    internal sealed partial class VsTools
    {
        /// <summary>
        /// Issues one step, then polls the mode every 100 ms until the debugger leaves run mode or
        /// the deadline passes. It returns either the debug state with up to 5 frames or a "run"
        /// note.
        /// </summary>
        public async Task<JToken> DebugStepAsync(JObject args)
        {
            string kind = ((string)args["kind"] ?? "over").ToLowerInvariant();
            // Clamped to 1..50 seconds with a default of 10. For example, 0 becomes 1 and 120
            // becomes 50.
            int timeout = Math.Max(1, Math.Min(((int?)args["timeout_seconds"]).GetValueOrDefault(10), 50));

            await _jtf.SwitchToMainThreadAsync();
            // Every step kind needs break mode, so the mode is checked before the switch.
            if (_dte.Debugger.CurrentMode != dbgDebugMode.dbgBreakMode)
                throw new InvalidOperationException("The debugger isn't stopped.");

            switch (kind)
            {
                case "into":
                    // Passing false makes the DTE call return without waiting for the step to
                    // finish, which is why the loop below polls for the result.
                    _dte.Debugger.StepInto(false);
                    break;
                case "out":
                    _dte.Debugger.StepOut(false);
                    break;
                // Any kind other than "into" or "out", including misspellings, steps over.
                default:
                    _dte.Debugger.StepOver(false);
                    break;
            }

            DateTime deadline = DateTime.Now.AddSeconds(timeout);
            dbgDebugMode mode;
            // As a do-while, the loop always sleeps at least once before reading the mode, which
            // gives the step time to leave break mode.
            do
            {
                // Leaves the main thread for the delay so the IDE is not blocked. It returns to
                // the main thread before reading CurrentMode.
                await TaskScheduler.Default;
                await Task.Delay(100);
                await _jtf.SwitchToMainThreadAsync();
                mode = _dte.Debugger.CurrentMode;
            }
            while (mode == dbgDebugMode.dbgRunMode && DateTime.Now < deadline);

            // At the deadline the step is not cancelled. The caller only gets a note that it is
            // still running.
            if (mode == dbgDebugMode.dbgRunMode)
            {
                return new JObject
                {
                    ["mode"] = "run",
                    ["stepped"] = kind,
                    ["note"] = string.Format("The step hasn't finished after {0}s (still running the stepped-over code). ", timeout)
                               + "Check later with debug_state, or debug_break to stop it."
                };
            }

            // In break or design mode the result comes from DebugStateAsync, limited to 5 frames.
            return await DebugStateAsync(new JObject { ["max_frames"] = 5 });
        }

        public async Task<JToken> DebugWaitAsync(JObject args)
        {
            string until = ((string)args["until"] ?? "").ToLowerInvariant();
            string pattern = (string)args["pattern"];
            string source = (string)args["source"] ?? "Debug";
            // Clamped to 1..280 seconds with a default of 50.
            int timeout = Math.Max(1, Math.Min(((int?)args["timeout_seconds"]).GetValueOrDefault(50), 280));

            if (until.Length == 0)
                until = string.IsNullOrEmpty(pattern) ? "change" : "log";
            if (until != "break" && until != "run" && until != "design" && until != "change" && until != "log")
                throw new ArgumentException("until must be break, run, design, change or log.");
            if (until == "log" && string.IsNullOrEmpty(pattern))
                throw new ArgumentException("until='log' needs a pattern.");

            Regex rx = null;
            if (!string.IsNullOrEmpty(pattern))
            {
                try
                {
                    // The pattern is case-insensitive and bounded by RegexTimeout. A bad pattern
                    // is rethrown with only the parser's message.
                    rx = new Regex(pattern, RegexOptions.IgnoreCase, RegexTimeout);
                }
                catch (ArgumentException ex)
                {
                    throw new ArgumentException("Bad pattern regex: " + ex.Message);
                }
            }

            await _jtf.SwitchToMainThreadAsync();
            // The start mode and the three counters are read together on the main thread, and each
            // later poll compares against them.
            dbgDebugMode startMode = _dte.Debugger.CurrentMode;
            int startBreaks, startRuns, startDesigns;
            lock (_lock)
            {
                startBreaks = _breakCount;
                startRuns = _runCount;
                startDesigns = _designCount;
            }

            string logFile = null;
            bool watchPane = false;
            long logPos = 0L;
            int paneLines = 0;
            if (rx != null)
            {
                // "unreal" resolves the project log, an absolute path is read as a file, and
                // anything else is treated as an Output window pane name.
                if (source.Equals("unreal", StringComparison.OrdinalIgnoreCase))
                {
                    string path = UnrealLogPath();
                    if (path == null)
                        throw new ArgumentException("No Unreal project log found next to the open solution (<project>\\Saved\\Logs\\<project>.log).");
                    logFile = path;
                }
                else if (Path.IsPathRooted(source))
                {
                    logFile = source;
                }
                else
                {
                    watchPane = true;
                    // Records the pane's current line count so that only lines written after the
                    // call are tested.
                    paneLines = PaneLineCountOf(source);
                }
                if (logFile != null && File.Exists(logFile))
                    logPos = new FileInfo(logFile).Length;
            }

            // Only break, run and design can return immediately with "already". A pattern given
            // alongside them is then ignored, and change and log always poll.
            if ((until == "break" && startMode == dbgDebugMode.dbgBreakMode)
                || (until == "run" && startMode == dbgDebugMode.dbgRunMode)
                || (until == "design" && startMode == dbgDebugMode.dbgDesignMode))
            {
                return await WaitResultAsync(until, "already", DateTime.Now, null);
            }

            DateTime started = DateTime.Now;
            DateTime deadline = started.AddSeconds(timeout);
            string reason = "timeout";
            string matched = null;
            // Each pass sleeps 250 ms off the main thread, then checks the file, then the pane,
            // then the debugger. A log match wins over a mode change seen in the same pass.
            while (DateTime.Now < deadline)
            {
                await TaskScheduler.Default;
                await Task.Delay(250);

                if (logFile != null)
                {
                    // MatchNewFileLines advances logPos by ref, so each pass reads only the text
                    // added since the previous one.
                    matched = MatchNewFileLines(logFile, ref logPos, rx);
                    if (matched != null)
                    {
                        reason = "log";
                        break;
                    }
                }

                await _jtf.SwitchToMainThreadAsync();
                if (watchPane)
                {
                    // Only lines past paneLines are returned. The baseline moves to the new total
                    // only when the pane exists, so a pane created later is read from its first
                    // line.
                    List<string> lines = ReadPaneLines(source, out bool found, out int total, paneLines);
                    if (found)
                    {
                        matched = lines.FirstOrDefault(l => rx.IsMatch(l));
                        paneLines = total;
                        if (matched != null)
                        {
                            reason = "log";
                            break;
                        }
                    }
                }

                // Mode and counters are read after the log checks and on the main thread.
                dbgDebugMode mode = _dte.Debugger.CurrentMode;
                int breaks, runs, designs;
                lock (_lock)
                {
                    breaks = _breakCount;
                    runs = _runCount;
                    designs = _designCount;
                }

                // break, run and design count either a new event or the current mode, so a run
                // that has already ended by the next poll is not missed.
                if (until == "break" && (breaks > startBreaks || mode == dbgDebugMode.dbgBreakMode))
                    reason = "break";
                else if (until == "run" && (runs > startRuns || mode == dbgDebugMode.dbgRunMode))
                    reason = "run";
                else if (until == "design" && (designs > startDesigns || mode == dbgDebugMode.dbgDesignMode))
                    reason = "design";
                else if (until == "change" && (mode != startMode || breaks > startBreaks || runs > startRuns || designs > startDesigns))
                    reason = mode == dbgDebugMode.dbgRunMode ? "run" : mode == dbgDebugMode.dbgBreakMode ? "break" : "design";

                if (reason != "timeout")
                    break;
            }

            // The elapsed time is measured from started, and matched is null unless a log line
            // hit.
            return await WaitResultAsync(until, reason, started, matched);
        }

        /// <summary>
        /// Reads this instance's info on the main thread, then probes every other port in the range
        /// at the same time from the thread pool.
        /// </summary>
        public async Task<List<JObject>> FindInstancesAsync()
        {
            JObject self = (JObject)await SolutionInfoAsync();
            await TaskScheduler.Default;

            var probes = new List<Task<JObject>>();
            // The upper bound stops at 65535 even if BasePort plus InstancePorts goes past it. The
            // own Port is skipped and added from local info instead.
            for (int port = BasePort; port < BasePort + InstancePorts && port <= 65535; port++)
            {
                if (port != Port)
                    probes.Add(ProbeAsync(port));
            }
            // ProbeAsync turns every failure into null, so one dead or slow port never fails the
            // whole list.
            JObject[] found = await Task.WhenAll(probes);

            var all = new List<JObject> { Summary(self, Port, true) };
            all.AddRange(found.Where(o => o != null));
            // This instance is always in the list with this_instance set to true, and the list is
            // sorted by port number.
            return all.OrderBy(i => (int)i["port"]).ToList();
        }

        public async Task<JToken> BuildLogAsync(JObject args)
        {
            string source = (string)args["source"] ?? "build";
            int first = 0;
            bool truncated = false;

            await _jtf.SwitchToMainThreadAsync();
            // The build state is read on the main thread before any log is read.
            bool building = _dte.Solution.SolutionBuild.BuildState == vsBuildState.vsBuildStateInProgress;

            List<string> lines;
            int total;
            string label;
            if (source.Equals("build", StringComparison.OrdinalIgnoreCase))
            {
                // The pane path computes the first line of the window itself. File sources leave
                // first at 0.
                lines = ReadPaneWindow("build", args, out bool paneFound, out total, out first);
                label = paneFound ? "Output window: Build" : "Output window: Build (pane not created yet - no build this session)";
                await TaskScheduler.Default;
            }
            else
            {
                // "ubt" maps to UnrealBuildTool\Log.txt under the local application data folder.
                // Any other value is used as a path.
                string path = source.Equals("ubt", StringComparison.OrdinalIgnoreCase)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UnrealBuildTool", "Log.txt")
                    : source;
                await TaskScheduler.Default;
                // Relative paths are rejected, so only "build", "ubt" or an absolute path pass.
                if (!Path.IsPathRooted(path))
                    throw new ArgumentException("source must be 'build', 'ubt' or an absolute file path.");
                if (!File.Exists(path))
                    throw new FileNotFoundException("Log file not found: " + path);
                // The file is read off the main thread. When it is too large, only its tail is
                // read and truncated is set.
                lines = ReadFileLines(path, out truncated);
                total = lines.Count;
                label = path;
            }

            JObject result = LineWindow(lines, first, total, args, label);
            result["build_in_progress"] = building;
            if (truncated)
                result["note"] = "File is over 64 MB: only its last 64 MB were read (line numbers count from there).";
            return result;
        }

        /// The VsMcp instance on another port, as instances lists it; null when nothing answers there.
        async Task<JObject> ProbeAsync(int port)
        {
            try
            {
                // Each probe gets 3 seconds, so discovery takes about that long when a port hangs.
                JObject resp = await PostToolCallAsync(port, "solution_info", new JObject(), TimeSpan.FromSeconds(3));
                var result = resp["result"] as JObject;
                string text = (string)result?["content"]?[0]?["text"];
                // A missing text block or an error result means the port is not treated as an
                // instance.
                if (text == null || (bool?)result["isError"] == true) return null;
                JObject info = JObject.Parse(text);
                // Only a VsMcp server reports its own port in solution_info.
                return info["mcp_port"] == null ? null : Summary(info, port, false);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Keeps only the fields the instance list shows, plus the port it was reached on.
        /// </summary>
        static JObject Summary(JObject info, int port, bool self) => new JObject
        {
            ["port"] = port,
            ["process_id"] = info["process_id"],
            ["solution"] = info["solution"],
            ["visual_studio"] = info["visual_studio"],
            ["this_instance"] = self,
        };

        /// The JSON-RPC response of one tools/call POSTed to the instance on port.
        async Task<JObject> PostToolCallAsync(int port, string tool, JObject args, TimeSpan timeout)
        {
            // Builds a single JSON-RPC request with the fixed id 1.
            var body = new JObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = 1,
                ["method"] = "tools/call",
                ["params"] = new JObject { ["name"] = tool, ["arguments"] = args },
            };
            // Only the loopback address is contacted, at the /mcp path on the given port.
            using (var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + port + "/mcp"))
            using (var cts = new CancellationTokenSource(timeout))
            {
                request.Content = new StringContent(body.ToString(Formatting.None), System.Text.Encoding.UTF8, "application/json");
                // The bearer header is added only when Token is set.
                if (Token != null) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
                HttpResponseMessage response;
                // Cancellation by the timeout source is turned into a TimeoutException that names
                // the port.
                try { response = await Http.SendAsync(request, cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw new TimeoutException($"port {port}: no answer within {(int)timeout.TotalSeconds} s."); }
                using (response)
                {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // A non-success status throws with the code and the response body in the
                    // message.
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException($"port {port}: HTTP {(int)response.StatusCode} {text}");
                    return JObject.Parse(text);
                }
            }
        }
    }
}
