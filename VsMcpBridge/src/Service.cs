/*
 * Runs an HTTP/1.1 server on the loopback address that takes JSON-RPC messages as POST bodies and
 * passes them to a shared Router, which holds the sessions and talks to Visual Studio. Run binds
 * the listener and starts a housekeeping loop that sweeps sessions every 30 seconds and can end
 * the process after a long idle spell. It then blocks in an accept loop that gives each connection
 * its own task. On each connection, requests are parsed by hand one at a time, checked for Origin
 * and bearer token, and routed by path and method to the status report, session end, or
 * DispatchAsync. Tool catalogues come from a running instance and are rewritten without lease
 * arguments, with copies kept in memory and on disk. VsInstance is a plain record of one
 * instance's port, process and solution.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VsMcpBridge
{
    /// <summary>
    /// The bridge as a long-lived service: one TCP listener on 127.0.0.1 (port 8764 by
    /// default), every Claude Code connection's JSON-RPC arriving as an HTTP POST. One
    /// process owns the Visual Studio connection and the sessions.
    /// </summary>
    internal sealed class Service
    {
        /// <summary>
        /// First-come: whoever listens on it first owns it. A second instance sees the
        /// bind fail and exits 0.
        /// </summary>
        public static int Port
        {
            // Read on every access: VSMCP_BRIDGE_PORT wins only when it parses as an integer from
            // 1024 to 65535, so "9000" gives 9000 while "80", "abc" or an unset variable give
            // DefaultPort.
            get
            {
                int p;
                return int.TryParse(Environment.GetEnvironmentVariable("VSMCP_BRIDGE_PORT"), out p) && p >= 1024 && p <= 65535
                    ? p
                    : DefaultPort;
            }
        }

        public const int DefaultPort = 8764;
        /// <summary>
        /// 8 * 1024 * 1024 = 8,388,608 bytes; a larger Content-Length is refused with 413 before
        /// any body byte is read.
        /// </summary>
        const int MaxBody = 8 * 1024 * 1024;
        /// <summary>
        /// Housekeeping ends the process once there are no sessions and the router's last activity
        /// is older than this.
        /// </summary>
        static readonly TimeSpan IdleExit = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Shared by every connection task and by the housekeeping loop at the same time.
        /// </summary>
        readonly Router _router;
        /// <summary>
        /// Loaded once; null turns the bearer check off entirely.
        /// </summary>
        readonly string _token;
        TcpListener _listener;
        /// <summary>
        /// The last non-empty tool list fetched from an instance, used when a later fetch fails or
        /// returns nothing.
        /// </summary>
        JArray _toolsCache;

        /// <summary>
        /// The router's client and the clients made in ToolsAsync all carry this same token.
        /// </summary>
        Service()
        {
            _token = VsClient.LoadToken();
            _router = new Router(new VsClient(_token));
        }

        /// <summary>
        /// Returns 0 whether or not this process won the port; a running service only leaves
        /// through Environment.Exit in the housekeeping loop.
        /// </summary>
        public static int Run()
        {
            Program.LogFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"VsMcp\bridge.log");
            var svc = new Service();
            try
            {
                svc._listener = new TcpListener(IPAddress.Loopback, Port);
                // Exclusive use keeps a second process from sharing the port, so its Start throws
                // and it takes the catch below.
                svc._listener.Server.ExclusiveAddressUse = true;
                svc._listener.Start();
            }
            catch (SocketException)
            {
                return 0; // another instance owns the port: this one stays out of the way
            }

            Program.Log($"bridge service {Program.Version} listening on http://127.0.0.1:{Port}/mcp (process {Process.GetCurrentProcess().Id}){(svc._token != null ? ", token required" : ", no token")}");
            // Not awaited; each iteration catches its own exceptions, so the loop keeps running.
            _ = Task.Run(svc.HousekeepingAsync);
            // AcceptLoopAsync has no exit path, so this blocks the calling thread for the life of
            // the process.
            svc.AcceptLoopAsync().GetAwaiter().GetResult();
            return 0;
        }

        async Task HousekeepingAsync()
        {
            for (; ; )
            {
                // The delay comes first, so the first sweep runs 30 seconds after start.
                await Task.Delay(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                try
                {
                    await _router.SweepAsync().ConfigureAwait(false);
                    // Both must hold: zero sessions, and more than IdleExit since the router last
                    // saw activity; a session that stays open keeps the process alive
                    // indefinitely.
                    if (_router.SessionCount == 0 &&
                        DateTime.Now - _router.LastActivity > IdleExit)
                    {
                        Program.Log($"no sessions for {(int)IdleExit.TotalMinutes} min: exiting");
                        // Ends the whole process, including the accept loop and any open
                        // connections.
                        Environment.Exit(0);
                    }
                }
                catch (Exception ex) { Program.Log("housekeeping: " + ex.Message); }
            }
        }

        async Task AcceptLoopAsync()
        {
            for (; ; )
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception ex)
                {
                    Program.Log("accept failed: " + ex.Message);
                    // The 200 ms pause keeps a repeating accept error from spinning the loop.
                    await Task.Delay(200).ConfigureAwait(false);
                    continue;
                }
                // Each connection runs on its own task so a slow client never holds up accepting
                // the next one.
                _ = Task.Run(() => HandleConnectionAsync(client));
            }
        }

        /// <summary>
        /// Serves requests on one connection in sequence until the peer closes, a request is
        /// rejected, or the client asks for Connection: close; IOException and
        /// ObjectDisposedException are the usual signs of a dropped peer and are not logged.
        /// </summary>
        async Task HandleConnectionAsync(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    for (; ; ) // HTTP/1.1 keep-alive: Claude Code reuses one connection
                    {
                        var req = await ReadRequestAsync(stream).ConfigureAwait(false);
                        if (req == null) return; // client closed
                        if (req.RejectStatus != 0)
                        {
                            // A rejected request's body was never read, so the stream position is
                            // unknown; the response says close and the connection ends.
                            await WriteResponseAsync(stream, req.RejectStatus, req.RejectReason, "text/plain", req.RejectReason, false).ConfigureAwait(false);
                            return;
                        }
                        await HandleRequestAsync(stream, req).ConfigureAwait(false);
                        // Connection: close ends the loop after its response.
                        if (!req.KeepAlive) return;
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
                catch (Exception ex) { Program.Log("connection error: " + ex.Message); }
            }
        }

        /// <summary>Reads one HTTP/1.1 request. Returns null when the peer has closed.</summary>
        static async Task<HttpRequest> ReadRequestAsync(NetworkStream stream)
        {
            // Headers: up to the blank line.
            var head = new MemoryStream();
            // Reading one byte at a time takes nothing past the blank line, so the body starts
            // exactly where the Content-Length read begins.
            var one = new byte[1];
            // Counts how far the bytes have got through the four-byte terminator \r\n\r\n.
            int matched = 0;
            while (matched < 4)
            {
                if (await stream.ReadAsync(one, 0, 1).ConfigureAwait(false) == 0) return null;
                head.WriteByte(one[0]);
                // Even counts expect \r and odd counts expect \n; on a mismatch a \r restarts at
                // 1, anything else at 0. Trace for "\r\n\r\r\n\r\n": 1, 2, 3, then \r gives 1,
                // then 2, 3, 4.
                matched = one[0] == (matched % 2 == 0 ? '\r' : '\n') ? matched + 1 :
                          (one[0] == '\r' ? 1 : 0);
                // Headers over 64 KiB count as a closed peer: the connection ends with no
                // response.
                if (head.Length > 64 * 1024) return null;
            }
            // The trailing terminator leaves empty entries at the end; they hold no colon and are
            // skipped below.
            var lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            var first = lines[0].Split(' ');
            // A request line without a method and target is also treated as a closed peer.
            if (first.Length < 2) return null;
            var req = new HttpRequest { Method = first[0].ToUpperInvariant(), Path = first[1] };
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                // Names match case-insensitively; a repeated header keeps its last value; lines
                // without a colon, or starting with one, are ignored.
                if (colon > 0)
                    req.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }
            req.Headers.TryGetValue("Connection", out string conn);
            // Keep-alive is the default, and only an explicit "close" turns it off.
            req.KeepAlive = !string.Equals(conn, "close", StringComparison.OrdinalIgnoreCase);

            // Chunked transfer is rejected explicitly: only Content-Length bodies are read.
            if (req.Headers.TryGetValue("Transfer-Encoding", out string te) &&
                te.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Without a length the body cannot be read, so the request is refused before any
                // body read.
                req.RejectStatus = 411;
                req.RejectReason = "Length Required";
                return req;
            }

            // A missing Content-Length means an empty body.
            long length = 0;
            if (req.Headers.TryGetValue("Content-Length", out string len) && !long.TryParse(len, out length))
            {
                req.RejectStatus = 400;
                req.RejectReason = "Bad Request";
                return req;
            }
            // A negative length is refused the same way as an oversized one.
            if (length < 0 || length > MaxBody)
            {
                req.RejectStatus = 413; // Payload Too Large; do not try to drain it
                req.RejectReason = "Payload Too Large";
                return req;
            }
            // Exactly Content-Length bytes are read; if the peer closes before the body is
            // complete, the request counts as a closed peer.
            req.Body = new byte[length];
            int read = 0;
            while (read < req.Body.Length)
            {
                int n = await stream.ReadAsync(req.Body, read, req.Body.Length - read).ConfigureAwait(false);
                if (n == 0) return null;
                read += n;
            }
            return req;
        }

        /// <summary>
        /// Always writes a Content-Length, even 0, so a client on a kept-alive connection knows
        /// where each response ends. Headers are ASCII and the body is UTF-8, so the length counts
        /// bytes, not characters: "é" gives Content-Length 2.
        /// </summary>
        static async Task WriteResponseAsync(NetworkStream stream, int status, string reason, string contentType, string body, bool keepAlive)
        {
            var bytes = body == null ? new byte[0] : Encoding.UTF8.GetBytes(body);
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(status).Append(' ').Append(reason).Append("\r\n");
            if (contentType != null) sb.Append("Content-Type: ").Append(contentType).Append("\r\n");
            sb.Append("Content-Length: ").Append(bytes.Length).Append("\r\n");
            sb.Append("Cache-Control: no-store\r\n");
            sb.Append(keepAlive ? "Connection: keep-alive\r\n" : "Connection: close\r\n");
            sb.Append("\r\n");
            var head = Encoding.ASCII.GetBytes(sb.ToString());
            await stream.WriteAsync(head, 0, head.Length).ConfigureAwait(false);
            if (bytes.Length > 0) await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// The scheme matches case-insensitively and the value after "Bearer " (7 characters) is
        /// trimmed and compared exactly, so "bearer abc " passes for token "abc".
        /// </summary>
        bool IsAuthorized(HttpRequest req)
        {
            if (_token == null) return true;
            return req.Headers.TryGetValue("Authorization", out string auth) &&
                   auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) &&
                   auth.Substring(7).Trim() == _token;
        }

        /// <summary>
        /// The Origin check runs before the token check, and both run before routing, so /status
        /// also needs the token.
        /// </summary>
        async Task HandleRequestAsync(NetworkStream stream, HttpRequest req)
        {
            // A browser page names its Origin: only loopback or localhost pages get through, with
            // or without a token, so a foreign page cannot drive Visual Studio through the service.
            if (req.Headers.TryGetValue("Origin", out string origin) && !string.IsNullOrEmpty(origin) && origin != "null" &&
                (!Uri.TryCreate(origin, UriKind.Absolute, out Uri uri) || (!uri.IsLoopback && uri.Host != "localhost")))
            {
                await WriteResponseAsync(stream, 403, "Forbidden", "text/plain", "origin not allowed", req.KeepAlive).ConfigureAwait(false);
                return;
            }
            if (!IsAuthorized(req))
            {
                // 403: the request is understood but refused.
                await WriteResponseAsync(stream, 403, "Forbidden", "text/plain",
                    "missing or wrong token (same token as the Visual Studio windows)", req.KeepAlive).ConfigureAwait(false);
                return;
            }
            // The query string and trailing slashes are dropped: "/mcp/?x=1" becomes "/mcp" and
            // "/" becomes "", which is served like /mcp.
            var path = req.Path.Split('?')[0].TrimEnd('/');

            if (req.Method == "GET" && path == "/status")
            {
                // Status never creates a session; without a session header the router gets null.
                var s = SessionOf(req, false);
                var status = await _router.StatusAsync(s).ConfigureAwait(false);
                // Added after the router's report, replacing any "service" key it returned.
                status["service"] = new JObject
                {
                    ["version"] = Program.Version,
                    ["port"] = Port,
                    ["process_id"] = Process.GetCurrentProcess().Id,
                };
                await WriteResponseAsync(stream, 200, "OK", "application/json", status.ToString(Formatting.Indented), req.KeepAlive).ConfigureAwait(false);
                return;
            }

            if (path != "/mcp" && path != "")
            {
                await WriteResponseAsync(stream, 404, "Not Found", "text/plain", "use /mcp or /status", req.KeepAlive).ConfigureAwait(false);
                return;
            }

            // Answers 200 whether or not a session header was sent; the router's end call only
            // runs when one is present.
            if (req.Method == "DELETE")
            {
                // The connector says goodbye when Claude Code exits.
                if (req.Headers.TryGetValue("X-VsMcp-Session", out var sid))
                    await _router.EndAsync(sid, "connector closed").ConfigureAwait(false);
                await WriteResponseAsync(stream, 200, "OK", null, null, req.KeepAlive).ConfigureAwait(false);
                return;
            }

            if (req.Method != "POST")
            {
                await WriteResponseAsync(stream, 405, "Method Not Allowed", "text/plain", "POST JSON-RPC to /mcp", req.KeepAlive).ConfigureAwait(false);
                return;
            }

            // The session is resolved and touched before the body is parsed, so a request with bad
            // JSON still goes through Touch.
            var session = SessionOf(req, true);
            JToken message;
            try { message = JToken.Parse(Encoding.UTF8.GetString(req.Body)); }
            catch (Exception ex)
            {
                // A JSON-RPC parse error carries a null id, because no id could be read.
                var parseError = JsonConvert.SerializeObject(Error(null, -32700, "Parse error: " + ex.Message));
                await WriteResponseAsync(stream, 400, "Bad Request", "application/json", parseError, req.KeepAlive).ConfigureAwait(false);
                return;
            }

            // Batch items run one after another in order; null replies (notifications, responses)
            // are left out, and a batch of only those gets 202.
            if (message is JArray batch)
            {
                var results = new JArray();
                foreach (var item in batch)
                {
                    var r = await DispatchAsync(session, item as JObject).ConfigureAwait(false);
                    if (r != null) results.Add(r);
                }
                message = results.Count > 0 ? results : null;
            }
            else
            {
                message = await DispatchAsync(session, message as JObject).ConfigureAwait(false);
            }

            if (message == null)
            {
                // A notification gets no response at all: 202, empty body (Streamable HTTP).
                await WriteResponseAsync(stream, 202, "Accepted", null, null, req.KeepAlive).ConfigureAwait(false);
                return;
            }
            await WriteResponseAsync(stream, 200, "OK", "application/json", message.ToString(Formatting.None), req.KeepAlive).ConfigureAwait(false);
        }

        /// <summary>Reads the session headers the connector attaches.</summary>
        Session SessionOf(HttpRequest req, bool create)
        {
            // Without a usable session id, status gets null while other calls share the single
            // "anonymous" session.
            if (!req.Headers.TryGetValue("X-VsMcp-Session", out var id) || string.IsNullOrWhiteSpace(id))
            {
                if (!create) return null;
                id = "anonymous";
            }
            req.Headers.TryGetValue("X-VsMcp-Folders", out var folders);
            req.Headers.TryGetValue("X-VsMcp-Owner", out var owner);
            // Folders are ';'-separated and each is URL-unescaped, so "a%20b;c" gives "a b" and
            // "c"; a missing header yields one empty entry.
            var dirs = (folders ?? "").Split(';').Select(Uri.UnescapeDataString);
            return _router.Touch(id, dirs, owner == null ? null : Uri.UnescapeDataString(owner));
        }

        /// <summary>
        /// When the client asks for a version not listed here, initialize answers with the first
        /// entry.
        /// </summary>
        static readonly string[] SupportedProtocols = { "2025-06-18", "2025-03-26", "2024-11-05" };

        static JObject Result(JToken id, JToken result)
            => new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };
        static JObject Error(JToken id, int code, string message)
            => new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JObject { ["code"] = code, ["message"] = message } };

        /// <summary>
        /// Returns null when no reply should be sent; a batch item that is not an object gets
        /// -32600 with a null id.
        /// </summary>
        async Task<JObject> DispatchAsync(Session session, JObject msg)
        {
            if (msg == null) return Error(null, -32600, "Invalid request");
            var id = msg["id"];
            var methodName = (string)msg["method"];
            // A message without a method is a response from the client and is dropped.
            if (methodName == null) return null; // a response, not a request: ignore
            // Only a missing id key marks a notification; "id": null is still answered.
            bool isNotification = !msg.ContainsKey("id");
            var p = msg["params"] as JObject ?? new JObject();
            try
            {
                switch (methodName)
                {
                    case "initialize":
                        // A supported requested version is echoed back; anything else, including
                        // none, gets SupportedProtocols[0].
                        var requested = (string)p["protocolVersion"];
                        return Result(id, new JObject
                        {
                            ["protocolVersion"] = Array.IndexOf(SupportedProtocols, requested) >= 0 ? requested : SupportedProtocols[0],
                            ["capabilities"] = new JObject { ["tools"] = new JObject { ["listChanged"] = false } },
                            ["serverInfo"] = new JObject { ["name"] = "visual-studio-bridge", ["version"] = Program.Version },
                            ["instructions"] =
                                "Drives Visual Studio: build (and read the build log while it runs), read the Error List and Output panes, run tests, check for unsaved editor changes, and control the debugger. The bridge sends calls to the Visual Studio window whose solution is in this session's working folder, starting Visual Studio on that solution if no window has it, and keeps one Claude session per solution (another session's solution answers 'Already in use'). Leases are handled for you: no claim_solution or lease arguments. vs_session shows or changes which window this session uses; pass 'solution' on a call only to reach a different solution. Licensed from obrenix.software: 30 days' free trial, then a key (license_status shows the state and the link to buy, license_install installs a key)."
                        });
                    case "ping":
                        return Result(id, new JObject());
                    case "tools/list":
                        return Result(id, new JObject { ["tools"] = await ToolsAsync(session).ConfigureAwait(false) });
                    case "tools/call":
                        var name = (string)p["name"];
                        var args = p["arguments"] as JObject ?? new JObject();
                        // License tools are answered before the license check so a key can still
                        // be installed or inspected while calls are refused.
                        if (Licensing.IsLicenseTool(name))
                            return Result(id, Licensing.Call(name, args));
                        // A refusal is returned as a normal tool result, not a JSON-RPC error.
                        var refusal = Licensing.Refusal();
                        if (refusal != null)
                            return Result(id, refusal);
                        JObject toolResult;
                        try
                        {
                            // vs_session goes to the router's session handler; every other name is
                            // forwarded as a tool call.
                            toolResult = name == "vs_session"
                                ? await _router.SessionAsync(session, args).ConfigureAwait(false)
                                : await _router.CallAsync(session, name, args).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            Program.Log(name + " failed: " + ex.Message);
                            // A failing tool becomes an error result inside a successful reply, so
                            // the client sees the message.
                            toolResult = Router.ErrorResult(ex.Message);
                        }
                        return Result(id, toolResult);
                    default:
                        // Any notifications/ method is dropped without reply, even if it carries
                        // an id.
                        if (methodName.StartsWith("notifications/", StringComparison.Ordinal)) return null;
                        return isNotification ? null : Error(id, -32601, "Method not found: " + methodName);
                }
            }
            catch (Exception ex)
            {
                // Failures outside the tool call map to -32603, and to silence for notifications.
                return isNotification ? null : Error(id, -32603, ex.Message);
            }
        }

        /// <summary>
        /// Recomputed on each access; the same file is written and read by ToolsAsync.
        /// </summary>
        static string CacheFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"VsMcp\bridge-tools.json");

        /// <summary>
        /// Sources in order: the live catalogue of the first listed instance, then the memory copy,
        /// then the disk file, then an empty list; the bridge's own tools are appended in every
        /// case.
        /// </summary>
        async Task<JArray> ToolsAsync(Session session)
        {
            // The catalogue is the instances' own, fetched from one and cached: a bridge with
            // nothing open yet still advertises the right tools.
            JArray tools = null;
            try
            {
                var instances = await _router.InstancesAsync(false).ConfigureAwait(false);
                if (instances.Count > 0)
                {
                    // A separate client on the first instance's port fetches the catalogue.
                    tools = await new VsClient(_token).ListToolsAsync(instances[0].Port).ConfigureAwait(false);
                    // An empty fetch is not cached, so it never overwrites a good earlier list.
                    if (tools.Count > 0)
                    {
                        _toolsCache = tools;
                        // Disk write failures are ignored; the memory copy is already set.
                        try
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile));
                            File.WriteAllText(CacheFile, tools.ToString(Formatting.None));
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception ex) { Program.Log("tools/list from Visual Studio failed: " + ex.Message); }

            // An empty live list falls back to the memory copy as well.
            if (tools == null || tools.Count == 0) tools = _toolsCache;
            if (tools == null)
            {
                // A missing or unreadable file gives an empty list rather than an error.
                try { tools = File.Exists(CacheFile) ? JArray.Parse(File.ReadAllText(CacheFile)) : new JArray(); }
                catch (Exception) { tools = new JArray(); }
            }

            var clean = new JArray();
            // Each tool is deep-cloned so the edits below never change the cached list.
            foreach (var t in tools.OfType<JObject>().Select(t => (JObject)t.DeepClone()))
            {
                var tName = (string)t["name"];
                // Leases are handled by the bridge (see Router); these tools are gone.
                if (tName == "claim_solution" || tName == "release_solution" ||
                    tName == "vs_session" || Licensing.IsLicenseTool(tName)) continue;
                // The lease argument is removed and the solution argument is redescribed as
                // optional.
                var props = t["inputSchema"]?["properties"] as JObject;
                if (props != null)
                {
                    props.Remove("lease");
                    if (props["solution"] is JObject sol)
                        sol["description"] = "Only to reach a different solution: part of its name or path, or a VsMcp port. Omit to use this session's Visual Studio window (see vs_session).";
                    // ToList snapshots the matches first, because removing tokens while
                    // enumerating the array would break the loop.
                    if (t["inputSchema"]["required"] is JArray req)
                        foreach (var r in req.Where(r => (string)r == "lease" || (string)r == "solution").ToList())
                            r.Remove();
                }
                // Only string descriptions are edited: one fixed sentence is cut out, and other
                // text is left alone.
                if (t["description"] is JValue desc && desc.Type == JTokenType.String)
                    t["description"] = ((string)desc).Replace(" Required for every tool except solution_info, instances, claim_solution and release_solution.", "");
                clean.Add(t);
            }
            // vs_session and the license tools are filtered out of the live list above and added
            // once here from the bridge's own definitions.
            clean.Add(Router.SessionTool());
            foreach (var t in Licensing.Tools())
                clean.Add(t);
            return clean;
        }

        /// <summary>
        /// RejectStatus 0 means the request was accepted; any other value comes with RejectReason
        /// and a null Body.
        /// </summary>
        sealed class HttpRequest
        {
            public string Method, Path;
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public byte[] Body;
            public bool KeepAlive = true;
            public int RejectStatus;
            public string RejectReason;
        }
    }
    /// <summary>
    /// One running Visual Studio window as the router reports it; Registered is serialized as
    /// "announced".
    /// </summary>
    internal sealed class VsInstance
    {
        public int Port;
        public int ProcessId;
        public string Solution; // null when no solution is open
        public string VisualStudio;
        public bool Registered;

        /// <summary>
        /// Both names handle a window with no solution: SolutionDir becomes null and Name becomes
        /// "(no solution)".
        /// </summary>
        public string SolutionDir => Solution == null ? null : Path.GetDirectoryName(Solution);
        public string Name => Solution == null ? "(no solution)" : Path.GetFileNameWithoutExtension(Solution);
        public override string ToString() => $"port {Port}: {Solution ?? "(no solution)"}";

        public JObject ToJson() => new JObject
        {
            ["port"] = Port,
            ["process_id"] = ProcessId,
            ["solution"] = Solution,
            ["visual_studio"] = VisualStudio,
            ["announced"] = Registered,
        };
    }
}
