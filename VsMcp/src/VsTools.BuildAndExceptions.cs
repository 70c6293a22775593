/*
 * Starts, waits on and summarizes Visual Studio builds through the DTE automation model, and lists
 * or changes which exceptions the debugger breaks on when thrown. Every DTE access first switches
 * to the main thread, and the waiting itself runs on the thread pool so Visual Studio stays
 * responsive. BuildAsync puts a fresh completion source in _buildDone under _lock before it starts
 * the build, then awaits that source against a timeout. BuildWaitAsync instead polls the
 * solution's BuildState and reports using the _buildBegan, _buildEnded and _buildWhat fields, read
 * under the same lock. The static regexes, the XML helpers and the Lease and TestRun holders are
 * shared with the rest of the class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using EnvDTE;
using EnvDTE80;
using EnvDTE90;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stream = System.IO.Stream;
using Task = System.Threading.Tasks.Task;
using Thread = System.Threading.Thread;

namespace VsMcp
{
    internal sealed partial class VsTools
    {
        /// Resolves a user-supplied exception group name, tolerating the display
        /// names Visual Studio shows in its Exceptions window, which don't always
        /// match the COM group names one-to-one. An exact (case-insensitive) match
        /// wins; otherwise the first group whose name contains the given text is
        /// used, and "clr" is an alias for the CLR exceptions group.
        private static ExceptionSettings FindExceptionGroup(ExceptionGroups groups, string name)
        {
            // Enumerating the COM ExceptionGroups collection needs the UI thread, so callers such
            // as ExceptionSettingsAsync switch to it first.
            ThreadHelper.ThrowIfNotOnUIThread();
            
            // The names gathered here are used only in the error message, which lists the groups
            // the caller could have meant.
            var names = new List<string>();
            ExceptionSettings partial = null;
            foreach (ExceptionSettings g in groups)
            {
                if (string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase))
                    return g; // exact match wins outright
                names.Add(g.Name);
                // Only the first partial match is kept, but the loop goes on so that an exact
                // match later in the collection still wins; for example, "C++" resolves to "C++
                // Exceptions" unless a group is named exactly "C++".
                if (partial == null && g.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                    partial = g;
            }
            if (partial != null)
                return partial;
            // The alias applies only after no group name contains the text "clr".
            if (string.Equals(name, "clr", StringComparison.OrdinalIgnoreCase))
                return FindExceptionGroup(groups, ClrExceptions); // alias
            // The message names every group so the caller can retry with one of them.
            throw new ArgumentException("No exception group '" + name + "'. Groups: " + string.Join(", ", names));
        }

        /// Finds an exception within a group by its name (case-insensitive);
        /// returns null when the group has no such entry. Must run on the UI thread.
        private static ExceptionSetting FindException(ExceptionSettings group, string name)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // This is a linear scan, and the first setting whose name matches case-insensitively
            // is returned.
            foreach (ExceptionSetting s in group)
                if (string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                    return s;
            // Returning null lets ExceptionSettingsAsync add the missing exception to the group
            // with NewException.
            return null;
        }

        /// Best-effort "is this output line an error?" heuristic for build
        /// output. Each alternative targets a specific compiler/MSBuild error
        /// shape.
        private static readonly Regex ErrorLine = new Regex(
            @"(\berror\s+[A-Z]*\d+\s*:|:\s*(fatal\s+)?error\b|\bError:\s|\bLNK\d+\b|\bMSB\d+\b.*error|Build FAILED|failed with exit code)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// Detects runtime/process diagnostics in Output — independent of <see cref="ErrorLine"/>, which is
        /// about *build* output only and doesn't fire for, say, "Ensure condition failed. 1 == 0" printed by an
        /// already-running exe at runtime.
        private static readonly Regex DiagnosticLine = new Regex(
            @"Ensure condition failed|Assertion failed|Fatal error|Unhandled exception|Exception thrown|breakpoint instruction",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(2);

        private static readonly TimeSpan LeaseIdleLimit = TimeSpan.FromMinutes(30);

        /// Tools that inspect/switch a VS instance but never drive it, so they
        /// neither need nor disturb a claim — an agent can always check which
        /// instances are free (or claim a new one), claimed or not.
        private static readonly HashSet<string> LeaseFreeTools = new HashSet<string>(StringComparer.Ordinal)
        {
            "solution_info", "instances", "claim_solution", "release_solution"
        };

        /// Process-wide HTTP client without a request timeout.
        private static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// Project-file markers that identify a unit-test project.
        private static readonly Regex TestProjectMarker = new Regex(
            @"Microsoft\.NET\.Test\.Sdk|<IsTestProject>\s*true|3AC096D0-A1C2-E12C-1390-A8335801FDAB|CppUnitTest|MSTest|xunit|NUnit",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// dotnet test console summary lines.
        private static readonly Regex ConsoleCount = new Regex(
            @"^\s*(Total tests|Passed|Failed|Skipped)\s*:\s*(\d+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// Namespace-agnostic XML readers: an attribute by local name, and the
        /// value of a nested element path.
        internal static string AttrValue(XElement e, string name)
        {
            // Comparing LocalName ignores any XML namespace on the attribute; the first matching
            // attribute wins, and a null element or a missing attribute gives null.
            return e == null ? null : e.Attributes().FirstOrDefault(x => x.Name.LocalName == name)?.Value;
        }
        internal static string ElementValue(XElement e, params string[] path)
        {
            // Each step descends into the first child with that local name only; for example, with
            // the path ("PropertyGroup", "IsTestProject") only the first PropertyGroup is
            // searched. A missing step makes e null, and the ?. operator carries that null through
            // the remaining steps.
            foreach (string name in path)
                e = e?.Elements().FirstOrDefault(x => x.Name.LocalName == name);
            // XElement.Value joins the text of all descendant nodes, not only the element's direct
            // text.
            return e?.Value;
        }

        private sealed class Lease
        {
            public string Token, Owner;
            /// <summary>
            /// Solution is null when no solution is claimed or none is loaded.
            /// </summary>
            public string Solution;   // full name of the claimed .sln (null = none / not loaded)
            public DateTime Claimed;  // when the claim was made
            public DateTime LastUsed; // last tool call of any kind
        }

        private sealed class TestRun
        {
            public System.Diagnostics.Process Process;
            public DateTime Started;
            /// <summary>
            /// Ended and ExitCode stay null while the test process is still running.
            /// </summary>
            public DateTime? Ended;
            public string What, Trx;
            public int? ExitCode;
            public bool Canceled;
            public readonly List<string> Output = new List<string>();
            /// <summary>
            /// RunContinuationsAsynchronously keeps awaiting code from running inline on the thread
            /// that completes Done.
            /// </summary>
            public readonly TaskCompletionSource<bool> Done =
                new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        // --- build -----------------------------------------------------------

        internal async Task<JToken> BuildAsync(JObject args)
        {
            // The action is lowercased, and any value other than "rebuild" or "clean" falls
            // through to a plain build.
            string action = ((string)args["action"] ?? "build").ToLowerInvariant();
            string project = (string)args["project"];
            bool wait = ((bool?)args["wait"]).GetValueOrDefault(true);
            // The timeout defaults to 50 seconds and is capped at 280; the lower bound of 1 second
            // is applied later at Task.Delay, so 0 waits 1 second and 500 waits 280.
            int timeout = Math.Min(((int?)args["timeout_seconds"]).GetValueOrDefault(50), 280);
            bool stopDebugging = ((bool?)args["stop_debugging"]).GetValueOrDefault();
            bool saveAll = ((bool?)args["save_all"]).GetValueOrDefault(true);

            // Every DTE call below needs the main thread.
            await _jtf.SwitchToMainThreadAsync();
            if (!_dte.Solution.IsOpen)
                throw new InvalidOperationException("No solution is open in this Visual Studio instance.");
            // Visual Studio won't build while it is in break or run mode, so the caller must
            // either opt into Stop(true), which waits for the debugger to stop, or get an error.
            if (_dte.Debugger.CurrentMode != dbgDebugMode.dbgDesignMode)
            {
                if (!stopDebugging)
                    throw new InvalidOperationException("The debugger is in " + DebugMode() + " mode, so VS won't build. Pass stop_debugging=true or call debug_stop first.");
                _dte.Debugger.Stop(true);
            }
            SolutionBuild sb = _dte.Solution.SolutionBuild;
            // Starting a second build while one is in progress would clash with it, so the request
            // is refused and the caller is pointed to the status tools.
            if (sb.BuildState == vsBuildState.vsBuildStateInProgress)
                throw new InvalidOperationException("A build is already running. Use build_status / get_build_log to follow it, or build_cancel.");
            if (saveAll)
            {
                // A failed save is ignored so that the build still starts.
                try { _dte.ExecuteCommand("File.SaveAll", ""); } catch { }
            }

            // A new completion source is created for each build and stored under _lock before the
            // build is started; the wait below awaits only this build's source.
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_lock)
                _buildDone = done;
            DateTime started = DateTime.Now;
            string what;
            if (!string.IsNullOrEmpty(project))
            {
                if (action != "build")
                    throw new ArgumentException("'project' works with action 'build' only; rebuild/clean act on the whole solution.");
                Project p = FindProject(project) ?? throw new ArgumentException("No project named '" + project + "' (see solution_info).");
                var config = (SolutionConfiguration2)sb.ActiveConfiguration;
                // The configuration string has the form "Debug|x64"; the false argument keeps
                // BuildProject from blocking until the build finishes.
                sb.BuildProject(config.Name + "|" + config.PlatformName, p.UniqueName, false);
                what = "build " + p.Name;
            }
            else
            {
                switch (action)
                {
                    case "rebuild":
                        // Rebuild goes through the IDE command, while clean and build call
                        // SolutionBuild directly with false, so none of them block here.
                        _dte.ExecuteCommand("Build.RebuildSolution", "");
                        break;
                    case "clean":
                        sb.Clean(false);
                        break;
                    default:
                        sb.Build(false);
                        break;
                }
                // The label reads, for example, "rebuild solution" or "clean solution".
                what = action + " solution";
            }
            _log.Write("started: " + what);
            // With wait=false the call returns as soon as the build is started, and the caller
            // follows it with build_wait or get_build_log.
            if (!wait)
                return new JObject
                {
                    ["started"] = what,
                    ["hint"] = "Wait for the result with build_wait; follow progress with get_build_log (pass next_line back as from_line)."
                };

            // Waiting happens off the UI thread so that Visual Studio isn't blocked while the
            // build runs.
            await TaskScheduler.Default;
            // Whichever task completes first decides the outcome, and the timeout is at least 1
            // second.
            Task first = await Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(Math.Max(1, timeout))));
            // A timeout only ends this call; the build itself keeps running.
            if (first != done.Task)
                return new JObject
                {
                    ["finished"] = false,
                    ["what"] = what,
                    ["elapsed_seconds"] = (int)(DateTime.Now - started).TotalSeconds,
                    ["hint"] = "Still building; call build_wait to wait for the result (get_build_log shows progress)."
                };
            // The short pause before summarizing gives late build output time to reach the pane.
            await Task.Delay(750);
            return await BuildSummaryAsync(what, started);
        }

        internal async Task<JToken> BuildWaitAsync(JObject args)
        {
            // Unlike BuildAsync, the range is clamped up front to 1–280 seconds.
            int timeout = Math.Max(1, Math.Min(((int?)args["timeout_seconds"]).GetValueOrDefault(50), 280));
            // The deadline is fixed once, so time spent in the polling loop counts against it.
            DateTime deadline = DateTime.Now.AddSeconds(timeout);

            await _jtf.SwitchToMainThreadAsync();
            // When no build is running, the previous result comes back at once, with waited=false.
            if (_dte.Solution.SolutionBuild.BuildState != vsBuildState.vsBuildStateInProgress)
                return await LastBuildResultAsync(false);

            while (true)
            {
                // The loop polls every 500 ms on the thread pool and returns to the main thread
                // only to read BuildState.
                await TaskScheduler.Default;
                await Task.Delay(500);
                await _jtf.SwitchToMainThreadAsync();
                if (_dte.Solution.SolutionBuild.BuildState != vsBuildState.vsBuildStateInProgress)
                    break;
                // The deadline is checked only after a poll, so the call can return up to about
                // 500 ms after it.
                if (DateTime.Now >= deadline)
                {
                    var status = (JObject)await BuildStatusAsync();
                    // BuildStatusAsync may resume on another thread, so reading the pane needs the
                    // main thread again.
                    await _jtf.SwitchToMainThreadAsync();
                    List<string> lines = ReadPaneLines("build", out bool _);
                    status["finished"] = false;
                    // Only the last 10 log lines are kept; for example, 25 lines skip 15, and
                    // fewer than 10 lines are all kept because of Math.Max(0, …).
                    status["log_tail"] = new JArray(lines.Skip(Math.Max(0, lines.Count - 10)));
                    status["hint"] = "Still building; call build_wait again.";
                    return status;
                }
            }

            await TaskScheduler.Default;
            // The same 750 ms settle delay as in BuildAsync is used before summarizing.
            await Task.Delay(750);
            return await LastBuildResultAsync(true);
        }

        static JObject BuildWaitTool() => Tool("build_wait",
            "Wait for the running build to finish and return its result (errors and the end of the build log). Returns at once with the last build's result when no build runs.",
            new JObject { ["timeout_seconds"] = Prop("integer", "How long to wait (max 280); the build keeps running after a timeout", 50) });

        static JObject ExceptionSettingsTool() => Tool("exception_settings",
            "Which exceptions the debugger breaks on when thrown. Without 'exception' lists the exception groups, or with 'group' the group's exceptions that break when thrown; with group, exception and break_when_thrown sets one (adding it to the group when missing).",
            new JObject
            {
                ["group"]             = Prop("string", "Exception group, e.g. 'Common Language Runtime Exceptions' (alias 'clr'), 'C++ Exceptions', 'Win32 Exceptions'"),
                ["exception"]         = Prop("string", "Exception name, e.g. 'System.NullReferenceException'"),
                ["break_when_thrown"] = Prop("boolean", "Break when the exception is thrown"),
            });

        /// build_wait's answer from the build-event fields: the last build's summary, or a note when
        /// no build ran in this Visual Studio session. waited says whether a running build was waited for.
        async Task<JToken> LastBuildResultAsync(bool waited)
        {
            DateTime? began, ended;
            string what;
            // The three fields are copied together under the lock so they describe the same build.
            lock (_lock) { began = _buildBegan; ended = _buildEnded; what = _buildWhat; }
            // A null start time means no build was recorded in this session.
            if (began == null)
                return new JObject { ["finished"] = true, ["waited"] = waited, ["note"] = "No build has run in this Visual Studio session yet." };
            JObject summary = await BuildSummaryAsync(what, began.Value);
            // When ended is still null, the elapsed time runs to now; for example, a build that
            // began 42 seconds ago and hasn't ended reports 42.
            summary["elapsed_seconds"] = (int)((ended ?? DateTime.Now) - began.Value).TotalSeconds;
            summary["ended"] = Iso(ended);
            summary["waited"] = waited;
            return summary;
        }

        async Task<JToken> ExceptionSettingsAsync(JObject a)
        {
            string groupName = (string)a["group"];
            string name = (string)a["exception"];
            bool? breakWhenThrown = (bool?)a["break_when_thrown"];

            await _jtf.SwitchToMainThreadAsync();
            // ExceptionGroups is exposed only on the Debugger3 interface, hence the cast.
            ExceptionGroups groups = ((Debugger3)_dte.Debugger).ExceptionGroups;
            // With no exception name the call only reads: no group lists every group with its
            // count, and a group lists its exceptions that break when thrown.
            if (string.IsNullOrEmpty(name))
            {
                if (string.IsNullOrEmpty(groupName))
                {
                    var list = new JArray();
                    foreach (ExceptionSettings g in groups) list.Add(new JObject { ["group"] = g.Name, ["exceptions"] = g.Count });
                    return new JObject { ["groups"] = list };
                }
                ExceptionSettings group = FindExceptionGroup(groups, groupName);
                var thrown = new JArray();
                // Only the settings with BreakWhenThrown set are listed, not every exception in
                // the group.
                foreach (ExceptionSetting s in group) if (s.BreakWhenThrown) thrown.Add(s.Name);
                return new JObject { ["group"] = group.Name, ["break_when_thrown"] = thrown };
            }
            // Changing a setting needs all three arguments, because a missing break_when_thrown
            // gives no value to set.
            if (string.IsNullOrEmpty(groupName) || breakWhenThrown == null)
                throw new ArgumentException("Setting an exception needs group, exception and break_when_thrown.");
            ExceptionSettings target = FindExceptionGroup(groups, groupName);
            // When the exception isn't in the group yet, it is added with code 0 before it is set.
            ExceptionSetting setting = FindException(target, name) ?? target.NewException(name, 0);
            target.SetBreakWhenThrown(breakWhenThrown.Value, setting);
            // The response reads BreakWhenThrown back from the setting after the change, rather
            // than echoing the requested value.
            return new JObject { ["group"] = target.Name, ["exception"] = setting.Name, ["break_when_thrown"] = setting.BreakWhenThrown };
        }
    }
}
