using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VsMcpBridge {
    static class Discovery {
        public static string RegistryDir {
            get {
                // Recomputed on each access. Every announcement file is read from this folder and
                // stale ones are deleted from it.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VsMcp", "instances");
            }
        }

        /// <summary>
        /// Instances are keyed by port, with announced ones first. Only the ports in BasePort to
        /// BasePort+MaxInstances-1 that no announcement claimed are probed, all in parallel.
        /// Example: with announcements on BasePort and BasePort+2 and a probe hit on BasePort+1,
        /// the result is those three, ordered by port.
        /// </summary>
        public static async Task<List<VsInstance>> FindAsync(VsClient vs) {
            var found = new Dictionary<int, VsInstance>();
            foreach (var ann in ReadAnnouncements()) {
                // Two files naming the same port collapse to one entry, and the file read last
                // wins.
                found[ann.Port] = ann;
            }
            // Enumerable.Range takes a start and a count. A null probe result means nothing
            // answered on that port, and the filter below drops it.
            var probes = await Task.WhenAll(Enumerable.Range(VsClient.BasePort, VsClient.MaxInstances).Where(p => !found.ContainsKey(p)).Select(vs.ProbeAsync)).ConfigureAwait(false);
            foreach (var hit in probes.Where(i => i != null)) {
                found[hit.Port] = hit;
            }
            return found.Values.OrderBy(i => i.Port).ToList();
        }

        /// <summary>
        /// Keeps announcements whose port is in range and whose process is a live devenv, and
        /// deletes the others. A missing or unreadable folder gives an empty list. A file that
        /// fails to parse or delete is skipped and left in place.
        /// </summary>
        static List<VsInstance> ReadAnnouncements() {
            var list = new List<VsInstance>();
            string[] files;
            try {
                files = Directory.Exists(RegistryDir) ? Directory.GetFiles(RegistryDir, "*.json")
                                                      : new string[0];
            } catch (Exception) {
                return list;
            }
            foreach (var file in files) {
                try {
                    var j = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(file));
                    // A missing process_id becomes 0, which IsDevenvAlive rejects, so such a file
                    // is deleted.
                    var port = (int?)j["port"] ?? 0;
                    var pid = (int?)j["process_id"] ?? 0;
                    // The range is half-open, so port BasePort+MaxInstances counts as out of
                    // range.
                    if (port < VsClient.BasePort || port >= VsClient.BasePort + VsClient.MaxInstances || !IsDevenvAlive(pid)) {
                        File.Delete(file);  // leftover of a VS instance that died
                        continue;
                    }
                    list.Add(new VsInstance { Port = port, ProcessId = pid,
                                              Solution = (string)j["solution"],
                                              VisualStudio = (string)j["visual_studio"], Registered = true });
                } catch (Exception) {
                }
            }
            return list;
        }

        /// <summary>
        /// True only for a positive pid whose process is still running and is named devenv,
        /// ignoring case. A pid now reused by another program counts as dead. Any failure, such as
        /// no such process, gives false.
        /// </summary>
        public static bool IsDevenvAlive(int pid) {
            if (pid <= 0) {
                return false;
            }
            try {
                using (var p = Process.GetProcessById(pid)) {
                    return !p.HasExited && p.ProcessName.Equals("devenv", StringComparison.OrdinalIgnoreCase);
                }
            } catch (Exception) {
                return false;
            }
        }
    }

    static class Launcher {
        /// <summary>
        /// Matched against file extensions without regard to case.
        /// </summary>
        static readonly string[] Extensions = { ".sln", ".slnx" };

        /// Resolves 8.3 short names, so a solution is always filed under its long path
        /// and never under a second name for the same solution.
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint GetLongPathName(string shortPath, StringBuilder longPath, uint size);

        /// The name a solution is filed under: full path, long (not 8.3) form,
        /// without the extension, so a .sln and its .slnx share one entry.
        public static string SolutionKey(string path) {
            // Surrounding whitespace, quotes and a \\?\ prefix are stripped first, so a quoted
            // path and a bare path give one key.
            var p = path.Trim().Trim('"');
            if (p.StartsWith("\\\\?\\", StringComparison.Ordinal)) {
                p = p.Substring(4);
            }
            try {
                p = Path.GetFullPath(p);
                // GetLongPathName returns 0 on failure and returns the needed size when the buffer
                // is too small. So a usable result has n between 1 and capacity-1.
                var sb = new StringBuilder(32768);
                var n = GetLongPathName(p, sb, (uint)sb.Capacity);
                if (n > 0 && n < sb.Capacity) {
                    p = sb.ToString();
                } else {
                    // The call fails for a path that does not exist yet. In that case only the
                    // parent folder is expanded, and the file name is kept as given. If that also
                    // fails, p stays the full path.
                    n = GetLongPathName(Path.GetDirectoryName(p), sb, (uint)sb.Capacity);
                    if (n > 0 && n < sb.Capacity) {
                        p = Path.Combine(sb.ToString(), Path.GetFileName(p));
                    }
                }
                // Example: C:\Work\LONGNA~1\App.slnx becomes C:\Work\LongName\App, the same key as
                // C:\Work\LongName\App.sln.
                return Path.Combine(Path.GetDirectoryName(p), Path.GetFileNameWithoutExtension(p));
            } catch (Exception) {
                // On failure the trimmed path is returned with its extension, so only identical
                // input still compares equal.
                return p;
            }
        }

        public static bool SameSolution(string a, string b) {
            // Null on either side means not the same. Keys compare without regard to case.
            return a != null && b != null && SolutionKey(a).Equals(SolutionKey(b), StringComparison.OrdinalIgnoreCase);
        }
        /// Solutions relevant to a session's folders: in the folder itself or its ancestors (the usual
        /// case: the session folder is the solution folder), else below the folder.
        public static List<string> FindSolutions(IEnumerable<string> folders) {
            var all = new List<string>();
            foreach (var folder in folders) {
                var here = SolutionsIn(folder);
                var dir = folder;
                // Climbs at most three ancestors and stops at the first one holding any solution.
                // At a drive root GetDirectoryName returns null, which ends the climb.
                for (var up = 0; here.Count == 0 && up < 3; up++) {
                    dir = Path.GetDirectoryName(dir);
                    if (dir == null) {
                        break;
                    }
                    here = SolutionsIn(dir);
                }
                if (here.Count == 0) {
                    // Depth 1 searches children and grandchildren: SolutionsBelow lists them at
                    // depth 1 and 0 and stops at -1.
                    here = SolutionsBelow(folder, 1);
                }
                all.AddRange(here);
            }
            // Exact duplicates are dropped first. Files that share a key then collapse to one, and
            // OrderByDescending on the bool puts .slnx first. So with App.sln and App.slnx in one
            // folder, only App.slnx remains.
            return all.Distinct(StringComparer.OrdinalIgnoreCase)
                      .GroupBy(SolutionKey, StringComparer.OrdinalIgnoreCase)
                      .Select(g => g.OrderByDescending(s => s.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase)).First())
                      .ToList();
        }

        static List<string> SolutionsIn(string dir) {
            try {
                // Lists files directly in dir only. A missing or unreadable folder yields an empty
                // list.
                return Directory.Exists(dir)
                    ? Directory.GetFiles(dir).Where(f => Extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)).ToList()
                    : new List<string>();
            } catch (Exception) {
                return new List<string>();
            }
        }

        static List<string> SolutionsBelow(string dir, int depth) {
            var list = new List<string>();
            if (depth < 0) {
                return list;
            }
            try {
                foreach (var sub in Directory.GetDirectories(dir)) {
                    var name = Path.GetFileName(sub);
                    // Skips dot-prefixed folders and folders named node_modules, Intermediate or
                    // Binaries, in any case.
                    if (name.StartsWith(".") || name.Equals("node_modules", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("Intermediate", StringComparison.OrdinalIgnoreCase)
                        || name.Equals("Binaries", StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }
                    list.AddRange(SolutionsIn(sub));
                    list.AddRange(SolutionsBelow(sub, depth - 1));
                }
            } catch (Exception) {
            }
            // An error while listing ends the scan of that folder but keeps the solutions already
            // gathered from it.
            return list;
        }

        public static string DevenvPath() {
            // VSMCP_DEVENV wins when it names an existing file, with quotes trimmed. Otherwise
            // vswhere picks the newest install, prereleases included, that has the core editor.
            // Either way a missing devenv.exe throws InvalidOperationException.
            var forced = Environment.GetEnvironmentVariable("VSMCP_DEVENV");
            if (!string.IsNullOrWhiteSpace(forced) && File.Exists(forced.Trim().Trim('"'))) {
                return forced.Trim().Trim('"');
            }
            var vswhere = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft Visual Studio", "Installer", "vswhere.exe");
            if (!File.Exists(vswhere)) {
                throw new InvalidOperationException("Visual Studio was not found (no vswhere.exe). Set VSMCP_DEVENV to devenv.exe.");
            }
            var psi = new ProcessStartInfo(vswhere, "-latest -prerelease -products * -requires Microsoft.VisualStudio.Component.CoreEditor -find Common7\\IDE\\devenv.exe") {
                UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true
            };
            using (var p = Process.Start(psi)) {
                // All output is read before waiting, so the child cannot stall on a full pipe. The
                // wait is capped at 10 seconds.
                var path = p.StandardOutput.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "";
                p.WaitForExit(10000);
                if (path.Length == 0 || !path.EndsWith("devenv.exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) {
                    throw new InvalidOperationException("Visual Studio was not found (vswhere gave no devenv.exe). Set VSMCP_DEVENV to devenv.exe.");
                }
                return path;
            }
        }

        /// Starts devenv with a solution and returns the new process id. The VS instance announces
        /// itself under %LOCALAPPDATA%\VsMcp\instances.
        public static int Start(string solution) {
            // An exception from DevenvPath reaches the caller unchanged.
            var devenv = DevenvPath();
            // The quotes keep a path with spaces as one argument. The working directory is the
            // solution's folder.
            var psi = new ProcessStartInfo(devenv, "\"" + solution + "\"") {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(solution)
            };
            using (var p = Process.Start(psi)) {
                Program.Log(string.Format("started {0} on {1} (process {2})", devenv, solution, p?.Id));
                // With shell execute, Process.Start can return null, and then 0 is returned.
                return p?.Id ?? 0;
            }
        }
    }

    internal static class Connector {
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        static readonly object WriteLock = new object();
        /// <summary>
        /// The proxy is bypassed for loopback. With no timeout, a forwarded call waits as long as
        /// the service takes, and only the closing DELETE sets its own 5 s limit.
        /// </summary>
        static readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>
        /// The following fields are read by AddHeaders on any thread. SetFolders replaces _folders
        /// and _owner when roots arrive.
        /// </summary>
        static Stream _stdout;
        static string _sessionId;
        static string _folders;
        static string _owner;
        static string _token;

        static readonly TimeSpan RootsWait = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Roots requests awaiting their answer, keyed by the string id that was sent.
        /// </summary>
        static readonly ConcurrentDictionary<string, TaskCompletionSource<Newtonsoft.Json.Linq.JObject>> Pending = new ConcurrentDictionary<string, TaskCompletionSource<Newtonsoft.Json.Linq.JObject>>();
        /// <summary>
        /// Set to true once a roots query finishes, or false if the client has no roots or the
        /// first tool call stops waiting. Only the first TrySetResult takes effect.
        /// </summary>
        static readonly TaskCompletionSource<bool> RootsKnown = new TaskCompletionSource<bool>();
        static bool _clientHasRoots;
        static int _nextRequest;

        /// <summary>
        /// The session id and folders are set before any header is built, and the service is
        /// started before input is read. Each line is forwarded on its own task, so replies can
        /// reach stdout out of order. When stdin closes, the heartbeat stops and a DELETE ends the
        /// session. The method always returns 0.
        /// </summary>
        public static int Run() {
            _sessionId = Guid.NewGuid().ToString("N");
            var folders = Program.SessionFolders(null);
            SetFolders(folders);
            _token = VsClient.LoadToken();
            Program.Log("connector " + Program.Version + " for session " + _sessionId.Substring(0, 8) + "; folder(s): " + string.Join(", ", folders));

            if (!EnsureService()) {
                Program.Log(string.Format("the bridge service did not start on port {0}; calls will fail until it runs", Service.Port));
            }
            _stdout = Console.OpenStandardOutput();
            var stdin = new StreamReader(Console.OpenStandardInput(), Utf8);
            using (var heartbeat = new CancellationTokenSource()) {
                Task.Run(() => HeartbeatAsync(heartbeat.Token));

                string line;
                while ((line = stdin.ReadLine()) != null) {
                    if (line.Trim().Length == 0) {
                        continue;
                    }
                    Newtonsoft.Json.Linq.JObject msg = null;
                    // A line that is not a JSON object leaves msg null but is still forwarded as
                    // raw text.
                    try { msg = Newtonsoft.Json.Linq.JToken.Parse(line) as Newtonsoft.Json.Linq.JObject; } catch (Exception) { }
                    var method = (string)msg?["method"];

                    // Our own roots/list request to Claude: the client answers it, we never forward it to the service.
                    if (msg != null && method == null && msg["id"]?.Type == Newtonsoft.Json.Linq.JTokenType.String
                        && Pending.TryRemove((string)msg["id"], out var pending)) {
                        // Wakes RefreshRootsAsync with the answer, and the answer never reaches
                        // the service.
                        pending.TrySetResult(msg);
                        continue;
                    }
                    if (method == "initialize") {
                        // A roots capability object means the folders will be queried. Without
                        // one, RootsKnown completes at once so tool calls do not wait.
                        _clientHasRoots = msg["params"]?["capabilities"]?["roots"] is Newtonsoft.Json.Linq.JObject;
                        if (!_clientHasRoots) {
                            RootsKnown.TrySetResult(false);
                        }
                    } else if (method == "notifications/initialized" || method == "notifications/roots/list_changed") {
                        // Query again: a client may answer at a time when its folder set is still empty.
                        if (_clientHasRoots) {
                            // Runs off the read loop because the answer arrives on this same loop.
                            // Awaiting it inline would block reading that answer.
                            Task.Run(RefreshRootsAsync);
                        }
                    }

                    // line is declared outside the loop, so the task needs its own copy.
                    // Initialize and notifications are forwarded too, after the local handling.
                    var copy = line;
                    var isCall = method == "tools/call";
                    Task.Run(() => ForwardAsync(copy, isCall));
                }
                // Stops the heartbeat before its token source is disposed.
                heartbeat.Cancel();
            }
            try {
                // Sent with the same headers, so the service can tell which session ended. It is
                // limited to 5 s, and a failure is only logged.
                using (var req = new HttpRequestMessage(HttpMethod.Delete, string.Format("http://127.0.0.1:{0}/mcp", Service.Port))) {
                    AddHeaders(req);
                    using (var cts = new CancellationTokenSource(5000)) {
                        Http.SendAsync(req, cts.Token).GetAwaiter().GetResult().Dispose();
                    }
                }
            } catch (Exception ex) {
                Program.Log("could not tell the service the session ended: " + ex.Message);
            }
            return 0;
        }

        static void AddHeaders(HttpRequestMessage req) {
            // Folder and owner values are already URI-escaped. Authorization is added only when a
            // token was loaded.
            req.Headers.TryAddWithoutValidation("X-VsMcp-Session", _sessionId);
            req.Headers.TryAddWithoutValidation("X-VsMcp-Folders", _folders);
            req.Headers.TryAddWithoutValidation("X-VsMcp-Owner", _owner);
            if (_token != null) {
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _token);
            }
        }

        static bool IsServiceUp() {
            try {
                using (var t = new TcpClient()) {
                    // A refused connect faults the task, so Wait throws and the catch returns
                    // false. A connect still pending after 700 ms counts as down.
                    return t.ConnectAsync("127.0.0.1", Service.Port).Wait(700);
                }
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Starts this same executable with --service and polls up to 30 times, 250 ms apart. Each
        /// probe can take up to 700 ms, so the wait can reach about 28 s. Returns false if the
        /// start fails or the port never opens.
        /// </summary>
        static bool EnsureService() {
            if (IsServiceUp()) {
                return true;
            }
            try {
                var pid = StartDetached(Program.ExePath, "--service", Path.GetDirectoryName(Program.ExePath));
                Program.Log(string.Format("started the bridge service (process {0})", pid));
            } catch (Exception ex) {
                Program.Log("could not start the bridge service: " + ex.Message);
                return false;
            }
            for (var i = 0; i < 30; i++) {
                if (IsServiceUp()) {
                    return true;
                }
                Thread.Sleep(250);
            }
            return false;
        }

        // Detached and outliving us and the Claude that spawned us: the service is shared.
        // CREATE_BREAKAWAY_FROM_JOB lets it escape a job object the launcher runs under, which otherwise
        // kills it when that job ends. Breakaway must be allowed by the parent's job; if it is not
        // ("access denied"), retry without it rather than failing to start.
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateProcess(string lpApplicationName, StringBuilder lpCommandLine, IntPtr lpProcessAttributes,
                                         IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags,
                                         IntPtr lpEnvironment, string lpCurrentDirectory,
                                         ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// These are Win32 creation flags. CREATE_NO_WINDOW hides any console, and a new process
        /// group keeps this console's Ctrl+C from reaching the service.
        /// </summary>
        const uint CREATE_NEW_PROCESS_GROUP = 0x00000200;
        const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        const uint CREATE_BREAKAWAY_FROM_JOB = 0x01000000;
        const uint CREATE_NO_WINDOW = 0x08000000;

        /// <summary>
        /// Matches the Win32 PROCESS_INFORMATION layout. Only the pid and the two handles are used.
        /// </summary>
        struct PROCESS_INFORMATION {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// Matches the Unicode STARTUPINFO layout. Only cb is set, to the marshaled size, and every
        /// other field stays zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFO {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// Tries with breakaway, then without it. On success both handles are closed at once and
        /// only the pid is kept. Any error other than 5 on the first try, or any error on the
        /// second, throws Win32Exception.
        /// </summary>
        static int StartDetached(string exe, string args, string workingDir) {
            var baseFlags = CREATE_NEW_PROCESS_GROUP | CREATE_UNICODE_ENVIRONMENT | CREATE_NO_WINDOW;
            foreach (var extra in new[] { CREATE_BREAKAWAY_FROM_JOB, 0u }) {
                var si = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)) };
                // The exe is repeated quoted as the first token. CreateProcess may write into the
                // command-line buffer, hence a StringBuilder.
                var cmd = new StringBuilder("\"" + exe + "\" " + args);
                if (CreateProcess(exe, cmd, IntPtr.Zero, IntPtr.Zero, false, baseFlags | extra,
                                  IntPtr.Zero, workingDir, ref si, out var pi)) {
                    CloseHandle(pi.hThread);
                    CloseHandle(pi.hProcess);
                    return pi.dwProcessId;
                }
                var err = Marshal.GetLastWin32Error();
                if (extra == 0 || err != 5) { // 5 = ACCESS_DENIED: breakaway not permitted here
                    throw new Win32Exception(err);
                }
            }
            return 0;
        }

        static void Write(string json) {
            // Each message is one line of JSON. The lock stops two writers from interleaving
            // bytes, and Flush sends each message at once.
            var bytes = Utf8.GetBytes(json + "\n");
            lock (WriteLock) {
                _stdout.Write(bytes, 0, bytes.Length);
                _stdout.Flush();
            }
        }

        static void SetFolders(List<string> folders) {
            // Each folder is URI-escaped before joining with ';', so a ';' inside a path becomes
            // %3B and is never taken for the separator. The owner is escaped too so it survives as
            // a header value.
            _folders = string.Join(";", folders.Select(Uri.EscapeDataString));
            var owner = Environment.GetEnvironmentVariable("VSMCP_OWNER");
            if (string.IsNullOrWhiteSpace(owner)) {
                owner = string.Format("Claude session in {0} (pid {1})", folders.FirstOrDefault() ?? "?", System.Diagnostics.Process.GetCurrentProcess().Id);
            }
            _owner = Uri.EscapeDataString(owner);
        }

        /// Asks Claude for the session folders, so sessions on different repositories are told apart
        /// by the service. A tool call that arrives first waits up to RootsWait for the answer.
        static async Task RefreshRootsAsync() {
            // The string id with this prefix is what the read loop matches against Pending.
            var id = "vsmcp-roots-" + Interlocked.Increment(ref _nextRequest);
            var answer = new TaskCompletionSource<Newtonsoft.Json.Linq.JObject>();
            Pending[id] = answer;
            try {
                Write(new Newtonsoft.Json.Linq.JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = "roots/list" }.ToString(Newtonsoft.Json.Formatting.None));
                // After 10 s without an answer the current folders are kept. The finally block
                // still settles RootsKnown.
                if (await Task.WhenAny(answer.Task, Task.Delay(TimeSpan.FromSeconds(10))).ConfigureAwait(false) != answer.Task) {
                    Program.Log("Claude did not answer roots/list; keeping folder(s) " + Uri.UnescapeDataString(_folders));
                    return;
                }
                var folders = new List<string>();
                // An error reply has no result, which gives an empty array. Only file: URIs count.
                foreach (var root in answer.Task.Result["result"]?["roots"] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray()) {
                    if (Uri.TryCreate((string)root["uri"], UriKind.Absolute, out var u) && u.IsFile) {
                        folders.Add(u.LocalPath);
                    }
                }
                if (folders.Count == 0) {
                    // Logs the client's error message, or "empty" when there is none.
                    Program.Log("roots/list gave no folders: " + (answer.Task.Result["error"]?["message"] ?? (Newtonsoft.Json.Linq.JToken)"empty"));
                    return;
                }
                var session = Program.SessionFolders(folders);
                SetFolders(session);
                Program.Log("session folder(s) from Claude: " + string.Join(", ", session));
            } catch (Exception ex) {
                Program.Log("roots/list failed: " + ex.Message);
            } finally {
                // A late answer then no longer matches Pending and is forwarded to the service
                // like any other line.
                Pending.TryRemove(id, out _);
                RootsKnown.TrySetResult(true);
            }
        }

        /// <summary>
        /// Tool calls wait up to RootsWait for the folders so their headers carry them, while other
        /// messages go straight through. On failure the service is restarted. A request with an id
        /// gets an error result with that same id, and notifications get no reply.
        /// </summary>
        static async Task ForwardAsync(string line, bool isCall) {
            if (isCall && !RootsKnown.Task.IsCompleted) {
                await Task.WhenAny(RootsKnown.Task, Task.Delay(RootsWait)).ConfigureAwait(false);
                // After a timeout this settles RootsKnown as false, so later calls skip the wait.
                // It has no effect if RootsKnown was already set.
                RootsKnown.TrySetResult(false);  // the first call settles it
            }
            Newtonsoft.Json.Linq.JToken id = null;
            try {
                id = (Newtonsoft.Json.Linq.JToken.Parse(line) as Newtonsoft.Json.Linq.JObject)?["id"];
            } catch (Exception) {
            }
            try {
                var response = await PostAsync(line).ConfigureAwait(false);
                if (response != null) {
                    Write(response);
                }
            } catch (Exception ex) {
                if (!EnsureService()) {
                    Program.Log("bridge service unreachable: " + ex.Message);
                }
                if (id != null) {
                    Write(new Newtonsoft.Json.Linq.JObject {
                        ["jsonrpc"] = "2.0",
                        ["id"] = id,
                        ["result"] = Router.ErrorResult(string.Format("The Visual Studio bridge service is not answering on port {0}: {1}. Try again.", Service.Port, ex.Message))
                    }.ToString(Newtonsoft.Json.Formatting.None));
                }
            }
        }

        static async Task<string> PostAsync(string json) {
            // A 202 Accepted carries nothing to relay, so null is returned. Any other non-success
            // status throws with the status code and body, and ForwardAsync turns that into an
            // error result.
            using (var req = new HttpRequestMessage(HttpMethod.Post, string.Format("http://127.0.0.1:{0}/mcp", Service.Port))) {
                AddHeaders(req);
                req.Content = new StringContent(json, Utf8, "application/json");
                using (var res = await Http.SendAsync(req).ConfigureAwait(false)) {
                    if (res.StatusCode == HttpStatusCode.Accepted) {
                        return null;
                    }
                    var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!res.IsSuccessStatusCode) {
                        throw new InvalidOperationException(string.Format("HTTP {0} {1}", (int)res.StatusCode, body));
                    }
                    return body;
                }
            }
        }

        static async Task HeartbeatAsync(CancellationToken ct) {
            // Posts a heartbeat every 20 s, and a failed post calls EnsureService. Cancellation
            // during the delay ends the loop.
            while (!ct.IsCancellationRequested) {
                try {
                    await Task.Delay(TimeSpan.FromSeconds(20), ct).ConfigureAwait(false);
                    await PostAsync("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/vsmcp/heartbeat\"}").ConfigureAwait(false);
                } catch (OperationCanceledException) {
                    break;
                } catch (Exception) {
                    EnsureService();
                }
            }
        }
    }
}
