/*
 * Serves debugger and solution requests against the Visual Studio automation model (`_dte`). Each
 * async handler reads its arguments from a `JObject`, checks them before switching to the main
 * thread through `_jtf`, then calls the debugger or solution objects and returns a JSON result.
 * The inspection handlers (locals, threads, frame selection) first pass through `RequireBreakMode`
 * and share `ExpressionList` for variable trees. `SelectFrameAsync` and `ThreadsAsync` change the
 * debugger's current frame or thread, which the locals and state reads that follow then use.
 * `MatchNewFileLines` keeps a caller-owned byte offset across polls, and `UnrealLogPath` supplies
 * one file it can poll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using EnvDTE90a;
using Newtonsoft.Json.Linq;
using Task = System.Threading.Tasks.Task;

namespace VsMcp
{
    // Debugging (evaluation, breakpoints, waiting, locals, threads, frames), the project log
    // and solution management.
    internal sealed partial class VsTools
    {
        // --- evaluate ---

        async Task<JToken> EvaluateAsync(JObject a)
        {
            // The argument is checked before the thread switch, so a missing expression fails
            // without touching the debugger.
            string expression = (string)a["expression"];
            if (string.IsNullOrWhiteSpace(expression)) throw new ArgumentException("expression is required.");
            await _jtf.SwitchToMainThreadAsync();
            if (_dte.Debugger.CurrentMode != dbgDebugMode.dbgBreakMode)
                throw new InvalidOperationException("The debugger must be stopped to evaluate expressions.");

            // The call asks for auto-expand rules and allows a 3000 ms timeout. An invalid
            // expression still returns an object, with `valid` false.
            Expression e = _dte.Debugger.GetExpression(expression, true, 3000);
            var o = new JObject
            {
                ["expression"] = expression,
                ["valid"] = e.IsValidValue,
                ["type"] = e.Type,
                ["value"] = e.Value,
            };
            var members = new JArray();
            try
            {
                // Only the first level of members is listed, and at most 50 of them. If
                // enumeration throws partway, the members gathered so far are kept.
                foreach (Expression m in e.DataMembers)
                {
                    if (members.Count >= 50) break;
                    members.Add(new JObject { ["name"] = m.Name, ["type"] = m.Type, ["value"] = m.Value });
                }
            }
            catch { /* scalar */ }
            // Scalars have no members, so the key is left out instead of being sent as an empty
            // array.
            if (members.Count > 0) o["members"] = members;
            return o;
        }

        // --- breakpoints ---
        async Task<JToken> BreakpointsAsync(JObject a)
        {
            // A missing action means "list", and case is ignored. A missing line becomes 0, which
            // `add` and `remove` reject.
            string action = ((string)a["action"] ?? "list").ToLowerInvariant();
            string file = (string)a["file"];
            int line = (int?)a["line"] ?? 0;

            await _jtf.SwitchToMainThreadAsync();
            Breakpoints bps = _dte.Debugger.Breakpoints;

            switch (action)
            {
                case "add":
                    if (string.IsNullOrEmpty(file) || line <= 0) throw new ArgumentException("add needs file and line.");
                    string condition = (string)a["condition"] ?? "";
                    // The breakpoint goes on column 1, with a hit count of 0 and no hit-count
                    // type. When no condition is given, the empty string is passed with the
                    // WhenTrue condition type.
                    bps.Add("", file, line, 1, condition,
                        dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue, "",
                        "", 1, "", 0, dbgHitCountType.dbgHitCountTypeNone);
                    break;
                case "remove":
                    if (string.IsNullOrEmpty(file) || line <= 0) throw new ArgumentException("remove needs file and line.");
                    int removed = 0;
                    // The loop runs over a copied list, because `Delete` changes the live
                    // collection being walked.
                    foreach (Breakpoint b in bps.Cast<Breakpoint>().ToList())
                    {
                        string bf = null; int bl = 0;
                        // Breakpoints without a source location throw here. They keep null and 0,
                        // and since `line` is at least 1, they never match.
                        try { bf = b.File; bl = b.FileLine; } catch { }
                        if ((string.Equals(bf, file, StringComparison.OrdinalIgnoreCase)
                            || (!System.IO.Path.IsPathRooted(file) && string.Equals(System.IO.Path.GetFileName(bf ?? ""), file, StringComparison.OrdinalIgnoreCase)))
                            && bl == line)
                        { b.Delete(); removed++; }
                    }
                    // Removing nothing counts as an error rather than a silent success.
                    if (removed == 0) throw new ArgumentException($"No breakpoint at {file}:{line}.");
                    break;
                case "remove_all":
                    foreach (Breakpoint b in bps.Cast<Breakpoint>().ToList()) b.Delete();
                    break;
                case "list":
                    break;
                default: throw new ArgumentException("action must be list, add, remove or remove_all.");
            }

            // The list is built after every action, so the reply shows the breakpoints as they
            // stand after the change. Each property is read in its own try, so one failing
            // property leaves the others in place.
            var list = new JArray();
            foreach (Breakpoint b in bps)
            {
                var o = new JObject();
                try { o["file"] = b.File; o["line"] = b.FileLine; } catch { }
                try { o["function"] = b.FunctionName; } catch { }
                try { o["enabled"] = b.Enabled; } catch { }
                try { o["condition"] = b.Condition; } catch { }
                list.Add(o);
            }
            return new JObject { ["breakpoints"] = list };
        }

        // --- wait ---

        async Task<JObject> WaitResultAsync(string until, string reached, DateTime started, string matched)
        {
            // Builds the reply shared by the wait paths. `reached` names the outcome, and the
            // values "design" and "timeout" add extra fields below.
            await _jtf.SwitchToMainThreadAsync();
            var result = new JObject
            {
                ["until"] = until,
                ["reached"] = reached,
                ["mode"] = DebugMode(),
                ["elapsed_seconds"] = Math.Round((DateTime.Now - started).TotalSeconds, 1),
            };
            // The matched log line is cut to 1000 characters.
            if (matched != null) result["matched_line"] = matched.Length > 1000 ? matched.Substring(0, 1000) : matched;
            // `_lastEndReason` is shared state, so it is read under `_lock`.
            if (reached == "design")
                lock (_lock) result["end_reason"] = _lastEndReason;
            // While the program is paused, the reply includes the debug state, limited to 10
            // frames.
            if (_dte.Debugger.CurrentMode == dbgDebugMode.dbgBreakMode)
                result["state"] = await DebugStateAsync(new JObject { ["max_frames"] = 10 });
            if (reached == "timeout")
                result["hint"] = "Nothing happened yet; call debug_wait again to keep waiting, or debug_break to stop the program.";
            return result;
        }

        /// <summary>
        /// A regex timeout counts as no match, so one pathological line cannot abort a poll. This
        /// only applies if `rx` was built with a timeout.
        /// </summary>
        static bool SafeMatch(Regex rx, string line)
        {
            try { return rx.IsMatch(line); }
            catch (RegexMatchTimeoutException) { return false; }
        }

        // Reads the lines appended to the file since offset and returns the first one
        // matching rx, or null when nothing new matches yet or the file is missing.
        static string MatchNewFileLines(string path, ref long offset, Regex rx)
        {
            try
            {
                // When the file is missing, the offset resets, so a recreated file is read from
                // its start.
                if (!System.IO.File.Exists(path)) { offset = 0; return null; }
                // The share flags let the writing process keep appending, and even delete or
                // replace the file, while it is read.
                using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                    System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                {
                    if (fs.Length < offset) offset = 0; // truncated or replaced
                    // At most 16 MiB is read per call. For example, offset 0 on a 20 MiB file
                    // reads 16 MiB, and the remainder comes on later calls.
                    long want = Math.Min(fs.Length - offset, 16L * 1024 * 1024);
                    if (want <= 0) return null;
                    fs.Seek(offset, System.IO.SeekOrigin.Begin);
                    var buf = new byte[want];
                    int read = 0;
                    // `Read` may return fewer bytes than asked for, so it loops until the buffer
                    // is full or the end of the file is reached.
                    while (read < buf.Length)
                    {
                        int n = fs.Read(buf, read, buf.Length - read);
                        if (n == 0) break;
                        read += n;
                    }
                    // Only consume complete lines: a partially-flushed line is retried next poll.
                    int last = Array.LastIndexOf(buf, (byte)'\n', read - 1);
                    if (last < 0) return null;
                    // The text is decoded only up to the last newline byte. In UTF-8 that byte
                    // never occurs inside a multi-byte character, so no character is split.
                    string text = Encoding.UTF8.GetString(buf, 0, last + 1);
                    // The offset moves past every complete line in the chunk, not just up to the
                    // first match. Lines after a match are consumed without being tested again.
                    offset += last + 1;
                    return SplitLines(text).FirstOrDefault(l => SafeMatch(rx, l));
                }
            }
            catch (System.IO.IOException) { return null; }
        }

        /// <summary>
        /// Builds `&lt;solution dir&gt;\Saved\Logs\&lt;name&gt;.log`. The name comes from the first
        /// .uproject in that folder, or else from the solution file. For example, C:\Game\Game.sln
        /// beside Shooter.uproject gives C:\Game\Saved\Logs\Shooter.log.
        /// </summary>
        string UnrealLogPath()
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(UnrealLogPath));
            if (!_dte.Solution.IsOpen || string.IsNullOrEmpty(_dte.Solution.FullName)) return null;
            string dir = System.IO.Path.GetDirectoryName(_dte.Solution.FullName);
            string uproject = System.IO.Directory.EnumerateFiles(dir, "*.uproject").FirstOrDefault();
            string project = uproject != null
                ? System.IO.Path.GetFileNameWithoutExtension(uproject)
                : System.IO.Path.GetFileNameWithoutExtension(_dte.Solution.FullName);
            string path = System.IO.Path.Combine(dir, "Saved", "Logs", project + ".log");
            // With a .uproject present, the path is returned even before the log exists;
            // `MatchNewFileLines` treats a missing file as nothing new. Without one, the path is
            // returned only if the file exists.
            return System.IO.File.Exists(path) || uproject != null ? path : null;
        }

        // ===== inspect the paused program (stack / locals / threads) =====

        static string Clip(string s, int max = 500) => s != null && s.Length > max
            ? s.Substring(0, max) + "..." : s;

        // Children of a variable (struct fields, array elements), limited to the
        // depth left over; a scalar that cannot be expanded returns an empty array.
        static JArray ExpressionList(Expressions items, int depth, int max)
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(ExpressionList));
            var arr = new JArray();
            if (items == null) return arr;
            foreach (Expression e in items)
            {
                // The limit applies at each level, not to the tree as a whole. Reaching it appends
                // a marker, so an array can hold `max` + 1 entries.
                if (arr.Count >= max) { arr.Add(new JObject { ["more"] = "...truncated" }); break; }
                var o = new JObject();
                try
                {
                    o["name"] = e.Name;
                    o["type"] = e.Type;
                    o["value"] = Clip(e.Value);
                    if (!e.IsValidValue) o["valid"] = false;
                    // Each level lowers `depth` by one, so depth 2 lists members and their
                    // members, and depth 0 lists none.
                    if (depth > 0)
                    {
                        var kids = ExpressionList(e.DataMembers, depth - 1, max);
                        if (kids.Count > 0) o["members"] = kids;
                    }
                }
                catch (Exception x) { o["error"] = x.Message; }
                arr.Add(o);
            }
            return arr;
        }

        /// <summary>
        /// Called after the switch to the main thread. The error message tells the caller how to
        /// reach break mode.
        /// </summary>
        void RequireBreakMode()
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(RequireBreakMode));
            if (_dte.Debugger.CurrentMode != dbgDebugMode.dbgBreakMode)
                throw new InvalidOperationException($"The debugger must be stopped (it is in {DebugMode()} mode). Use debug_break or debug_wait until='break'.");
        }

        async Task<JToken> GetLocalsAsync(JObject a)
        {
            // `depth` is clamped to 0..2 (default 0) and `max` to 1..1000 (default 100). For
            // example, depth 5 becomes 2, and max 0 becomes 1.
            int depth = Math.Max(0, Math.Min((int?)a["depth"] ?? 0, 2));
            int max = Math.Max(1, Math.Min((int?)a["max"] ?? 100, 1000));
            await _jtf.SwitchToMainThreadAsync();
            RequireBreakMode();

            // `CurrentStackFrame` is the frame chosen by `SelectFrameAsync`, or the debugger's
            // default one.
            StackFrame frame = _dte.Debugger.CurrentStackFrame
                ?? throw new InvalidOperationException("No current stack frame.");
            var o = new JObject { ["function"] = frame.FunctionName, ["module"] = frame.Module };
            if (frame is StackFrame2 f2)
            {
                try { o["file"] = f2.FileName; o["line"] = f2.LineNumber; } catch { /* no symbols */ }
            }
            // "arguments" holds only the parameters that are not already listed among the locals.
            var locals = ExpressionList(frame.Locals, depth, max);
            var arguments = new JArray();
            try
            {
                // Locals without a name are left out of the set. Arguments without a name are
                // checked as "".
                var lnames = new HashSet<string>(locals
                    .Select(l => (string)l["name"]).Where(n => n != null));
                foreach (JToken item in ExpressionList(frame.Arguments, depth, max))
                    if (!lnames.Contains((string)item["name"] ?? "")) arguments.Add(item);
            }
            catch { }
            o["arguments"] = arguments;
            o["locals"] = locals;
            if (locals.Count == 0 && arguments.Count == 0)
                o["note"] = "No variables: the frame may have no symbols (e.g. engine code without debug symbols) or be optimized.";
            return o;
        }

        // --- threads ---

        async Task<JToken> ThreadsAsync(JObject a)
        {
            string filter = (string)a["filter"];
            int? select = (int?)a["thread_id"];
            // The result is capped at 1..2000 threads, with a default of 200.
            int max = Math.Max(1, Math.Min((int?)a["max"] ?? 200, 2000));

            await _jtf.SwitchToMainThreadAsync();
            RequireBreakMode();
            var dbg = _dte.Debugger;
            var program = dbg.CurrentProgram
                ?? throw new InvalidOperationException("No current program.");

            var result = new JObject();
            // The thread is selected before listing, so the `current` flag below already points to
            // the new selection.
            if (select != null)
            {
                Thread target = null;
                foreach (Thread t in program.Threads) if (t.ID == select.Value) { target = t; break; }
                if (target == null) throw new ArgumentException($"No thread {select.Value} in the current program.");
                dbg.CurrentThread = target;
                result["selected"] = $"{target.ID} {target.Name}";
            }
            // With no current thread this is 0, which is then compared with each thread ID.
            int current = dbg.CurrentThread?.ID ?? 0;

            var threads = new JArray();
            int total = 0;
            foreach (Thread t in program.Threads)
            {
                // `total` is counted before filtering and capping, so it is the program's full
                // thread count, not the number of matches.
                total++;
                string name = null, location = null;
                try { name = t.Name; } catch { }
                try { location = t.Location; } catch { }
                // The filter is a case-insensitive substring match on either the name or the
                // location.
                if (!string.IsNullOrEmpty(filter) && (name ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0
                    && (location ?? "").IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Past the cap, the loop keeps running only so that `total` stays complete.
                if (threads.Count >= max) continue;
                var o = new JObject { ["id"] = t.ID, ["name"] = name, ["location"] = Clip(location, 200) };
                if (t.ID == current) o["current"] = true;
                try { if (t.IsFrozen) o["frozen"] = true; } catch { }
                threads.Add(o);
            }
            result["program"] = program.Name;
            result["total"] = total;
            result["threads"] = threads;
            return result;
        }

        // --- select a stack frame ---

        async Task<JToken> SelectFrameAsync(JObject a)
        {
            // Index 0 is the first frame the thread enumerates.
            int? requested = (int?)a["index"];
            if (requested == null) throw new ArgumentException("index is required.");
            int index = requested.Value;
            await _jtf.SwitchToMainThreadAsync();
            RequireBreakMode();
            var thread = _dte.Debugger.CurrentThread
                ?? throw new InvalidOperationException("No current thread.");

            int i = 0;
            foreach (StackFrame f in thread.StackFrames)
            {
                // The comparison uses `i` before it is incremented, so after the loop `i` equals
                // the frame count. For example, a 3-frame stack with index 5, or any negative
                // index, throws "only 3 frames".
                if (i++ == index)
                {
                    // Changing the current frame makes later locals and evaluation requests read
                    // this frame.
                    _dte.Debugger.CurrentStackFrame = f;
                    var o = new JObject { ["index"] = index, ["function"] = f.FunctionName, ["module"] = f.Module };
                    if (f is StackFrame2 f2)
                    {
                        try { o["file"] = f2.FileName; o["line"] = f2.LineNumber; } catch { }
                    }
                    return o;
                }
            }
            throw new ArgumentException($"The current thread has only {i} frames.");
        }

        // ===== solution =====

        // --- configuration ---

        async Task<JToken> SetConfigurationAsync(JObject a)
        {
            string configuration = (string)a["configuration"];
            string platform = (string)a["platform"];
            await _jtf.SwitchToMainThreadAsync();
            if (!_dte.Solution.IsOpen) throw new InvalidOperationException("No solution is open.");

            SolutionBuild sb = _dte.Solution.SolutionBuild;
            var active = (SolutionConfiguration2)sb.ActiveConfiguration;
            var all = new List<SolutionConfiguration2>();
            var available = new JArray();
            // The configurations are collected once, for both the search and the "Name | Platform"
            // list returned on error.
            foreach (SolutionConfiguration2 sc in sb.SolutionConfigurations)
            {
                all.Add(sc);
                available.Add(sc.Name + " | " + sc.PlatformName);
            }
            // With neither argument set, this is a read-only query, so the debugger and build
            // checks below are skipped.
            if (string.IsNullOrEmpty(configuration) && string.IsNullOrEmpty(platform))
                return new JObject { ["active"] = active.Name + " | " + active.PlatformName, ["available"] = available };

            // Activation is refused while debugging or while a build is running.
            if (_dte.Debugger.CurrentMode != dbgDebugMode.dbgDesignMode || sb.BuildState == vsBuildState.vsBuildStateInProgress)
                throw new InvalidOperationException("Stop debugging / wait for the build first.");

            // Without a configuration name, the active name is kept, so only the platform changes.
            string wanted = string.IsNullOrEmpty(configuration) ? active.Name : configuration;
            string currentPlatform = active.PlatformName;
            SolutionConfiguration2 match = null, byName = null;
            foreach (SolutionConfiguration2 sc in all)
            {
                if (!string.Equals(sc.Name, wanted, StringComparison.OrdinalIgnoreCase)) continue;
                byName = byName ?? sc;
                // Without a platform, the active platform is preferred. For example, active Debug
                // | x64 with "Release" picks Release | x64 if it exists, or else the first
                // Release.
                string wantedPlatform = string.IsNullOrEmpty(platform) ? currentPlatform : platform;
                if (string.Equals(sc.PlatformName, wantedPlatform, StringComparison.OrdinalIgnoreCase)) { match = sc; break; }
            }
            // Without an explicit platform, any platform of the named configuration will do.
            if (match == null && string.IsNullOrEmpty(platform)) match = byName;
            // A name that is not found is reported in the result object rather than thrown.
            if (match == null)
            {
                return new JObject
                {
                    ["error"] = "No configuration '" + wanted + "'" + (string.IsNullOrEmpty(platform) ? "" : " | " + platform) + ".",
                    ["available"] = available,
                };
            }
            match.Activate();
            // The active configuration is read again to report what `Activate` actually selected.
            var now = (SolutionConfiguration2)sb.ActiveConfiguration;
            return new JObject
            {
                ["active"] = now.Name + " | " + now.PlatformName,
                ["previous"] = active.Name + " | " + active.PlatformName,
            };
        }

        // --- startup project ---

        async Task<JToken> SetStartupProjectAsync(JObject a)
        {
            string name = (string)a["project"];
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("project is required.");
            await _jtf.SwitchToMainThreadAsync();
            Project project = FindProject(name)
                ?? throw new ArgumentException("No project named '" + name + "' (see solution_info).");
            // `StartupProjects` is set to the unique name of the project `FindProject` returned.
            _dte.Solution.SolutionBuild.StartupProjects = project.UniqueName;
            return new JObject { ["startup_project"] = project.UniqueName };
        }

        // --- open / close ---

        async Task<JToken> OpenSolutionAsync(JObject a)
        {
            string path = (string)a["path"];
            bool saveCurrent = (bool?)a["save_current"] ?? true;
            // The timeout is clamped to 1..280 seconds, with a default of 120.
            int timeout = Math.Min(Math.Max((int?)a["timeout_seconds"] ?? 120, 1), 280);
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("path is required.");
            // A relative path is resolved against the process's current directory.
            path = System.IO.Path.GetFullPath(path);
            if (!System.IO.File.Exists(path)) throw new ArgumentException("Solution not found: " + path);
            string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            if (ext != ".sln" && ext != ".slnx")
                throw new ArgumentException("path must be a .sln or .slnx file (use open_file for source files).");

            await _jtf.SwitchToMainThreadAsync();
            if (_dte.Debugger.CurrentMode != dbgDebugMode.dbgDesignMode)
                throw new InvalidOperationException("The debugger is running; call debug_stop first.");
            if (_dte.Solution.SolutionBuild.BuildState == vsBuildState.vsBuildStateInProgress)
                throw new InvalidOperationException("A build is running; wait for it or call build_cancel first.");

            string previous = _dte.Solution.IsOpen ? _dte.Solution.FullName : null;
            if (_dte.Solution.IsOpen)
            {
                // The same solution (.sln or .slnx) is already open.
                if (string.Equals(System.IO.Path.ChangeExtension(previous, null), System.IO.Path.ChangeExtension(path, null),
                    StringComparison.OrdinalIgnoreCase))
                {
                    return new JObject
                    {
                        ["opened"] = previous,
                        ["already_open"] = true,
                        ["projects"] = _dte.Solution.Projects.Count,
                    };
                }
                // The current solution closes first, saving it unless `save_current` is false.
                _dte.Solution.Close(saveCurrent);
            }
            _dte.Solution.Open(path);

            // Opening returns before the projects are loaded; poll until at least one is.
            DateTime deadline = DateTime.UtcNow.AddSeconds(timeout);
            int projects = 0;
            bool open = false;
            while (DateTime.UtcNow < deadline)
            {
                open = _dte.Solution.IsOpen;
                projects = open ? CountLoadedProjects() : 0;
                if (open && projects > 0) break;
                // `Task.Delay` may resume off the main thread, so the code switches back before
                // the next call into DTE.
                await Task.Delay(500);
                await _jtf.SwitchToMainThreadAsync();
            }

            var o = new JObject
            {
                ["opened"] = _dte.Solution.IsOpen ? _dte.Solution.FullName : path,
                ["is_open"] = open,
                ["projects"] = projects,
                ["previous"] = previous,
            };
            // When the deadline passes, the reply is still returned, with a note instead of an
            // error.
            if (!open || projects == 0)
                o["note"] = "Solution is still loading; call solution_info to check progress.";
            return o;
        }

        int CountLoadedProjects()
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(CountLoadedProjects));
            int count = 0;
            // Only top-level entries are walked here; `CountProjects` descends into folders.
            foreach (Project p in _dte.Solution.Projects) count += CountProjects(p);
            return count;
        }

        // Solution folders are not projects themselves; count the projects inside them.
        static int CountProjects(Project p)
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(CountProjects));
            if (p == null) return 0;
            // Folder entries count the projects nested inside them. Items whose `SubProject` is
            // null, such as plain files, add 0.
            if (p.Kind == ProjectKinds.vsProjectKindSolutionFolder || p.Kind == Constants.vsProjectKindSolutionItems)
            {
                int count = 0;
                if (p.ProjectItems != null)
                    foreach (ProjectItem item in p.ProjectItems) count += CountProjects(item.SubProject);
                return count;
            }
            return 1;
        }

        async Task<JToken> CloseSolutionAsync(JObject a)
        {
            // Closing saves by default.
            bool save = (bool?)a["save"] ?? true;
            await _jtf.SwitchToMainThreadAsync();
            // Having no solution open is reported as `closed` false rather than as an error.
            if (!_dte.Solution.IsOpen)
                return new JObject { ["closed"] = false, ["note"] = "no solution open" };
            if (_dte.Debugger.CurrentMode != dbgDebugMode.dbgDesignMode)
                throw new InvalidOperationException("The debugger is running; call debug_stop first.");
            // The name is read before closing, because afterwards the solution object no longer
            // refers to that file.
            string solution = _dte.Solution.FullName;
            _dte.Solution.Close(save);
            return new JObject { ["closed"] = true, ["solution"] = solution };
        }
    }
}
