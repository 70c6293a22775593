/*
 * Keeps one JSON file per port in a shared folder, holding this Visual Studio instance's port,
 * process id, open solution, edition and extension version. The constructor must run on the UI
 * thread. It hooks Write to the solution opened, closed and renamed events and writes once
 * straight away, so the file exists from the start. Dispose unhooks those handlers and deletes the
 * file.
 */
using System;
using System.IO;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Process = System.Diagnostics.Process;

namespace VsMcp
{
    // One JSON file per VS instance under %LOCALAPPDATA%\VsMcp\instances\.
    internal sealed class InstanceRegistry : System.IDisposable
    {
        private readonly DTE2 _dte;
        private readonly Log _log;
        private readonly int _port;
        /// <summary>
        /// The file is named after the port, so instances on different ports get separate files,
        /// and a later instance on the same port overwrites the file.
        /// </summary>
        private readonly string _file;
        /// <summary>
        /// The same SolutionEvents object is held here so the constructor and Dispose attach and
        /// detach on one instance, and it stays referenced while the handlers must fire.
        /// </summary>
        private readonly SolutionEvents _events;

        public static string Dir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "VsMcp", "instances");
            }
        }

        public InstanceRegistry(DTE2 dte, int port, Log log)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            _dte = dte;
            _log = log;
            _port = port;
            _file = Path.Combine(Dir, port + ".json");
            _events = dte.Events.SolutionEvents;
            _events.Opened += Write;
            _events.AfterClosing += Write;
            _events.Renamed += OnRenamed;
            Write();
        }

        /// <summary>
        /// The old name is ignored; the file is rebuilt from the solution's current state.
        /// </summary>
        private void OnRenamed(string oldName) { Write(); }

        private void Write()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Write runs from event handlers as well as the constructor, so failures such as a
            // locked file are logged rather than thrown.
            try
            {
                Directory.CreateDirectory(Dir);
                // solution is JSON null when no solution is open; version keeps major.minor.build;
                // updated is local time in sortable form.
                JObject j = new JObject
                {
                    ["port"] = _port,
                    ["process_id"] = Process.GetCurrentProcess().Id,
                    ["solution"] = _dte.Solution.IsOpen ? _dte.Solution.FullName : null,
                    ["visual_studio"] = _dte.Edition + " " + _dte.Version,
                    ["version"] = typeof(InstanceRegistry).Assembly.GetName().Version.ToString(3),
                    ["updated"] = DateTime.Now.ToString("s"),
                };
                System.IO.File.WriteAllText(_file, j.ToString(Formatting.Indented));
            }
            catch (Exception e) { _log.Write("could not write " + _file + ": " + e.Message); }
        }

        public void Dispose()
        {
            // Each cleanup step swallows its own exceptions, so the file is still deleted even if
            // unhooking the events fails.
            try
            {
                _events.Opened -= Write;
                _events.AfterClosing -= Write;
                _events.Renamed -= OnRenamed;
            }
            catch (Exception) { }
            try { if (System.IO.File.Exists(_file)) System.IO.File.Delete(_file); } catch (Exception) { }
        }
    }
}
