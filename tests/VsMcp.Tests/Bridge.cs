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
        public static Started Devenv(string solution)
        {
            var started = new Started(Process.Start(new ProcessStartInfo(Programs.Devenv, solution) { RedirectStandardOutput = true }));
            Until(() => InstanceFiles().Any(j => (int)j["process_id"] == started.Process.Id), "devenv announces itself");
            return started;
        }

        /// The bridge service, once it listens.
        public static Started Service()
        {
            var started = new Started(Process.Start(new ProcessStartInfo(Programs.Bridge, "--service") { RedirectStandardError = true }));
            Until(() => { try { using var t = new System.Net.Sockets.TcpClient("127.0.0.1", Mcp.BridgePort); return true; } catch { return false; } }, "the service listens");
            return started;
        }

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
