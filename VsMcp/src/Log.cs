/*
 * Appends time-stamped lines to a named Output window pane, looking the pane up by name on first
 * use, creating it if absent, and caching it in _pane. Write formats the line immediately, then
 * queues the pane work onto the main thread without waiting for it, and any failure there is
 * dropped.
 */
using System;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Threading;

namespace VsMcp
{
    // Writes into a visible Output window pane, so it can be watched live.
    internal sealed class Log
    {
        private readonly JoinableTaskFactory _jtf;
        private readonly DTE2 _dte;
        private OutputWindowPane _pane;

        public Log(JoinableTaskFactory jtf, DTE2 dte) { _jtf = jtf; _dte = dte; }

        public void Write(string message)
        {
            // The timestamp is taken when Write is called, not when the queued output runs.
            string line = string.Format("[{0:HH:mm:ss}] {1}", DateTime.Now, message);
            _jtf.RunAsync(async delegate
            {
                await _jtf.SwitchToMainThreadAsync();
                try
                {
                    if (_pane == null)
                    {
                        OutputWindowPanes panes = _dte.ToolWindows.OutputWindow.OutputWindowPanes;
                        foreach (OutputWindowPane p in panes)
                            if (p.Name == "Claude MCP") _pane = p;
                        if (_pane == null)
                            _pane = panes.Add("Claude MCP");
                    }
                    _pane.OutputString(line + Environment.NewLine);
                }
                catch (Exception) { }
            });
        }
    }
}
