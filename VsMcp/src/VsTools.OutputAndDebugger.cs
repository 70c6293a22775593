/*
 * Answers tool requests about builds, Output window panes, the Error List and the debugger, each
 * returning a JSON object built from Visual Studio automation calls. Every async entry point reads
 * its arguments, switches to the UI thread through _jtf, and then calls synchronous helpers that
 * assert they are on that thread. Pane text is located by FindPane and PaneText, counted by
 * PaneLineCount and read from a chosen line by ReadPaneLines; ReadPaneWindow fetches only what a
 * page needs, and LineWindow, given that offset, filters and pages the lines. Build timing and the
 * last break reason are read under _lock. Debugger commands check the current debug mode first and
 * return a note instead of acting when it does not fit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using EnvDTE90a;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json.Linq;

namespace VsMcp
{
    // Tool implementations: builds, output panes, the Error List and the debugger.
    // The DTE object's properties are COM calls and must not be hit off the UI thread.
    sealed partial class VsTools
    {
        // -- build -----------------------------------------------------------------------

        async Task<JObject> BuildSummaryAsync(string what, DateTime started)
        {
            // Builds the end-of-build report; everything below touches the DTE, so the switch
            // comes first.
            await _jtf.SwitchToMainThreadAsync();
            // Number of projects that failed; zero is reported as success.
            var failed = _dte.Solution.SolutionBuild.LastBuildInfo;
            int errorCount, warningCount;
            // Only errors are returned, at most 50, but the out counts still cover every error and
            // warning in the list, because ReadErrorList counts items before filtering them.
            var errors = ReadErrorList(false, false, 50, out errorCount, out warningCount);

            // Error lines actually present in the build log window.
            bool found;
            // found is not used; an absent pane simply gives an empty list, so both line arrays
            // come out empty.
            var paneLines = ReadPaneLines("build", out found);
            // Keeps the first 50 matching lines in log order, not the last 50.
            var errorLines = new JArray(paneLines.Where(l => ErrorLine.IsMatch(l)).Take(50));

            return new JObject
            {
                ["finished"] = true,
                ["what"] = what,
                ["succeeded"] = failed == 0,
                ["failed_projects"] = failed,
                ["elapsed_seconds"] = (int)(DateTime.Now - started).TotalSeconds,
                ["error_list_errors"] = errorCount,
                ["error_list_warnings"] = warningCount,
                ["errors"] = errors,
                ["error_lines_in_log"] = errorLines,
                ["log_tail"] = new JArray(paneLines.Skip(Math.Max(0, paneLines.Count - 40))),
            };
        }

        async Task<JToken> BuildStatusAsync()
        {
            // COM calls on the DTE object (SolutionBuild, panes and everything they produce) may
            // only be made from the UI thread.
            await _jtf.SwitchToMainThreadAsync();

            var build = _dte.Solution.SolutionBuild;
            // BuildState gives a state string; only the value "done" leads to the pass/fail fields
            // below.
            var state = BuildState();
            DateTime? began, ended;
            string what;
            // The three build fields are copied together under the lock so the reported start, end
            // and label belong to the same build.
            lock (_lock) { began = _buildBegan; ended = _buildEnded; what = _buildWhat; }

            // A missing pane makes PaneText return null and PaneLineCount 0, so build_log_lines is
            // 0 rather than an error.
            var pane = FindPane("build");
            // elapsed_seconds runs to now while the build has no end time; for a build that began
            // 45 s ago and has not ended it is 45, and it is null if no start was recorded.
            var status = new JObject
            {
                ["state"] = state,
                ["what"] = what,
                ["started"] = Iso(began),
                ["finished"] = Iso(ended),
                ["elapsed_seconds"] = began == null ? (int?)null : (int)((ended ?? DateTime.Now) - began.Value).TotalSeconds,
                ["build_log_lines"] = PaneLineCount(PaneText(pane)),
            };

            if (state == "done")
            {
                try
                {
                    // SolutionBuild.LastBuildInfo is the number of projects that failed.
                    status["failed_projects"] = build.LastBuildInfo;
                    // Read a second time here; both reads sit inside the same try, so a throw from
                    // either leaves only the note.
                    status["succeeded"] = build.LastBuildInfo == 0;
                }
                catch (COMException)
                {
                    // LastBuildInfo throws if no build has been performed in this VS session.
                    status["note"] = "No build has run in this Visual Studio session yet.";
                }
            }
            return status;
        }

        // -- output panes ----------------------------------------------------------------

        // The first pane whose Guid matches (compared case-insensitively) or whose name matches.
        OutputWindowPane FindPane(string nameOrKind)
        {
            // For "build" or "debug" (any case) the pane can match by its well-known Guid; any
            // other argument matches by pane name only.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(FindPane));

            string wantedGuid = null;
            if (string.Equals(nameOrKind, "build", StringComparison.OrdinalIgnoreCase))
                wantedGuid = BuildPaneGuid;
            else if (string.Equals(nameOrKind, "debug", StringComparison.OrdinalIgnoreCase))
                wantedGuid = DebugPaneGuid;

            // Panes are checked in the collection's order and each pane is tested for both Guid
            // and name, so the first pane satisfying either test wins.
            foreach (OutputWindowPane pane in _dte.ToolWindows.OutputWindow.OutputWindowPanes)
            {
                string guid = null;
                // Some panes throw when asked for their Guid; such a pane is left with a null Guid
                // and can still match by name.
                try { guid = pane.Guid; } catch { }

                if (wantedGuid != null && string.Equals(guid, wantedGuid, StringComparison.OrdinalIgnoreCase))
                    return pane;
                if (string.Equals(pane.Name, nameOrKind, StringComparison.OrdinalIgnoreCase))
                    return pane;
            }
            // Callers treat null as pane not found.
            return null;
        }

        List<string> PaneNames()
        {
            // Lists pane names in collection order; duplicates are kept as they are.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(PaneNames));
            var names = new List<string>();
            foreach (OutputWindowPane p in _dte.ToolWindows.OutputWindow.OutputWindowPanes) names.Add(p.Name);
            return names;
        }

        static TextDocument PaneText(OutputWindowPane pane)
        {
            // Returns null both for a null pane and for a pane whose text document cannot be
            // obtained, so callers need one null check.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(PaneText));
            if (pane == null) return null;
            try { return pane.TextDocument; } catch (COMException) { return null; }
        }

        static int PaneLineCount(TextDocument doc)
        {
            // Returns 0 for a null document or a COM failure, which callers read as an empty pane.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(PaneLineCount));
            if (doc == null) return 0;
            try
            {
                var end = doc.EndPoint;
                // A trailing line break leaves an empty last line, which is not counted.
                return end.LineCharOffset == 1 ? end.Line - 1 : end.Line;
            }
            catch (COMException) { return 0; }
        }

        List<string> ReadPaneLines(string nameOrKind, out bool found, out int total, int firstLine = 0)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ReadPaneLines));

            // found and total are set on every path, and an absent pane yields an empty list with
            // total 0.
            var pane = FindPane(nameOrKind);
            found = pane != null;
            total = 0;
            if (pane == null) return new List<string>();

            var doc = PaneText(pane);
            // total is fixed at this moment; later text is ignored so the count and the lines
            // returned agree.
            total = PaneLineCount(doc);
            // firstLine is clamped to 0..total; asking past the end returns an empty list instead
            // of throwing.
            firstLine = Math.Max(0, Math.Min(firstLine, total));
            // Also covers a found pane whose document could not be read, since its total is 0.
            if (firstLine >= total) return new List<string>();

            var edit = doc.StartPoint.CreateEditPoint();
            edit.MoveToLineAndOffset(firstLine + 1, 1);

            // Reads from the start of firstLine to the end of the document in a single COM call.
            var lines = SplitLines(edit.GetText(doc.EndPoint));
            // The pane can still be growing; keep only the lines that were counted.
            if (lines.Count > total - firstLine) lines.RemoveRange(total - firstLine, lines.Count - (total - firstLine));
            return lines;
        }

        List<string> ReadPaneLines(string nameOrKind, out bool found)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ReadPaneLines));
            return ReadPaneLines(nameOrKind, out found, out _);
        }

        int PaneLineCountOf(string nameOrKind)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(PaneLineCountOf));
            // Gives 0 when the pane is missing or its text is unreadable.
            return PaneLineCount(PaneText(FindPane(nameOrKind)));
        }

        // The first line a read has to fetch - everything still needed for the window.
        static int FirstLineNeeded(JObject a, int total)
        {
            // An explicit from_line wins; a negative value becomes 0, and values past the end are
            // clamped later by the readers.
            if (a["from_line"] != null && a["from_line"].Type != JTokenType.Null)
                return Math.Max(0, (int)a["from_line"]);
            // Filtering searches the whole log, so nothing before the first line can be skipped.
            if (!string.IsNullOrEmpty((string)a["filter"]) || (bool?)a["errors_only"] == true)
                return 0;
            // Unfiltered tail: with total 1000 and max_lines 200 reading starts at 800; with total
            // 50 it starts at 0.
            return Math.Max(0, total - MaxLines(a));
        }

        /// <summary>
        /// Page size defaults to 200 and is clamped to 1..5000, so max_lines 0 gives 1 and 10000
        /// gives 5000.
        /// </summary>
        static int MaxLines(JObject a) => Math.Max(1, Math.Min((int?)a["max_lines"] ?? 200, 5000));

        // The pane's lines from the first one the requested window needs; `offset` is the
        // index of the first returned line.
        List<string> ReadPaneWindow(string nameOrKind, JObject a, out bool found, out int total, out int offset)
        {
            // Counts the pane first to know where the requested window begins, then reads only
            // from there.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ReadPaneWindow));
            var pane = FindPane(nameOrKind);
            found = pane != null;
            total = PaneLineCount(PaneText(pane));
            // The offset never exceeds the count, so ReadPaneLines sees a start it can honour.
            offset = Math.Min(FirstLineNeeded(a, total), total);
            // ReadPaneLines looks the pane up again and recounts; total is overwritten with that
            // newer count, which can be larger if the pane grew in between.
            return ReadPaneLines(nameOrKind, out _, out total, firstLine: offset);
        }

        static List<string> SplitLines(string text)
        {
            // Splits on '\n' and strips a trailing '\r', so both LF and CRLF text give the same
            // lines.
            var lines = new List<string>(text.Split('\n').Select(l => l.TrimEnd('\r')));
            // A trailing newline does not make an empty last line.
            if (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            return lines;
        }

        static List<string> ReadFileLines(string path, out bool truncated)
        {
            // The sharing flags let the file be opened while another process still writes to it or
            // deletes it.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // Files larger than MaxFileRead are read only from their last MaxFileRead bytes.
                truncated = stream.Length > MaxFileRead;
                if (truncated) stream.Seek(-MaxFileRead, SeekOrigin.End);
                using (var reader = new StreamReader(stream))
                {
                    var lines = SplitLines(reader.ReadToEnd());
                    if (truncated && lines.Count > 0) lines.RemoveAt(0); // the first line may be cut off
                    return lines;
                }
            }
        }

        // Apply the window/filter options to a log's lines and describe the window. `lines[0]`
        // is line `offset` of the whole log (offset > 0 when `lines` is just that log's tail).
        static JObject LineWindow(List<string> lines, int offset, int total, JObject a, string source)
        {
            // All options come from the request object a: max_lines, filter, errors_only and
            // from_line.
            var max = MaxLines(a);
            var filter = (string)a["filter"];
            Regex rx;
            // The filter is case-insensitive and bounded by RegexTimeout; an invalid pattern is
            // reported as an ArgumentException carrying the parser's message.
            try { rx = string.IsNullOrEmpty(filter) ? null : new Regex(filter, RegexOptions.IgnoreCase, RegexTimeout); }
            catch (ArgumentException ex) { throw new ArgumentException("Bad filter regex: " + ex.Message); }
            bool errorsOnly = (bool?)a["errors_only"] == true;

            // A line is kept when it matches the filter, if any, and, with errors_only, also
            // matches ErrorLine.
            bool Keep(string line) => (rx == null || rx.IsMatch(line)) && (!errorsOnly || ErrorLine.IsMatch(line));
            // Maps a log line number to the fetched lines; numbers before offset or past the
            // fetched part read as empty strings.
            string At(int index) => index < offset || index - offset >= lines.Count ? "" : lines[index - offset];

            bool windowed = a["from_line"] != null && a["from_line"].Type != JTokenType.Null;
            JArray outLines;
            int nextLine, fromLine;
            try
            {
                // Forward paging is used for an explicit from_line, filtered or not, and for a
                // plain unfiltered tail.
                if (windowed || (rx == null && !errorsOnly))
                {
                    // Without from_line this shows the last max lines: total 1000 and max 200 give
                    // fromLine 800.
                    fromLine = windowed ? Math.Max(0, Math.Min((int)a["from_line"], total)) : Math.Max(0, total - max);
                    // Scanning cannot start before offset, since earlier lines were never fetched.
                    int last = Math.Max(fromLine, offset);
                    outLines = new JArray();
                    int collected = 0;
                    // Stops at the end of the log, after max kept lines, or once 200,000
                    // characters are collected; the character check runs before each line, so the
                    // last line added can pass the limit.
                    for (; last < total && outLines.Count < max && collected < 200_000; last++)
                    {
                        var line = At(last);
                        if (!Keep(line)) continue;
                        outLines.Add(line);
                        collected += line.Length;
                    }
                    // nextLine is the first line not examined: from_line 100 with max 200 and no
                    // filter returns 100..299, nextLine 300 and more true.
                    nextLine = last;
                }
                else
                {
                    // Filtering (errors_only alone included): gather the newest matches,
                    // walking back from the last line.
                    var walked = new List<string>();
                    // If nothing matches, fromLine stays at total and the result is empty.
                    fromLine = total;
                    int collected = 0;
                    // Walking back reaches no further than offset, the first fetched line, and
                    // stops at the same line and character limits as the forward scan.
                    for (int line = total - 1; line >= offset && walked.Count < max && collected < 200_000; line--)
                    {
                        var text = At(line);
                        if (!Keep(text)) continue;
                        walked.Add(text);
                        collected += text.Length;
                        // Ends as the index of the earliest line kept, so from_line describes the
                        // oldest returned match.
                        fromLine = line;
                    }
                    // Matches were gathered newest first; reversing returns them in log order.
                    walked.Reverse();
                    outLines = new JArray(walked);
                    // A filtered search always reports nextLine = total, so more is false and no
                    // further page is offered.
                    nextLine = total;
                }
            }
            catch (RegexMatchTimeoutException) { throw new ArgumentException("The filter regex is too slow (catastrophic backtracking?) - simplify it."); }

            // Uses the Regex timeout as the guard against slow patterns, surfacing it to the
            // caller as an argument problem rather than a crash.
            return new JObject
            {
                ["source"] = source,
                ["total_lines"] = total,       // at read time
                ["from_line"] = fromLine,      // 0-based; pass as from_line to resume / page
                ["next_line"] = nextLine,      // the first line not considered; pass as from_line to continue
                ["more"] = nextLine < total,
                ["returned"] = outLines.Count,
                ["lines"] = outLines,
            };
        }

        // -- error list

        // Read the Error List on the UI thread. The 'Show ...' toggles are switched on while
        // reading it and restored afterwards.
        JArray ReadErrorList(bool includeWarnings, bool includeMessages, int max,
                             out int errorCount, out int warningCount)
        {
            // The caller must already be on the UI thread; ReadErrorList itself does not switch.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ReadErrorList));

            var list = _dte.ToolWindows.ErrorList;
            // The three Show toggles are saved first so the finally block can put them back even
            // if reading throws.
            var oldErrors = list.ShowErrors;
            var oldWarnings = list.ShowWarnings;
            var oldMessages = list.ShowMessages;

            var outList = new JArray();
            errorCount = 0;
            warningCount = 0;

            try
            {
                // Every level is switched on so that all items can be counted, whatever the user
                // had hidden.
                list.ShowErrors = true;
                list.ShowWarnings = true;
                list.ShowMessages = true;

                var items = list.ErrorItems;
                // The COM collection is 1-based, hence 1..Count.
                for (int i = 1; i <= items.Count; i++)
                {
                    var item = items.Item(i);
                    string level;
                    switch (item.ErrorLevel)
                    {
                        // High maps to error, Medium to warning, and every other level to message,
                        // which is never counted.
                        case vsBuildErrorLevel.vsBuildErrorLevelHigh:    level = "error";   errorCount++;   break;
                        case vsBuildErrorLevel.vsBuildErrorLevelMedium:  level = "warning"; warningCount++; break;
                        default:                                         level = "message";                break;
                    }

                    // Counting happens before these skips, so errorCount and warningCount cover
                    // all items even when warnings, messages or items beyond max are left out.
                    if (level == "warning" && !includeWarnings) continue;
                    if (level == "message" && !includeMessages) continue;
                    // With max 0 nothing is returned but the counts are still complete.
                    if (outList.Count >= max) continue;

                    // Item.FileName/Line/Column/Project can throw for some items.
                    string file = null, project = null;
                    int line = 0, column = 0;
                    // If one property throws, the ones read before it keep their values and the
                    // rest stay null or 0.
                    try { file = item.FileName; line = item.Line; column = item.Column; project = item.Project; }
                    catch { }

                    outList.Add(new JObject
                    {
                        ["level"] = level,
                        ["message"] = item.Description,
                        ["file"] = file,
                        ["line"] = line,
                        ["column"] = column,
                        ["project"] = project,
                    });
                }
            }
            finally
            {
                // Restored in the same order they were set.
                list.ShowErrors = oldErrors;
                list.ShowWarnings = oldWarnings;
                list.ShowMessages = oldMessages;
            }
            return outList;
        }

        async Task<JToken> GetErrorsAsync(JObject a)
        {
            // Defaults: warnings included, messages excluded, at most 200 items.
            var warnings = (bool?)a["include_warnings"] ?? true;
            var messages = (bool?)a["include_messages"] ?? false;
            var max = (int?)a["max"] ?? 200;

            // Arguments are read before the switch because reading the JObject needs no UI thread.
            await _jtf.SwitchToMainThreadAsync();
            int errorCount, warningCount;
            var outList = ReadErrorList(warnings, messages, max, out errorCount, out warningCount);

            return new JObject
            {
                ["errors"] = errorCount,
                ["warnings"] = warningCount,
                ["items"] = outList,
            };
        }

        // -- debugger --------------------------------------------------------------------

        async Task<JToken> DebugStateAsync(JObject a)
        {
            // Up to 30 stack frames are returned unless max_frames says otherwise.
            var maxFrames = (int?)a["max_frames"] ?? 30;

            await _jtf.SwitchToMainThreadAsync();

            // COM calls on the main thread: everything below runs there.
            var dbg = _dte.Debugger;
            var processes = new JArray();
            try
            {
                // Process names are reduced to the file name; any failure leaves the list empty or
                // partial instead of failing the call.
                foreach (Process p in dbg.DebuggedProcesses)
                {
                    processes.Add(new JObject { ["name"] = Path.GetFileName(p.Name), ["id"] = p.ProcessID });
                }
            }
            catch { /* no process - keep the result consistent rather than fail */ }

            string lastReason;
            string lastTime;
            // The recorded reason and time are copied under the lock so they form one consistent
            // pair.
            lock (_lock) { lastReason = _lastBreakReason; lastTime = Iso(_lastBreakTime); }

            var status = new JObject
            {
                ["mode"] = DebugMode(),
                ["processes"] = processes,
            };
            // Break reason, stack and diagnostics are only filled in while stopped; in other modes
            // only mode and processes are returned.
            if (dbg.CurrentMode == dbgDebugMode.dbgBreakMode)
            {
                // LastBreakReason can throw; fall back to the reason recorded earlier.
                string reason = null;
                // Strips the enum's prefix, so dbgEventReasonBreakpoint becomes Breakpoint.
                try { reason = dbg.LastBreakReason.ToString().Replace("dbgEventReason", ""); } catch { }

                status["break_reason"] = reason ?? lastReason;
                status["stopped_at"] = lastTime;

                var frames = new JArray();
                try
                {
                    var thread = dbg.CurrentThread;
                    if (thread != null)
                    {
                        status["thread"] = string.Format("{0} {1}", thread.ID, thread.Name);
                        // Frames come in the thread's own order and stop after maxFrames.
                        foreach (StackFrame f in thread.StackFrames)
                        {
                            if (frames.Count >= maxFrames) break;
                            var entry = new JObject
                            {
                                ["function"] = f.FunctionName,
                                ["module"] = f.Module,
                            };
                            // Only frames that expose StackFrame2 carry a file and line, and
                            // either read may fail without dropping the frame.
                            var f2 = f as StackFrame2;
                            if (f2 != null)
                            {
                                try { entry["file"] = f2.FileName; entry["line"] = f2.LineNumber; }
                                catch { }
                            }
                            frames.Add(entry);
                        }
                    }
                }
                catch (Exception ex) { status["stack_error"] = ex.Message; }
                // Frames read before a failure are still returned alongside stack_error.
                status["stack"] = frames;

                try
                {
                    // The last few diagnostics among the debug pane's final 80 lines.
                    var lines = ReadPaneLines("debug", out _, out _, firstLine: Math.Max(0, PaneLineCountOf("debug") - 80));
                    // Reverse, Take(3), Reverse keeps the last three matches in log order: matches
                    // a, b, c, d give b, c, d.
                    var recent = new JArray(lines.Where(l => DiagnosticLine.IsMatch(l)).Reverse().Take(3).Reverse());
                    if (recent.Count > 0) status["recent_diagnostics"] = recent;
                }
                catch { }

                // The hint names other tools so the caller knows what can follow a stop.
                status["hint"] = "debug_continue to carry on (e.g. past an ensure), evaluate to inspect values, debug_stop to end.";
            }
            return status;
        }

        async Task<JToken> DebugStartAsync(JObject a)
        {
            // Starting without debugging is done through the IDE command and ignores the current
            // debug mode.
            var withoutDebugging = (bool?)a["without_debugging"] ?? false;

            await _jtf.SwitchToMainThreadAsync();
            if (withoutDebugging)
            {
                _dte.ExecuteCommand("Debug.StartWithoutDebugging");
                return new JObject { ["started"] = "without debugging" };
            }

            // Only design mode starts a session; Go with WaitForBreakOrEnd false returns at once
            // instead of blocking the UI thread until the program stops.
            if (_dte.Debugger.CurrentMode == dbgDebugMode.dbgDesignMode)
            {
                _dte.Debugger.Go(WaitForBreakOrEnd: false);
                return new JObject { ["started"] = "debugging" };
            }
            if (_dte.Debugger.CurrentMode == dbgDebugMode.dbgRunMode)
                return new JObject { ["already"] = "running under the debugger" };
            // The remaining case is break mode.
            return new JObject { ["already"] = "debugging, but stopped - use debug_continue" };
        }

        async Task<JToken> DebugContinueAsync()
        {
            await _jtf.SwitchToMainThreadAsync();
            // Continuing is only valid in break mode; other modes get the current mode and a note.
            if (_dte.Debugger.CurrentMode != dbgDebugMode.dbgBreakMode)
                return new JObject { ["mode"] = DebugMode(), ["note"] = "not stopped - nothing to continue" };
            _dte.Debugger.Go(WaitForBreakOrEnd: false);
            return new JObject { ["continued"] = true };
        }

        async Task<JToken> DebugBreakAsync()
        {
            await _jtf.SwitchToMainThreadAsync();
            if (_dte.Debugger.CurrentMode != dbgDebugMode.dbgRunMode)
                return new JObject { ["mode"] = DebugMode(), ["note"] = "not running under the debugger" };
            // Requests the break without waiting for it, so the reply does not tell whether the
            // debugger has stopped yet.
            _dte.Debugger.Break(WaitForBreakMode: false);
            return new JObject { ["break_requested"] = true };
        }

        async Task<JToken> DebugStopAsync(JObject a)
        {
            var detach = (bool?)a["detach"] ?? false;

            await _jtf.SwitchToMainThreadAsync();
            // Outside design mode, detach releases every debugged process while Stop ends the
            // session; neither waits for design mode.
            if (_dte.Debugger.CurrentMode == dbgDebugMode.dbgDesignMode)
                return new JObject { ["mode"] = "design", ["note"] = "not debugging" };

            if (detach) { _dte.Debugger.DetachAll(); return new JObject { ["detached"] = true }; }
            _dte.Debugger.Stop(WaitForDesignMode: false);
            return new JObject { ["stopped"] = true };
        }

        async Task<JToken> DebugAttachAsync(JObject a)
        {
            var name = (string)a["process_name"];
            int? pid = (int?)a["process_id"];
            // At least one of name and id is required; when both are given only the id is matched.
            if (string.IsNullOrEmpty(name) && pid == null)
                throw new ArgumentException("Give process_name or process_id.");

            await _jtf.SwitchToMainThreadAsync();
            var matches = new List<Process>();
            foreach (Process p in _dte.Debugger.LocalProcesses)
            {
                // Name matching compares the file name of each local process, ignoring case.
                if ((pid != null && p.ProcessID == pid.Value) ||
                    (pid == null && string.Equals(Path.GetFileName(p.Name), name, StringComparison.OrdinalIgnoreCase)))
                    matches.Add(p);
            }
            if (matches.Count == 0) throw new ArgumentException("No such process running.");
            // Several matches are returned as data with their names and ids rather than thrown, so
            // the caller can retry with process_id.
            if (matches.Count > 1)
            {
                var many = new JArray();
                foreach (var p in matches) many.Add(new JObject { ["name"] = p.Name, ["id"] = p.ProcessID });
                return new JObject { ["error"] = "Several processes match - pass process_id.", ["matches"] = many };
            }

            var target = matches[0];
            // Optional debug engine to attach with; empty lets Visual Studio choose.
            var engine = (string)a["engine"];

            // Already debugged? Then there is nothing left to do.
            var targetName = target.Name;
            // Name and id are copied here because they are used again in the background attach and
            // its log lines.
            var targetId = target.ProcessID;

            // In design mode nothing is being debugged, so the already-attached check is skipped.
            if (_dte.Debugger.CurrentMode != dbgDebugMode.dbgDesignMode)
                foreach (Process p in _dte.Debugger.DebuggedProcesses)
                    if (p.ProcessID == targetId)
                        return new JObject { ["already"] = "attached", ["id"] = targetId };

            // The attach is started but not awaited; its outcome reaches only _log, never this
            // call's result.
            _jtf.RunAsync(async () =>
            {
                // Let this call's reply go out before the COM call, which can show a dialog
                // box on the UI thread.
                await Task.Yield();
                // Yield first, then come back to the UI thread, where the automation calls below
                // must run.
                await _jtf.SwitchToMainThreadAsync();
                try
                {
                    if (!string.IsNullOrEmpty(engine))
                    {
                        // A named engine needs Process2; a process without it is attached with the
                        // default engine instead.
                        var p2 = target as Process2;
                        if (p2 != null) { p2.Attach2(engine); }
                        else { target.Attach(); }
                    }
                    else { target.Attach(); }
                    _log.Write("attached to " + Path.GetFileName(targetName) + " (" + targetId + ")");
                }
                catch (Exception ex)
                {
                    _log.Write("attach to " + targetId + " failed: " + ex.Message);
                }
            });

            // The reply is sent before the attach has finished or failed; engine shows "auto" when
            // Visual Studio picks the engine.
            return new JObject { ["attaching"] = Path.GetFileName(targetName), ["id"] = targetId,
                                 ["engine"] = string.IsNullOrEmpty(engine) ? "auto" : engine,
                                 ["hint"] = "Call debug_wait until='run' (it reports failures in the Claude MCP pane); Visual Studio may be busy until the attach finishes." };
        }
    }
}
