using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;

namespace VsMcpBridge
{
    static class Program
    {
        public static readonly string Version = typeof(Program).Assembly.GetName().Version.ToString(3);
        public static readonly string ExePath = typeof(Program).Assembly.Location;

        // Log destination: null writes to stderr; otherwise appended to this file, rotated to .old
        // once it passes 2 MB.
        public static string LogFile;
        private static readonly object LogLock = new object();
        public static void Log(string message)
        {
            var line = string.Format("[VsMcpBridge {0:HH:mm:ss}] {1}", DateTime.Now, message);
            // The lock serialises rotation and appends across threads; every exception is
            // swallowed so logging can never fail the caller.
            lock (LogLock) try
            {
                if (LogFile == null) { Console.Error.WriteLine(line); Console.Error.Flush(); return; }
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                // Rotation happens before the append, so the line that crosses 2 MB still lands in
                // the old file and the next call moves it to .old, overwriting any earlier .old.
                if (File.Exists(LogFile) && new FileInfo(LogFile).Length > 2 * 1024 * 1024)
                { File.Copy(LogFile, LogFile + ".old", true); File.Delete(LogFile); }
                File.AppendAllText(LogFile, line + Environment.NewLine);
            }
            catch (Exception) { }
        }

        // --version = print the version.
        // --license = licence status/registration (VsMcpBridge --license [key...]).
        // --service = long-running background service mode.
        // --list = list the sessions the service knows about.
        // Anything else = MCP connector mode.
        static int Main(string[] args)
        {
            // --version wins over every other flag because it is checked first.
            if (args.Contains("--version"))
            {
                Console.WriteLine(Version);
                return 0;
            }
            // --license [key...] reads its own arguments, and can be a whole pasted licence e-mail as
            // separate words: it must run before the plain-Contains checks below
            var li = Array.IndexOf(args, "--license");
            // Everything after --license goes to Cli, so words that happen to read like other
            // flags are treated as key text.
            if (li >= 0) return Licensing.Cli(args.Skip(li + 1).ToArray());
            if (args.Contains("--service"))
                return Service.Run();
            if (args.Contains("--list"))
                return List();
            return Connector.Run();
        }

        // The folders describing a connecting MCP client: explicit VSMCP_WORKDIR first, then the
        // roots the client announces, else its working directory - unless that is the Windows
        // folder, which is never sent as a project.
        public static List<string> SessionFolders(IEnumerable<string> roots = null)
        {
            var folders = new List<string>();
            var env = Environment.GetEnvironmentVariable("VSMCP_WORKDIR");
            if (!string.IsNullOrWhiteSpace(env))
                folders.AddRange(env.Split(';').Where(s => s.Trim().Length > 0));
            var fromClient = roots?.Where(r => !string.IsNullOrWhiteSpace(r)).ToList();
            // Client roots suppress the working-directory fallback; VSMCP_WORKDIR entries are
            // added either way, ahead of both.
            if (fromClient != null && fromClient.Count > 0)
                folders.AddRange(fromClient);
            else if (!IsWindowsFolder(Environment.CurrentDirectory))
                folders.Add(Environment.CurrentDirectory);
            return folders;
        }

        static bool IsWindowsFolder(string path)
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\');
            var p = path.TrimEnd('\\');
            // An empty Windows path never matches, so a lookup failure cannot classify every
            // folder as Windows.
            return windows.Length > 0 && (p.Equals(windows, StringComparison.OrdinalIgnoreCase) ||
                                          p.StartsWith(windows + "\\", StringComparison.OrdinalIgnoreCase));
        }

        // List the sessions the service knows about, tell it to forget this invocation, and exit
        static int List()
        {
            var token = VsClient.LoadToken();
            try
            {
                using (var http = new HttpClient())
                using (var req = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:" + Service.Port + "/status"))
                {
                    // A random 8-hex-digit id keeps concurrent --list runs from sharing one
                    // service session.
                    req.Headers.TryAddWithoutValidation("X-VsMcp-Session", "list-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                    var folders = SessionFolders(null);
                    // Each folder is percent-escaped so semicolons inside a path cannot split the
                    // list.
                    req.Headers.TryAddWithoutValidation("X-VsMcp-Folders", string.Join(";", folders.Select(Uri.EscapeDataString)));
                    req.Headers.TryAddWithoutValidation("X-VsMcp-Owner", Uri.EscapeDataString("VsMcpBridge --list"));
                    if (token != null) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                    http.Timeout = TimeSpan.FromSeconds(15);
                    using (var response = http.SendAsync(req).GetAwaiter().GetResult())
                    {
                        var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        Console.WriteLine(response.IsSuccessStatusCode ? body : "HTTP " + (int)response.StatusCode + ": " + body);
                        // don't leave this probe's session behind
                        using (var done = new HttpRequestMessage(HttpMethod.Delete, "http://127.0.0.1:" + Service.Port + "/mcp"))
                        {
                            // The DELETE reuses the exact id sent with /status so the service
                            // drops this probe's session.
                            done.Headers.TryAddWithoutValidation("X-VsMcp-Session", req.Headers.GetValues("X-VsMcp-Session").First());
                            if (token != null) done.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                            try { http.SendAsync(done).GetAwaiter().GetResult().Dispose(); } catch (Exception) { }
                        }
                        // The exit code reflects only the /status answer; the cleanup DELETE's
                        // result is disposed unread, and its failure is ignored.
                        return response.IsSuccessStatusCode ? 0 : 1;
                    }
                }
            }
            catch (Exception) // service not running - answer locally: same envelope, nothing attached
            {
                var router = new Router(new VsClient(token));
                var session = router.Touch("list", SessionFolders(null), "VsMcpBridge --list");
                var status = router.StatusAsync(session).GetAwaiter().GetResult();
                status["service"] = "not running on port " + Service.Port + " (a connector starts it)";
                Console.WriteLine(status.ToString(Newtonsoft.Json.Formatting.Indented));
                return 0;
            }
        }
    }

    // One connecting client = one session: its leases, its current target and the project folders
    // it announced.
    internal sealed class Session
    {
        public string Id;
        public string Owner;             // the client that started it, shown by --list
        public string Pin;               // sticky target pin, kept across invocations
        public List<string> Folders = new List<string>();
        public string Current;
        public string How;
        public DateTime Started = DateTime.Now, LastSeen = DateTime.Now;
        /// <summary>
        /// Lease keys compare ignoring case, so keys differing only in letter case refer to the
        /// same lease.
        /// </summary>
        public Dictionary<string, string> Leases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
