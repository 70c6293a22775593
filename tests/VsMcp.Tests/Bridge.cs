using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace VsMcp.Tests
{
    /// Starts the programs the bridge works with, as their users start them, and ends them.
    sealed class Started : IDisposable
    {
        public readonly Process Process;

        Started(Process process) { Process = process; }

        /// A devenv window on a solution, once it has announced itself.
        public static Started Devenv(string solution, Action<ProcessStartInfo> edit = null)
        {
            var psi = new ProcessStartInfo(Programs.Devenv, solution) { RedirectStandardOutput = true };
            edit?.Invoke(psi);
            var started = new Started(Process.Start(psi));
            Until(() => InstanceFiles().Any(j => (int)j["process_id"] == started.Process.Id), "devenv announces itself");
            return started;
        }

        /// The bridge service, once it listens.
        public static Started Service(Action<ProcessStartInfo> edit = null)
        {
            var psi = new ProcessStartInfo(Programs.Bridge, "--service") { RedirectStandardError = true };
            edit?.Invoke(psi);
            var started = new Started(Process.Start(psi));
            Until(() => { try { using var t = new System.Net.Sockets.TcpClient("127.0.0.1", Mcp.BridgePort); return true; } catch { return false; } }, "the service listens");
            return started;
        }

        /// A token file that is there but cannot be read, because this process holds it locked, in
        /// an application-data folder of its own; edit starts a program on it without VSMCP_TOKEN.
        public static FileStream LockedTokenFile(out Action<ProcessStartInfo> edit)
        {
            string config = Directory.CreateTempSubdirectory().FullName;
            var file = new FileStream(Path.Combine(Directory.CreateDirectory(Path.Combine(config, "VsMcp")).FullName, "token.txt"), FileMode.Create, FileAccess.Write, FileShare.None);
            file.Write(System.Text.Encoding.ASCII.GetBytes(Mcp.Token));
            file.Flush();
            edit = psi => { psi.Environment["XDG_CONFIG_HOME"] = config; psi.Environment.Remove("VSMCP_TOKEN"); };
            return file;
        }

        /// Stops (STOP) or resumes (CONT) the process, as a busy window does not answer.
        public void Signal(string signal) => Process.Start("kill", $"-{signal} {Process.Id}").WaitForExit();

        public int Port => (int)InstanceFiles().Single(j => (int)j["process_id"] == Process.Id)["port"];

        public static JObject[] InstanceFiles() => Directory.Exists(InstanceRegistry.Dir)
            ? Directory.GetFiles(InstanceRegistry.Dir, "*.json").Select(f => { try { return JObject.Parse(File.ReadAllText(f)); } catch { return new JObject { ["process_id"] = 0 }; } }).ToArray()
            : new JObject[0];

        public static void Until(Func<bool> condition, string what, int seconds = 60)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(200))
                if (DateTime.Now > end) throw new TimeoutException("timed out waiting until " + what);
        }

        public void Dispose()
        {
            if (!Process.HasExited) { Process.Kill(true); Process.WaitForExit(5000); }
            Process.Dispose();
        }
    }
}
