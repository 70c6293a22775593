/*
 * Exposes Visual Studio automation through named tools. ListTools describes each tool as a JSON
 * schema object, and CallAsync maps a tool name and its argument object to an async handler that
 * returns a JSON result. The constructor subscribes to build and debugger events, and those
 * handlers record timestamps, reasons and counters in fields shared under one lock; the end of a
 * build also completes any waiter that was registered. Handlers that touch DTE objects switch to
 * the UI thread first, and the helpers that read DTE state throw if they are called off it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Thread = System.Threading.Thread;
using Task = System.Threading.Tasks.Task;

namespace VsMcp
{
    // The tools themselves. Everything that touches VS objects runs on the UI thread.
    sealed partial class VsTools
    {
        // Output pane GUIDs.
        const string BuildPaneGuid = "{1BD8A850-02D1-11D1-BEE7-00A0C913D1F8}";
        const string DebugPaneGuid = "{FC076020-078A-11D1-A7DF-00A0C9110051}";

        /// <summary>
        /// Used by the async handlers to hop onto the UI thread before touching any DTE object.
        /// </summary>
        readonly JoinableTaskFactory _jtf;
        /// <summary>
        /// Root automation object. Solution, build, debugger and event access all go through it,
        /// and all of it must happen on the UI thread.
        /// </summary>
        readonly DTE2 _dte;
        readonly Log _log;

        /// <summary>
        /// Guards the build and debugger tracking fields below. The event handlers write them and
        /// tool calls read them, so every access to those fields takes this lock.
        /// </summary>
        readonly object _lock = new object();

        // Build tracking
        readonly BuildEvents _buildEvents;
        /// <summary>
        /// A pending build waiter, or null. OnBuildDone takes it and clears it in one locked step,
        /// so a build end completes a given waiter at most once, and a later wait needs a fresh one
        /// stored here.
        /// </summary>
        TaskCompletionSource<bool> _buildDone;
        /// <summary>
        /// OnBuildBegin sets the start time and clears the end time. So a begin time with a null
        /// end means a build has started and its end has not been seen yet.
        /// </summary>
        DateTime? _buildBegan, _buildEnded;
        /// <summary>
        /// Short text for the last build that started, for example "vsBuildActionBuild
        /// vsBuildScopeSolution" becomes "Build Solution".
        /// </summary>
        string _buildWhat;

        // Debugger tracking
        readonly DebuggerEvents _debuggerEvents;
        /// <summary>
        /// Break reason with the enum prefix removed, for example "Breakpoint" or
        /// "ExceptionThrown".
        /// </summary>
        string _lastBreakReason;
        DateTime? _lastBreakTime;
        /// <summary>
        /// These counters only ever increase. A value that has grown since an earlier snapshot
        /// means at least one entry into that mode happened in between, even if the debugger is
        /// back in the same mode now.
        /// </summary>
        int _breakCount, _runCount, _designCount;
        /// <summary>
        /// Reason recorded on the last entry into design mode, which means the last time debugging
        /// ended.
        /// </summary>
        string _lastEndReason;

        /// <summary>
        /// 64 * 1024 * 1024 = 67,108,864 bytes. The L suffix makes the product a long.
        /// </summary>
        const long MaxFileRead = 64L * 1024 * 1024;
        Lease _lease;
        const int InstancePorts = 25;
        const int MaxTestOutputLines = 20000;
        TestRun _testRun;
        /// <summary>
        /// Exact name of the exception group as the debugger's exception settings list it.
        /// </summary>
        const string ClrExceptions = "Common Language Runtime Exceptions";

        // The port this instance is listening on and its bearer token.
        public int Port { get; set; }
        public string Token { get; set; }
        public int BasePort { get; set; } = 8765;

        /// <summary>
        /// Must be constructed on the UI thread, because it reads DTE event objects and subscribes
        /// five handlers to them.
        /// </summary>
        public VsTools(JoinableTaskFactory jtf, DTE2 dte, Log log)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            _jtf = jtf;
            _dte = dte;
            _log = log;

            // The events object is kept in a field. DTE event sources stop raising events once
            // their COM wrapper is no longer referenced and gets collected.
            _buildEvents = _dte.Events.BuildEvents;
            _buildEvents.OnBuildBegin += OnBuildBegin;
            _buildEvents.OnBuildDone += OnBuildDone;

            // Kept in a field for the same reason as the build events, so the three mode handlers
            // keep firing.
            _debuggerEvents = _dte.Events.DebuggerEvents;
            _debuggerEvents.OnEnterBreakMode += OnEnterBreakMode;
            _debuggerEvents.OnEnterRunMode += OnEnterRunMode;
            _debuggerEvents.OnEnterDesignMode += OnEnterDesignMode;
        }

        // ---------------------------------------------------------------- events

        void OnBuildBegin(vsBuildScope scope, vsBuildAction action)
        {
            lock (_lock)
            {
                // A new begin clears the previous end time. Until OnBuildDone runs, the tracked
                // state reads as "running".
                _buildBegan = DateTime.Now;
                _buildEnded = null;
                // The two enum values are interpolated, and then the type-name prefixes are
                // stripped from the text.
                _buildWhat = $"{action} {scope}".Replace("vsBuildAction", "").Replace("vsBuildScope", "");
            }
        }

        /// <summary>
        /// Records the end time and releases whoever waits on _buildDone. It does not look at
        /// success or failure.
        /// </summary>
        void OnBuildDone(vsBuildScope scope, vsBuildAction action)
        {
            TaskCompletionSource<bool> done;
            lock (_lock)
            {
                _buildEnded = DateTime.Now;
                done = _buildDone;
                // Clearing the field under the lock means a second build end cannot complete the
                // same waiter again.
                _buildDone = null;
            }
            // Completed outside the lock, so continuations that run synchronously on this thread
            // do not run while holding _lock. TrySetResult does not throw if the waiter was
            // already completed or cancelled.
            done?.TrySetResult(true);
        }

        /// <summary>
        /// The executionAction is left as it is, so Visual Studio keeps its default behaviour after
        /// the break.
        /// </summary>
        void OnEnterBreakMode(dbgEventReason reason, ref dbgExecutionAction executionAction)
        {
            lock (_lock)
            {
                // For example, dbgEventReasonBreakpoint is stored as "Breakpoint".
                _lastBreakReason = reason.ToString().Replace("dbgEventReason", "");
                _lastBreakTime = DateTime.Now;
                _breakCount++;
            }
        }

        void OnEnterRunMode(dbgEventReason reason)
        {
            // Only counted. Entering run mode carries no reason or timestamp here.
            lock (_lock) _runCount++;
        }

        void OnEnterDesignMode(dbgEventReason reason)
        {
            // Design mode means the session ended, so its reason is kept as the end reason with
            // the enum prefix removed.
            lock (_lock) { _designCount++; _lastEndReason = reason.ToString().Replace("dbgEventReason", ""); }
        }

        // ---------------------------------------------------------------- tool list

        // Tool schema helpers
        static JObject Prop(string type, string description, JToken defaultValue = null, JArray enumValues = null)
        {
            // Builds one JSON schema property. Callers pass ints, bools and strings as defaults
            // through JToken's implicit conversions.
            var p = new JObject { ["type"] = type, ["description"] = description };
            // A null default or enum is left out entirely, rather than written as a JSON null.
            if (defaultValue != null) p["default"] = defaultValue;
            if (enumValues != null) p["enum"] = enumValues;
            return p;
        }

        /// <summary>
        /// Wraps a tool's properties into an MCP-style entry with name, description and an object
        /// inputSchema. Any trailing strings become the required list.
        /// </summary>
        static JObject Tool(string name, string description, JObject properties = null, params string[] required)
        {
            // A missing property set becomes an empty object, so every schema carries a
            // "properties" key.
            var schema = new JObject { ["type"] = "object", ["properties"] = properties ?? new JObject() };
            // "required" appears only when names were passed. For example, the select_frame entry
            // passes "index", which gives "required": ["index"].
            if (required.Length > 0) schema["required"] = new JArray(required);
            return new JObject { ["name"] = name, ["description"] = description, ["inputSchema"] = schema };
        }

        /// <summary>
        /// Returns a new object on each call, so a caller can add keys to its copy without changing
        /// the others.
        /// </summary>
        static JObject LogWindowProps()
        {
            return new JObject
            {
                ["from_line"]    = Prop("integer", "First line to return (0-based). Omit for the last max_lines lines. To follow a running build, pass the next_line value from the previous call."),
                ["max_lines"]    = Prop("integer", "Maximum lines to return", 200),
                ["filter"]       = Prop("string",  "Only return lines matching this regular expression (case-insensitive)"),
                ["errors_only"]  = Prop("boolean", "Only return lines that look like errors (compiler, linker, MSBuild, UBT)", false),
            };
        }

        static JObject LogFileProps()
        {
            // Starts from the window-style log properties and adds "path", whose default "unreal"
            // is written into the schema.
            var p = LogWindowProps();
            p["path"] = Prop("string", "'unreal' (default) or an absolute log file path", "unreal");
            return p;
        }

        /// <summary>
        /// Builds the full tool catalogue on each call. The static entries come first, followed by
        /// those produced by the dedicated builder methods.
        /// </summary>
        public JArray ListTools()
        {
            // A separate copy from outputProps below, so adding "source" here does not leak into
            // get_output's schema.
            var logWindowProps = LogWindowProps();
            logWindowProps["source"] = Prop("string", "'build' = the Build pane of the Output window (default); 'ubt' = Unreal Build Tool's own log (%LOCALAPPDATA%\\UnrealBuildTool\\Log.txt); or an absolute path to any text log file", "build");

            var outputProps = LogWindowProps();
            // Adds "pane" only to get_output's copy, with "Debug" as the advertised default.
            outputProps["pane"]   = Prop("string", "Output window pane name, e.g. 'Debug', 'Build', 'Unreal Engine Log'. Leave empty to list the panes.", "Debug");

            return WithLeaseProps(new JArray
            {
                Tool("solution_info", "Which Visual Studio instance this is: open solution, projects, startup project, active configuration, build state and debugger state. Call this first."),

                Tool("build", "Build, rebuild or clean the solution (or build one project). By default waits for the build to finish and returns success/failure, errors and the end of the build log. With wait=false it returns immediately; wait for the result with build_wait, follow progress with get_build_log.",
                    new JObject
                    {
                        ["action"]          = Prop("string", "What to do", "build", new JArray("build", "rebuild", "clean")),
                        ["project"]         = Prop("string", "Project name or unique name to build on its own (action 'build' only). Omit for the whole solution."),
                        ["wait"]            = Prop("boolean", "Wait until the build finishes", true),
                        ["timeout_seconds"] = Prop("integer", "How long to wait when wait=true (the build keeps running after a timeout; then poll build_status). Max 280: MCP clients time out a call after ~60s by default and HTTP clients after 300s", 50),
                        ["stop_debugging"]  = Prop("boolean", "Stop the debugger first if a debug session is running (a build can't start while debugging)", false),
                        ["save_all"]        = Prop("boolean", "Save all open documents first", true),
                    }),

                Tool("build_status", "Is a build running, when it started/finished, and whether the last one succeeded."),

                Tool("build_cancel", "Cancel the running build."),

                Tool("get_build_log", "Read the log of the current or last compile. Works while a build is running: call repeatedly with from_line = next_line from the previous result to follow it.", logWindowProps),

                Tool("get_errors", "Errors (and optionally warnings) from the Error List, with file and line.",
                    new JObject
                    {
                        ["include_warnings"] = Prop("boolean", "Include warnings", true),
                        ["include_messages"] = Prop("boolean", "Include messages", false),
                        ["max"]              = Prop("integer", "Maximum items", 200),
                    }),

                Tool("get_output", "Read any pane of the Output window (Debug output, the Unreal Engine Log pane, source control ...). Empty pane lists the available panes.", outputProps),

                Tool("debug_state", "Debugger mode (design/run/break), why it stopped (breakpoint, exception, ensure ...), the debugged processes and, when stopped, the current call stack.",
                    new JObject { ["max_frames"] = Prop("integer", "Maximum call stack frames", 30) }),

                Tool("debug_start", "Start the startup project, with or without the debugger.",
                    new JObject { ["without_debugging"] = Prop("boolean", "Start without debugging (Ctrl+F5)", false) }),

                Tool("debug_continue", "Continue execution when the debugger is stopped (breakpoint, exception, ensure)."),

                Tool("debug_break", "Break into the debugger (Break All)."),

                Tool("debug_stop", "Stop debugging (terminates a launched process), or detach and leave it running.",
                    new JObject { ["detach"] = Prop("boolean", "Detach instead of stopping", false) }),

                Tool("debug_attach", "Attach the debugger to a running local process. Returns at once and attaches in the background (attaching to a big process such as UnrealEditor can keep Visual Studio busy for a while); follow with debug_wait until='run'.",
                    new JObject
                    {
                        ["process_name"] = Prop("string", "Executable name, e.g. UnrealEditor.exe"),
                        ["process_id"]   = Prop("integer", "Process id (instead of the name)"),
                        ["engine"]       = Prop("string", "Debug engine, e.g. 'Native' (C++ / Unreal - much faster than auto-detect), 'Managed (.NET Core, .NET 5+)', 'Managed (.NET Framework 4.x)'. Omit to let Visual Studio pick."),
                    }),

                Tool("debug_wait", "Wait (without blocking Visual Studio) until the debugger breaks, the program runs or ends, the mode changes, or a log line matching 'pattern' appears. Use after debug_start / debug_continue / debug_attach instead of sleeping. On a break it returns the debug_state too.",
                    new JObject
                    {
                        ["until"]           = Prop("string", "break = stops (breakpoint, exception, ensure); run = running under the debugger; design = debugging ended; change = any mode change (default); log = only the pattern", "change", new JArray("break", "run", "design", "change", "log")),
                        ["pattern"]         = Prop("string", "Also return when a new line matching this regular expression (case-insensitive) appears in 'source'"),
                        ["source"]          = Prop("string", "Where to watch for 'pattern': an Output pane name (default 'Debug'), 'unreal' (<project>\\Saved\\Logs\\<project>.log) or an absolute log file path", "Debug"),
                        ["timeout_seconds"] = Prop("integer", "Give up after this long (max 280)", 50),
                    }),

                Tool("get_locals", "Local variables and arguments of the current stack frame (debugger must be stopped). Change the frame with select_frame, the thread with threads.",
                    new JObject
                    {
                        ["depth"] = Prop("integer", "Also list members of structs/objects this many levels deep (0-2)", 0),
                        ["max"]   = Prop("integer", "Maximum variables per level", 100),
                    }),

                Tool("threads", "List the threads of the debugged program (debugger must be stopped), or make one current with thread_id; then debug_state / get_locals show that thread.",
                    new JObject
                    {
                        ["filter"]    = Prop("string", "Only threads whose name or location contains this text (case-insensitive)"),
                        ["thread_id"] = Prop("integer", "Make this thread the current one"),
                        ["max"]       = Prop("integer", "Maximum threads to list", 200),
                    }),

                Tool("select_frame", "Make a call stack frame of the current thread current (0 = top), so evaluate / get_locals work in that function.",
                    new JObject { ["index"] = Prop("integer", "Frame index as listed by debug_state") },
                    "index"),

                Tool("debug_step", "Step when stopped in the debugger.",
                    new JObject
                    {
                        ["kind"]            = Prop("string", "Step kind", "over", new JArray("over", "into", "out")),
                        ["timeout_seconds"] = Prop("integer", "How long to wait for the step to stop again (max 50). Visual Studio stays responsive meanwhile.", 10),
                    }),

                Tool("evaluate", "Evaluate an expression in the current stack frame (debugger must be stopped).",
                    new JObject { ["expression"] = Prop("string", "Expression, e.g. a variable name") },
                    "expression"),

                Tool("breakpoints", "List, add or remove source breakpoints.",
                    new JObject
                    {
                        ["action"]    = Prop("string", "What to do", "list", new JArray("list", "add", "remove", "remove_all")),
                        ["file"]      = Prop("string", "Source file (add/remove)"),
                        ["line"]      = Prop("integer", "Line number (add/remove)"),
                        ["condition"] = Prop("string", "Optional condition (add)"),
                    }),

                Tool("set_configuration", "Switch the active solution configuration and/or platform (e.g. 'Release', 'Development Editor' | 'Win64'). Without arguments lists them.",
                    new JObject
                    {
                        ["configuration"] = Prop("string", "Configuration name"),
                        ["platform"]      = Prop("string", "Platform name (keeps the current one when it exists for the configuration)"),
                    }),

                Tool("set_startup_project", "Make a project the startup project (what debug_start runs).",
                    new JObject { ["project"] = Prop("string", "Project name or unique name (see solution_info)") },
                    "project"),

                Tool("read_log", "Read a text log file: 'unreal' = the Unreal editor/game log of the open project (<project>\\Saved\\Logs\\<project>.log, fresh each session), or an absolute path. Without from_line returns the last max_lines (or last matching) lines.", LogFileProps()),

                Tool("open_solution", "Load a different solution (.sln/.slnx) in this Visual Studio instance, closing the current one first. Waits until the projects are loaded. The MCP server keeps running across the switch.",
                    new JObject
                    {
                        ["path"]            = Prop("string", "Absolute path of the .sln or .slnx file"),
                        ["save_current"]    = Prop("boolean", "Save modified documents in the current solution before closing it", true),
                        ["timeout_seconds"] = Prop("integer", "How long to wait for the projects to load (max 280)", 120),
                    },
                    "path"),

                Tool("close_solution", "Close the current solution (optionally saving first).",
                    new JObject { ["save"] = Prop("boolean", "Save modified documents first", true) }),

                Tool("open_file", "Open a file in the editor, optionally at a line.",
                    new JObject { ["path"] = Prop("string", "Absolute file path"), ["line"] = Prop("integer", "Line to go to") },
                    "path"),

                Tool("save_all", "Save all modified documents."),

                Tool("execute_command", "Run any Visual Studio command by name (e.g. 'Build.BuildSolution', 'Debug.Start', 'Edit.FormatDocument').",
                    new JObject { ["command"] = Prop("string", "Command name"), ["args"] = Prop("string", "Command arguments", "") },
                    "command"),

                BuildWaitTool(),
                ExceptionSettingsTool(),
                TestTool(),
                TestStatusTool(),
                DocumentsTool(),
                InstancesTool(),
                ClaimTool(),
                ReleaseTool(),
            });
        }

        // ---------------------------------------------------------------- dispatch

        public async Task<JToken> CallAsync(string name, JObject a)
        {
            // Dispatches on the exact, case-sensitive tool name. Each case awaits its handler and
            // returns that result directly.
            switch (name)
            {
                case "solution_info": return await SolutionInfoAsync();
                case "build": return await BuildAsync(a);
                case "build_status": return await BuildStatusAsync();
                // Cancelling is done by running the Build.Cancel command through the same path as
                // execute_command.
                case "build_cancel": return await CommandAsync("Build.Cancel", "");
                case "get_build_log": return await BuildLogAsync(a);
                case "get_errors": return await GetErrorsAsync(a);
                case "get_output": return await ReadOutputPaneAsync(a);
                case "debug_state": return await DebugStateAsync(a);
                case "debug_start": return await DebugStartAsync(a);
                case "debug_continue": return await DebugContinueAsync();
                case "debug_break": return await DebugBreakAsync();
                case "debug_stop": return await DebugStopAsync(a);
                case "debug_attach": return await DebugAttachAsync(a);
                case "debug_step": return await DebugStepAsync(a);
                case "debug_wait": return await DebugWaitAsync(a);
                case "get_locals": return await GetLocalsAsync(a);
                case "threads": return await ThreadsAsync(a);
                case "select_frame": return await SelectFrameAsync(a);
                case "set_configuration": return await SetConfigurationAsync(a);
                case "set_startup_project": return await SetStartupProjectAsync(a);
                case "read_log": return await ReadLogAsync(a);
                case "evaluate": return await EvaluateAsync(a);
                case "breakpoints": return await BreakpointsAsync(a);
                case "open_solution": return await OpenSolutionAsync(a);
                case "close_solution": return await CloseSolutionAsync(a);
                case "open_file": return await OpenFileAsync(a);
                case "save_all": return await SaveAllAsync();
                // The command name is cast straight from the argument object, and a missing "args"
                // becomes an empty string.
                case "execute_command": return await CommandAsync((string)a["command"], (string)a["args"] ?? "");
                case "build_wait": return await BuildWaitAsync(a);
                case "exception_settings": return await ExceptionSettingsAsync(a);
                case "run_tests": return await RunTestsAsync(a);
                case "test_status": return await TestStatusAsync(a);
                case "documents": return await DocumentsAsync(a);
                case "instances": return await InstancesAsync(a);
            }
            // Reached only when no case matched, so a name outside the switch fails with
            // ArgumentException instead of returning a result.
            throw new ArgumentException("Unknown tool: " + name);
        }

        // ---------------------------------------------------------------- helpers

        static string Iso(DateTime? t) => t == null ? null : ((DateTime)t).ToString("yyyy-MM-ddTHH:mm:ss");

        /// <summary>
        /// Maps the debugger mode to "break" or "run". Anything else, including design mode, is
        /// reported as "design".
        /// </summary>
        string DebugMode()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            switch (_dte.Debugger.CurrentMode)
            {
                case dbgDebugMode.dbgBreakMode: return "break";
                case dbgDebugMode.dbgRunMode: return "run";
                default: return "design";
            }
        }

        /// <summary>
        /// Maps the solution build state to "in_progress" or "done". Any other value is reported as
        /// "not_started".
        /// </summary>
        string BuildState()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            switch (_dte.Solution.SolutionBuild.BuildState)
            {
                case vsBuildState.vsBuildStateInProgress: return "in_progress";
                case vsBuildState.vsBuildStateDone: return "done";
                default: return "not_started";
            }
        }

        // ---------------------------------------------------------------- solution / build

        async Task<JToken> SolutionInfoAsync()
        {
            // Every DTE read below needs the UI thread. After this await, the rest of the method
            // runs there.
            await _jtf.SwitchToMainThreadAsync();
            var sol = _dte.Solution;
            var cfg = sol.SolutionBuild;

            var projects = new JArray();
            // Projects are listed only when a solution is open. Otherwise the array stays empty.
            if (sol.IsOpen)
                foreach (Project p in sol.Projects)
                    AddProjects(p, projects);

            var startups = new JArray();
            // StartupProjects is read as an object array. Anything else, null included, leaves the
            // list empty, and each entry is added as its string form.
            if (cfg.StartupProjects is object[] arr)
                foreach (var s in arr) startups.Add(s?.ToString());

            // The as cast yields null when the active configuration is not a
            // SolutionConfiguration2. The ?. reads then put null in both configuration and
            // platform.
            var ac = cfg.ActiveConfiguration as SolutionConfiguration2;

            // Both the build state and the debugger mode are read live from DTE here, not from the
            // tracked event fields.
            return new JObject
            {
                ["visual_studio"]   = _dte.Edition + " " + _dte.Version,
                ["process_id"]      = System.Diagnostics.Process.GetCurrentProcess().Id,
                ["mcp_port"]        = Port,
                ["solution"]        = sol.IsOpen ? sol.FullName : null,
                ["configuration"]   = ac?.Name,
                ["platform"]        = ac?.PlatformName,
                ["startup_projects"] = startups,
                ["projects"]        = projects,
                ["build_state"]     = BuildState(),
                ["debugger_mode"]   = DebugMode(),
            };
        }

        /// <summary>
        /// Flattens the project tree into name and unique_name pairs. Solution folders contribute
        /// only their nested projects, never an entry of their own.
        /// </summary>
        static void AddProjects(Project p, JArray into)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // A solution-folder item that is not a project has a null SubProject. This check ends
            // the recursion for it.
            if (p == null) return;

            // Solution folders: recurse into their children.
            if (p.Kind == ProjectKinds.vsProjectKindSolutionFolder)
            {
                foreach (ProjectItem pi in p.ProjectItems) AddProjects(pi.SubProject, into);
                return;
            }

            string unique = null;
            // Any exception while reading UniqueName leaves unique_name null, instead of failing
            // the whole listing.
            try { unique = p.UniqueName; } catch { }
            into.Add(new JObject { ["name"] = p.Name, ["unique_name"] = unique });
        }

        /// <summary>
        /// Returns the first project, in solution order, whose name or unique name equals the
        /// argument ignoring case. Returns null when none matches.
        /// </summary>
        Project FindProject(string nameOrUnique)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var found = new List<Project>();
            // Walks the same tree shape as AddProjects. It descends through solution folders and
            // tests only real projects.
            void Walk(Project p)
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                if (p == null) return;
                if (p.Kind == ProjectKinds.vsProjectKindSolutionFolder)
                {
                    foreach (ProjectItem pi in p.ProjectItems) Walk(pi.SubProject);
                    return;
                }
                string unique = null;
                // A project whose UniqueName throws can still match by its Name.
                try { unique = p.UniqueName; } catch { }
                // Both comparisons ignore case, so an argument "mygame" matches a project named
                // "MyGame". A null unique name simply fails its comparison.
                if (string.Equals(p.Name, nameOrUnique, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(unique, nameOrUnique, StringComparison.OrdinalIgnoreCase))
                    found.Add(p);
            }
            foreach (Project p in _dte.Solution.Projects) Walk(p);
            // All matches are collected, but only the first is returned. With duplicate names, the
            // earlier one in the solution wins.
            return found.FirstOrDefault();
        }
    }
}
