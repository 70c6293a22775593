using System;
using System.IO;
using System.Linq;
using Devenv;
using Newtonsoft.Json.Linq;

namespace VsMcp.Tests
{
    /// The devenv stand-in started in this process on a copy of the Calc sample, as Visual Studio
    /// loads the extension; a client holding the solution's lease; the solution built once.
    public sealed class HostFixture : IDisposable
    {
        public readonly string Dir = Samples.Copy("Calc");
        internal readonly DevenvHost Host;
        internal readonly Mcp Client;
        public readonly int Port;

        public HostFixture()
        {
            Host = DevenvHost.Start(Path.Combine(Dir, "Calc.sln"));
            Port = PortOf(Environment.ProcessId);
            Client = new Mcp(Port);
            Client.Lease = (string)Client.Call("claim_solution", new { owner = "tests" })["lease"];
            Client.Call("build", new { timeout_seconds = 240 });
        }

        public string Solution => Path.Combine(Dir, "Calc.sln");

        /// The port a process registered in the instance folder.
        internal static int PortOf(int processId) => Directory.GetFiles(InstanceRegistry.Dir, "*.json")
            .Select(f => JObject.Parse(File.ReadAllText(f))).Where(j => (int)j["process_id"] == processId)
            .Select(j => (int)j["port"]).Single();

        public void Dispose()
        {
            Host.Dispose();
        }
    }
}
