/*
 * Loads in the background when Visual Studio starts, with or without a solution, and on the main
 * thread builds the log and VsTools over the DTE automation object. It then starts an McpServer on
 * the first free loopback port from a base port and, on success, records that port in an
 * InstanceRegistry. Dispose removes the registry before stopping the server.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Task = System.Threading.Tasks.Task;

namespace VsMcp
{
    /// <summary>
    /// One MCP HTTP server per Visual Studio process. Each instance binds its own port and
    /// registers it, so any number of Visual Studio instances can run at once with their
    /// MCP servers side by side.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [Guid(PackageGuidString)]
    [ProvideAutoLoad(UIContextGuids80.NoSolution, PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideAutoLoad(UIContextGuids80.SolutionExists, PackageAutoLoadFlags.BackgroundLoad)]
    public sealed class VsMcpPackage : AsyncPackage
    {
        public const string PackageGuidString = "8f48694d-cd66-469e-a01c-65e6ead12783";
        /// <summary>
        /// Number of consecutive ports tried, so at most 25 instances get a server; base 8765
        /// covers 8765 to 8789.
        /// </summary>
        public const int MaxInstances = 25;

        private McpServer _server;
        private VsTools _tools;
        private InstanceRegistry _registry;

        protected override async Task InitializeAsync(CancellationToken cancellationToken,
            IProgress<ServiceProgressData> progress)
        {
            // The DTE service is requested and used on the UI thread.
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            var dte = (DTE2)await GetServiceAsync(typeof(EnvDTE.DTE));
            // Without DTE no log, tools or server are created.
            if (dte == null)
                return;

            var log = new Log(JoinableTaskFactory, dte);
            _tools = new VsTools(JoinableTaskFactory, dte, log);

            // Default base port. VSMCP_PORT overrides it only when it parses to a value from 1024
            // to 65535; any other value is logged and ignored.
            int basePort = 8765;
            string envPort = Environment.GetEnvironmentVariable("VSMCP_PORT");
            if (!string.IsNullOrEmpty(envPort))
            {
                int parsed;
                if (int.TryParse(envPort, out parsed) && parsed >= 1024 && parsed <= 65535)
                    basePort = parsed;
                else
                    log.Write("Ignoring VSMCP_PORT='" + envPort + "' (must be 1024-65535); using " + basePort);
            }

            _server = new McpServer(_tools, log);
            // VsTools receives the token, the base port and the bound port, which is 0 when no
            // port could be bound.
            _tools.Token = _server.Token;
            _tools.BasePort = basePort;
            int port = _server.Start(basePort, MaxInstances);
            _tools.Port = port;

            if (port > 0)
            {
                log.Write("MCP server listening on http://127.0.0.1:" + port + "/mcp (process " +
                          Process.GetCurrentProcess().Id + ")");
                // Registered only after a successful bind.
                _registry = new InstanceRegistry(dte, port, log);
            }
            else
            {
                log.Write("MCP server could not bind a port in " + basePort + "-" +
                          (basePort + MaxInstances - 1));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The registry is disposed before the server, and both fields are nulled so a
                // second Dispose does nothing.
                _registry?.Dispose();
                _registry = null;
                _server?.Dispose();
                _server = null;
            }

            base.Dispose(disposing);
        }
    }
}
