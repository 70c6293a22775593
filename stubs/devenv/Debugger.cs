/*
 * Runs the startup project's output, through its apphost or through dotnet run, or takes over a
 * running process, and pauses and resumes it with SIGSTOP and SIGCONT sent through libc's kill.
 * Every mode change goes through Enter, which records the break reason, drops the process and
 * thread on design mode and raises the matching debugger event. CurrentMode also notices a process
 * that has exited whenever it is read. Threads come from the process's /proc task entries, and
 * each thread has a single frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using EnvDTE;
using EnvDTE80;
using EnvDTE90;
using EnvDTE90a;
using DiagnosticsProcess = System.Diagnostics.Process;

namespace Devenv
{
    /// <summary>
    /// A plain debugger: it starts, attaches to, stops (SIGSTOP) and resumes (SIGCONT) real processes
    /// and follows their state, but reads no symbols, so frames have no source, locals or values.
    /// </summary>
    [Com(typeof(Debugger3))]
    sealed class VsDebugger
    {
        const int SIGCONT = 18, SIGSTOP = 19;
        [DllImport("libc", SetLastError = true)]
        static extern int kill(int pid, int sig);

        readonly Dte _dte;
        DiagnosticsProcess _process;
        bool _launched;
        dbgDebugMode _mode = dbgDebugMode.dbgDesignMode;
        VsThread _thread;
        VsFrame _frame;

        public VsDebugger(Dte dte) { _dte = dte; }

        public dbgDebugMode CurrentMode
        {
            get
            {
                if (_process != null && _mode != dbgDebugMode.dbgDesignMode && _process.HasExited) Ended(_process);
                return _mode;
            }
        }

        public dbgEventReason LastBreakReason { get; private set; } = dbgEventReason.dbgEventReasonNone;
        public VsBreakpoints Breakpoints { get; } = new VsBreakpoints();
        public VsExceptionGroups ExceptionGroups { get; } = new VsExceptionGroups();

        public VsProcesses DebuggedProcesses => new VsProcesses(CurrentMode == dbgDebugMode.dbgDesignMode
            ? new List<VsProcess>() : new List<VsProcess> { new VsProcess(this, _process) });

        public VsProcesses LocalProcesses => new VsProcesses(DiagnosticsProcess.GetProcesses().Select(p => new VsProcess(this, p)).ToList());

        public VsProgram CurrentProgram => CurrentMode == dbgDebugMode.dbgDesignMode ? null : new VsProgram(_process);

        public VsThread CurrentThread
        {
            get => CurrentMode == dbgDebugMode.dbgDesignMode ? null : _thread ??= CurrentProgram.Threads.Items.FirstOrDefault();
            set { _thread = value; _frame = null; }
        }

        public VsFrame CurrentStackFrame
        {
            get => CurrentThread == null ? null : _frame ??= CurrentThread.StackFrames.Items.FirstOrDefault();
            set => _frame = value;
        }

        /// <summary>Starts the startup project's program, under the debugger or not.</summary>
        internal void Start(bool debug)
        {
            string startup = (_dte.Solution.SolutionBuild.StartupProjects as object[])?.FirstOrDefault() as string
                ?? throw new COMException("No startup project.", unchecked((int)0x80004005));
            VsProject project = _dte.Solution.AllProjects().First(p => p.UniqueName == startup);
            string assembly = Path.Combine((string)project.Properties.Item("FullPath").Value,
                (string)project.ConfigurationManager.ActiveConfiguration.Properties.Item("OutputPath").Value,
                (string)project.Properties.Item("OutputFileName").Value);
            string apphost = Path.ChangeExtension(assembly, null);
            var psi = File.Exists(apphost) ? new ProcessStartInfo(apphost) : new ProcessStartInfo("dotnet") { ArgumentList = { "run", "--no-build", "--project", project.FullName } };
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            psi.WorkingDirectory = Path.GetDirectoryName(project.FullName);
            var process = new DiagnosticsProcess { StartInfo = psi, EnableRaisingEvents = true };
            VsPane pane = _dte.Pane(VsPanes.DebugGuid);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) pane.OutputString(e.Data + "\n"); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) pane.OutputString(e.Data + "\n"); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (!debug) return;
            process.Exited += (s, e) => DevenvHost.UiThread.Post(_ => Ended(process), null);
            Debug(process, true, dbgEventReason.dbgEventReasonLaunchProgram);
        }

        internal void Attach(DiagnosticsProcess process)
        {
            if (_mode != dbgDebugMode.dbgDesignMode) Stop(false);
            Debug(process, false, dbgEventReason.dbgEventReasonAttachProgram);
        }

        void Debug(DiagnosticsProcess process, bool launched, dbgEventReason reason)
        {
            _process = process;
            _launched = launched;
            _thread = null;
            Enter(dbgDebugMode.dbgRunMode, reason);
        }

        /// <summary>
        /// waitForBreakOrEnd is ignored and Go returns at once, whereas the Visual Studio debugger,
        /// given true, waits for break or design mode before returning.
        /// </summary>
        public void Go(bool waitForBreakOrEnd)
        {
            if (CurrentMode == dbgDebugMode.dbgDesignMode) Start(true);
            else if (_mode == dbgDebugMode.dbgBreakMode) Resume(dbgEventReason.dbgEventReasonGo);
        }

        public void Break(bool waitForBreakMode)
        {
            if (CurrentMode != dbgDebugMode.dbgRunMode) return;
            kill(_process.Id, SIGSTOP);
            Enter(dbgDebugMode.dbgBreakMode, dbgEventReason.dbgEventReasonUserBreak);
        }

        /// <summary>
        /// All three steps behave the same and ignore the wait flag, so they return while the
        /// process still runs. In Visual Studio they step by source line and, given true, wait for
        /// the step to finish.
        /// </summary>
        public void StepInto(bool waitForBreakOrEnd) => Step();
        public void StepOver(bool waitForBreakOrEnd) => Step();
        public void StepOut(bool waitForBreakOrEnd) => Step();

        /// <summary>Without symbols a step runs the program briefly and breaks again.</summary>
        void Step()
        {
            if (CurrentMode != dbgDebugMode.dbgBreakMode) return;
            Resume(dbgEventReason.dbgEventReasonStep);
            System.Threading.Tasks.Task.Delay(200).ContinueWith(_ => DevenvHost.UiThread.Post(__ =>
            {
                if (_mode != dbgDebugMode.dbgRunMode) return;
                kill(_process.Id, SIGSTOP);
                Enter(dbgDebugMode.dbgBreakMode, dbgEventReason.dbgEventReasonStep);
            }, null));
        }

        void Resume(dbgEventReason reason)
        {
            kill(_process.Id, SIGCONT);
            _thread = null;
            Enter(dbgDebugMode.dbgRunMode, reason);
        }

        /// <summary>Ends the session: a launched process is ended, an attached one keeps running.</summary>
        public void Stop(bool waitForDesignMode)
        {
            if (CurrentMode == dbgDebugMode.dbgDesignMode) return;
            if (_launched) { try { _process.Kill(entireProcessTree: true); } catch (Exception) { } }
            else kill(_process.Id, SIGCONT);
            Enter(dbgDebugMode.dbgDesignMode, dbgEventReason.dbgEventReasonStopDebugging);
        }

        public void DetachAll()
        {
            if (CurrentMode == dbgDebugMode.dbgDesignMode) return;
            kill(_process.Id, SIGCONT);
            Enter(dbgDebugMode.dbgDesignMode, dbgEventReason.dbgEventReasonDetachProgram);
        }

        void Ended(DiagnosticsProcess process)
        {
            if (process == _process && _mode != dbgDebugMode.dbgDesignMode)
                Enter(dbgDebugMode.dbgDesignMode, dbgEventReason.dbgEventReasonEndProgram);
        }

        void Enter(dbgDebugMode mode, dbgEventReason reason)
        {
            _mode = mode;
            if (mode == dbgDebugMode.dbgBreakMode) LastBreakReason = reason;
            if (mode == dbgDebugMode.dbgDesignMode) { _process = null; _thread = null; }
            VsDebuggerEvents events = _dte.Events.DebuggerEvents;
            if (mode == dbgDebugMode.dbgRunMode) events.Run(reason);
            else if (mode == dbgDebugMode.dbgBreakMode) events.Break(reason);
            else events.Design(reason);
        }

        /// <summary>A debugger without symbols cannot evaluate anything.</summary>
        public VsExpression GetExpression(string expressionText, bool useAutoExpandRules, int timeout) =>
            new VsExpression(expressionText, "'" + expressionText + "' cannot be evaluated: no symbols are loaded for the current frame.");
    }

    [Com(typeof(Processes))]
    sealed class VsProcesses : VsCollection<VsProcess>
    {
        public VsProcesses(List<VsProcess> items) : base(items) { }
    }

    [Com(typeof(Process2))]
    sealed class VsProcess
    {
        readonly VsDebugger _debugger;
        readonly DiagnosticsProcess _process;

        public VsProcess(VsDebugger debugger, DiagnosticsProcess process) { _debugger = debugger; _process = process; }

        public int ProcessID => _process.Id;

        /// <summary>The executable's path, as the OS tells it.</summary>
        public string Name
        {
            get
            {
                try { return _process.MainModule?.FileName ?? _process.ProcessName; }
                catch (Exception) { return _process.ProcessName; }
            }
        }

        public void Attach() => _debugger.Attach(_process);
        public void Attach2(object engines) => _debugger.Attach(_process);
    }

    [Com(typeof(EnvDTE.Program))]
    sealed class VsProgram
    {
        readonly DiagnosticsProcess _process;
        public VsProgram(DiagnosticsProcess process) { _process = process; }
        public string Name => _process.ProcessName;
        public VsThreads Threads => new VsThreads(Directory.GetDirectories("/proc/" + _process.Id + "/task")
            .Select(d => new VsThread(_process, int.Parse(Path.GetFileName(d)))).OrderBy(t => t.ID).ToList());
    }

    [Com(typeof(Threads))]
    sealed class VsThreads : VsCollection<VsThread>
    {
        public VsThreads(List<VsThread> items) : base(items) { }
    }

    /// <summary>An OS thread of the debugged process, named and placed from /proc.</summary>
    [Com(typeof(EnvDTE.Thread))]
    sealed class VsThread
    {
        readonly DiagnosticsProcess _process;

        public VsThread(DiagnosticsProcess process, int id) { _process = process; ID = id; }

        public int ID { get; }
        public string Name => Read("comm");
        public string Location => Read("wchan") is string w && w.Length > 0 && w != "0" ? w : "[External Code]";
        /// <summary>
        /// Always false, since this stub has no way to freeze a thread, while Visual Studio reports
        /// frozen threads.
        /// </summary>
        public bool IsFrozen => false;
        public VsFrames StackFrames => new VsFrames(new List<VsFrame> { new VsFrame(Location, ModuleName()) });

        string Read(string file)
        {
            try { return File.ReadAllText($"/proc/{_process.Id}/task/{ID}/{file}").Trim(); }
            catch (Exception) { return null; }
        }

        string ModuleName()
        {
            try { return Path.GetFileName(_process.MainModule?.FileName); }
            catch (Exception) { return _process.ProcessName; }
        }
    }

    [Com(typeof(StackFrames))]
    sealed class VsFrames : VsCollection<VsFrame>
    {
        public VsFrames(List<VsFrame> items) : base(items) { }
    }

    [Com(typeof(StackFrame2))]
    sealed class VsFrame
    {
        public VsFrame(string function, string module) { FunctionName = function; Module = module; }
        public string FunctionName { get; }
        public string Module { get; }
        public string FileName => throw NoSymbols();
        public uint LineNumber => throw NoSymbols();
        public VsExpressions Locals => new VsExpressions();
        public VsExpressions Arguments => new VsExpressions();
        static COMException NoSymbols() => new COMException("No symbols are loaded for " + "this frame.", unchecked((int)0x80004005));
    }

    [Com(typeof(Expressions))]
    sealed class VsExpressions : VsCollection<VsExpression>
    {
    }

    [Com(typeof(Expression))]
    sealed class VsExpression
    {
        public VsExpression(string name, string value) { Name = name; Value = value; }
        public string Name { get; }
        public string Type => "";
        public string Value { get; }
        public bool IsValidValue => false;
        public VsExpressions DataMembers => new VsExpressions();
    }

    [Com(typeof(Breakpoints))]
    sealed class VsBreakpoints : VsCollection<VsBreakpoint>
    {
        /// <summary>
        /// Only records the breakpoint, keeping function, file, line and condition and ignoring the
        /// other arguments, and returns the whole collection. Nothing binds it, so the process
        /// never stops there, whereas Visual Studio binds it and returns only the breakpoints it
        /// created.
        /// </summary>
        public VsBreakpoints Add(string function, string file, int line, int column, string condition, dbgBreakpointConditionType conditionType,
            string language, string data, int dataCount, string address, int hitCount, dbgHitCountType hitCountType)
        {
            Items.Add(new VsBreakpoint(this, function, file, line, condition));
            return this;
        }
    }

    [Com(typeof(Breakpoint))]
    sealed class VsBreakpoint
    {
        readonly VsBreakpoints _owner;

        public VsBreakpoint(VsBreakpoints owner, string function, string file, int line, string condition)
        {
            _owner = owner;
            FunctionName = function;
            File = file;
            FileLine = line;
            Condition = condition;
        }

        public string FunctionName { get; }
        public string File { get; }
        public int FileLine { get; }
        public string Condition { get; }
        public bool Enabled { get; set; } = true;
        public void Delete() => _owner.Items.Remove(this);
    }

    /// <summary>The exception groups Visual Studio lists; the CLR group holds the runtime's exception types.</summary>
    [Com(typeof(ExceptionGroups))]
    sealed class VsExceptionGroups : VsCollection<VsExceptionSettings>
    {
        public VsExceptionGroups() : base(new[]
        {
            "C++ Exceptions", "Common Language Runtime Exceptions", "GPU Memory Access Exceptions", "Java Exceptions",
            "JavaScript Runtime Exceptions", "Managed Debugging Assistants", "Win32 Exceptions",
        }.Select(n => new VsExceptionSettings(n)).ToList())
        {
            Items[1].Items.AddRange(typeof(object).Assembly.GetExportedTypes()
                .Where(t => typeof(Exception).IsAssignableFrom(t)).Select(t => new VsExceptionSetting(t.FullName)).OrderBy(s => s.Name));
        }
    }

    [Com(typeof(ExceptionSettings))]
    sealed class VsExceptionSettings : VsCollection<VsExceptionSetting>
    {
        public VsExceptionSettings(string name) { Name = name; }
        public string Name { get; }

        /// <summary>
        /// The code argument is ignored, and BreakWhenThrown settings here never affect the
        /// debugged process, unlike in Visual Studio.
        /// </summary>
        public VsExceptionSetting NewException(string name, uint code)
        {
            var setting = new VsExceptionSetting(name);
            Items.Add(setting);
            return setting;
        }

        public void SetBreakWhenThrown(bool breakWhenThrown, VsExceptionSetting setting) => setting.BreakWhenThrown = breakWhenThrown;
    }

    [Com(typeof(ExceptionSetting))]
    sealed class VsExceptionSetting
    {
        public VsExceptionSetting(string name) { Name = name; }
        public string Name { get; }
        public bool BreakWhenThrown { get; set; }
    }
}
