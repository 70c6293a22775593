/*
 * Holds the automation root and wires the solution, debugger, events, output panes, Error List and
 * open documents from Dte. ExecuteCommand maps a few command names onto those objects. Panes
 * collect text under a lock, and points address that text by offset, with lines and columns
 * counted from 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using EnvDTE;
using EnvDTE80;

namespace Devenv
{
    /// <summary>The IDE's automation root.</summary>
    [Com(typeof(DTE2))]
    sealed class Dte
    {
        const int E_FAIL = unchecked((int)0x80004005);
        readonly Action _exit;

        public Dte(Action exit)
        {
            _exit = exit;
            Solution = new VsSolution(this);
            Debugger = new VsDebugger(this);
        }

        /// <summary>
        /// Fixed values, not read from any installation.
        /// </summary>
        public string Edition => "Stand-in";
        public string Version => "17.0";
        public string FullName => Path.Combine(Path.GetDirectoryName(typeof(Dte).Assembly.Location), "devenv");
        public VsSolution Solution { get; }
        public VsDebugger Debugger { get; }
        public VsEvents Events { get; } = new VsEvents();
        public VsToolWindows ToolWindows { get; } = new VsToolWindows();
        public VsDocuments Documents { get; } = new VsDocuments();
        public VsDocument ActiveDocument => Documents.Active;
        public VsItemOperations ItemOperations => new VsItemOperations(Documents);

        internal VsPane Pane(string guid) => ToolWindows.OutputWindow.OutputWindowPanes.Items.First(p => p.Guid == guid);

        public void ExecuteCommand(string name, string args)
        {
            switch (name)
            {
                case "File.SaveAll":
                    var unsaved = Documents.Items.Where(d => !d.Saved).ToList();
                    if (unsaved.Count == 0) throw new COMException("Command \"File.SaveAll\" is not available.", E_FAIL);
                    foreach (VsDocument d in unsaved) d.Save("");
                    break;
                case "File.Exit":
                    _exit();
                    break;
                case "Build.Cancel":
                    if (!Solution.SolutionBuild.Cancel()) throw new COMException("Command \"Build.Cancel\" is not available.", E_FAIL);
                    break;
                case "Build.RebuildSolution":
                    Solution.SolutionBuild.Rebuild();
                    break;
                case "Debug.StartWithoutDebugging":
                    Debugger.Start(false);
                    break;
                // Only the five commands above are known, and any other name fails as not valid,
                // even names Visual Studio accepts.
                default:
                    throw new COMException("Command \"" + name + "\" is not valid.", E_FAIL);
            }
        }
    }

    [Com(typeof(Events))]
    sealed class VsEvents
    {
        public VsBuildEvents BuildEvents { get; } = new VsBuildEvents();
        public VsSolutionEvents SolutionEvents { get; } = new VsSolutionEvents();
        public VsDebuggerEvents DebuggerEvents { get; } = new VsDebuggerEvents();
    }

    [Com(typeof(BuildEvents))]
    sealed class VsBuildEvents
    {
        public event _dispBuildEvents_OnBuildBeginEventHandler OnBuildBegin;
        public event _dispBuildEvents_OnBuildDoneEventHandler OnBuildDone;
        internal void Begin(vsBuildScope scope, vsBuildAction action) => OnBuildBegin?.Invoke(scope, action);
        internal void Done(vsBuildScope scope, vsBuildAction action) => OnBuildDone?.Invoke(scope, action);
    }

    [Com(typeof(SolutionEvents))]
    sealed class VsSolutionEvents
    {
        public event _dispSolutionEvents_OpenedEventHandler Opened;
        public event _dispSolutionEvents_AfterClosingEventHandler AfterClosing;
        /// <summary>
        /// Renamed is never raised in this stub, unlike Visual Studio, which raises it when the
        /// solution is renamed.
        /// </summary>
        public event _dispSolutionEvents_RenamedEventHandler Renamed;
        internal void RaiseOpened() => Opened?.Invoke();
        internal void RaiseAfterClosing() => AfterClosing?.Invoke();
    }

    [Com(typeof(DebuggerEvents))]
    sealed class VsDebuggerEvents
    {
        public event _dispDebuggerEvents_OnEnterRunModeEventHandler OnEnterRunMode;
        public event _dispDebuggerEvents_OnEnterBreakModeEventHandler OnEnterBreakMode;
        public event _dispDebuggerEvents_OnEnterDesignModeEventHandler OnEnterDesignMode;
        internal void Run(dbgEventReason reason) => OnEnterRunMode?.Invoke(reason);
        internal void Design(dbgEventReason reason) => OnEnterDesignMode?.Invoke(reason);
        internal void Break(dbgEventReason reason)
        {
            // Any change a handler makes to action is ignored here, whereas in Visual Studio the
            // action it sets decides how execution continues.
            dbgExecutionAction action = dbgExecutionAction.dbgExecutionActionDefault;
            OnEnterBreakMode?.Invoke(reason, ref action);
        }
    }

    [Com(typeof(ToolWindows))]
    sealed class VsToolWindows
    {
        public VsOutputWindow OutputWindow { get; } = new VsOutputWindow();
        public VsErrorList ErrorList { get; } = new VsErrorList();
    }

    // ------------------------------------------------------------------ Output window

    [Com(typeof(OutputWindow))]
    sealed class VsOutputWindow
    {
        public VsPanes OutputWindowPanes { get; } = new VsPanes();
    }

    [Com(typeof(OutputWindowPanes))]
    sealed class VsPanes : VsCollection<VsPane>
    {
        internal const string BuildGuid = "{1BD8A850-02D1-11D1-BEE7-00A0C913D1F8}";
        internal const string DebugGuid = "{FC076020-078A-11D1-A7DF-00A0C9110051}";

        public VsPanes() : base(new List<VsPane> { new VsPane("Build", BuildGuid), new VsPane("Debug", DebugGuid) }) { }

        public VsPane Add(string name)
        {
            var pane = new VsPane(name, Guid.NewGuid().ToString("B").ToUpperInvariant());
            Items.Add(pane);
            return pane;
        }
    }

    [Com(typeof(OutputWindowPane))]
    sealed class VsPane
    {
        readonly StringBuilder _text = new StringBuilder();

        public VsPane(string name, string guid) { Name = name; Guid = guid; }

        public string Name { get; }
        public string Guid { get; }
        public VsTextDocument TextDocument => new VsTextDocument(this);

        internal string Text { get { lock (_text) return _text.ToString(); } }

        public void OutputString(string text) { lock (_text) _text.Append(text); }

        public void Clear() { lock (_text) _text.Clear(); }
    }

    [Com(typeof(TextDocument))]
    sealed class VsTextDocument
    {
        readonly VsPane _pane;
        public VsTextDocument(VsPane pane) { _pane = pane; }
        public VsPoint StartPoint => new VsPoint(_pane, 0);
        public VsPoint EndPoint => new VsPoint(_pane, _pane.Text.Length);
    }

    /// <summary>A place in a pane's text (a TextPoint, or an EditPoint that can move).</summary>
    [Com(typeof(EditPoint))]
    sealed class VsPoint
    {
        readonly VsPane _pane;
        int _offset;

        public VsPoint(VsPane pane, int offset) { _pane = pane; _offset = offset; }

        public int Line => _pane.Text.Take(_offset).Count(c => c == '\n') + 1;
        public int LineCharOffset => _offset - (_offset == 0 ? 0 : _pane.Text.LastIndexOf('\n', _offset - 1) + 1) + 1;

        public VsPoint CreateEditPoint() => new VsPoint(_pane, _offset);

        public void MoveToLineAndOffset(int line, int offset)
        {
            string text = _pane.Text;
            int at = 0;
            for (int l = 1; l < line && at < text.Length; l++)
            {
                int nl = text.IndexOf('\n', at);
                at = nl < 0 ? text.Length : nl + 1;
            }
            _offset = Math.Min(text.Length, at + offset - 1);
        }

        public string GetText(object pointOrCount)
        {
            string text = _pane.Text;
            int end = pointOrCount is VsPoint p ? p._offset : _offset + Convert.ToInt32(pointOrCount);
            int from = Math.Min(_offset, end), to = Math.Min(text.Length, Math.Max(_offset, end));
            return from >= to ? "" : text.Substring(from, to - from);
        }
    }

    // ------------------------------------------------------------------ Error List

    [Com(typeof(ErrorList))]
    sealed class VsErrorList
    {
        internal List<VsErrorItem> Items = new List<VsErrorItem>();

        public bool ShowErrors { get; set; } = true;
        public bool ShowWarnings { get; set; } = true;
        public bool ShowMessages { get; set; } = true;

        public VsErrorItems ErrorItems => new VsErrorItems(Items.Where(i =>
            i.ErrorLevel == vsBuildErrorLevel.vsBuildErrorLevelHigh ? ShowErrors :
            i.ErrorLevel == vsBuildErrorLevel.vsBuildErrorLevelMedium ? ShowWarnings : ShowMessages).ToList());
    }

    [Com(typeof(ErrorItems))]
    sealed class VsErrorItems
    {
        readonly List<VsErrorItem> _items;
        public VsErrorItems(List<VsErrorItem> items) { _items = items; }
        public int Count => _items.Count;
        public VsErrorItem Item(object index) => _items[Convert.ToInt32(index) - 1];
    }

    [Com(typeof(ErrorItem))]
    sealed class VsErrorItem
    {
        public vsBuildErrorLevel ErrorLevel { get; set; }
        public string Description { get; set; }
        public string FileName { get; set; }
        public int Line { get; set; }
        public int Column { get; set; }
        public string Project { get; set; }
    }

    // ------------------------------------------------------------------ documents

    [Com(typeof(Documents))]
    sealed class VsDocuments : VsCollection<VsDocument>
    {
        internal VsDocument Active;

        internal VsDocument OpenFile(string path)
        {
            string full = Path.GetFullPath(path);
            if (!File.Exists(full)) throw new COMException("The file '" + full + "' does not exist.", unchecked((int)0x80070002));
            VsDocument doc = Items.FirstOrDefault(d => d.FullName == full);
            if (doc == null) Items.Add(doc = new VsDocument(this, full));
            return Active = doc;
        }

        internal void Remove(VsDocument doc)
        {
            Items.Remove(doc);
            if (Active == doc) Active = Items.LastOrDefault();
        }
    }

    /// <summary>An open file: its text as loaded, written back on Save.</summary>
    [Com(typeof(Document))]
    sealed class VsDocument
    {
        readonly VsDocuments _owner;
        readonly VsSelection _selection = new VsSelection();
        internal string Text;

        public VsDocument(VsDocuments owner, string path)
        {
            _owner = owner;
            FullName = path;
            Text = File.ReadAllText(path);
        }

        public string FullName { get; }
        public bool Saved { get; set; } = true;
        public bool ReadOnly => (File.GetAttributes(FullName) & FileAttributes.ReadOnly) != 0;
        public object Selection => Com.As<TextSelection>(_selection);

        public vsSaveStatus Save(string fileName)
        {
            File.WriteAllText(FullName, Text);
            Saved = true;
            return vsSaveStatus.vsSaveSucceeded;
        }

        public void Close(vsSaveChanges save)
        {
            if (save == vsSaveChanges.vsSaveChangesYes && !Saved) Save("");
            _owner.Remove(this);
        }
    }

    [Com(typeof(TextSelection))]
    sealed class VsSelection
    {
        public VsCaret ActivePoint { get; } = new VsCaret();
        /// <summary>
        /// The select flag is ignored and only the caret line changes, whereas Visual Studio also
        /// selects the text when the flag is true.
        /// </summary>
        public void GotoLine(int line, bool select) => ActivePoint.Line = line;
    }

    [Com(typeof(VirtualPoint))]
    sealed class VsCaret
    {
        public int Line { get; set; } = 1;
    }

    [Com(typeof(ItemOperations))]
    sealed class VsItemOperations
    {
        readonly VsDocuments _documents;
        public VsItemOperations(VsDocuments documents) { _documents = documents; }
        /// <summary>
        /// viewKind is ignored, and the returned window carries only the file name as its caption.
        /// </summary>
        public VsWindow OpenFile(string fileName, string viewKind) => new VsWindow(Path.GetFileName(_documents.OpenFile(fileName).FullName));
    }

    [Com(typeof(Window))]
    sealed class VsWindow
    {
        public VsWindow(string caption) { Caption = caption; }
        public string Caption { get; }
    }
}
