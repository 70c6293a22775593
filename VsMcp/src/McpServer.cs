/*
 * Serves JSON-RPC over a loopback HTTP/1.x listener so MCP clients can drive Visual Studio tools.
 * Start binds a port and launches an accept loop, and each accepted connection runs on its own
 * task that reads requests one at a time. Parse-level rejects are answered directly; other
 * requests go to HandleRequestAsync, which checks Origin, the bearer token, the path and the
 * method before dispatching a single or batched JSON-RPC message. DispatchAsync answers
 * initialize, ping, tools/list and tools/call, and forwards tool calls to VsTools. The token is
 * loaded once in the constructor and only read afterwards by every connection; Dispose cancels the
 * shared token source and stops the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VsMcp
{
    /// <summary>
    /// Minimal MCP server over HTTP (Streamable HTTP transport, JSON-RPC responses only).
    /// </summary>
    internal sealed class McpServer : IDisposable
    {
        /// <summary>
        /// Order matters: the first entry is what initialize offers when a client asks for a
        /// version not in this list.
        /// </summary>
        private static readonly string[] SupportedProtocols = { "2025-06-18", "2025-03-26", "2024-11-05" };
        private static readonly string ServerVersion = typeof(McpServer).Assembly.GetName().Version.ToString(3);
        /// <summary>
        /// Upper bound for Content-Length, 8 MiB (8388608 bytes); a larger value is answered with
        /// 413 before any body byte is read.
        /// </summary>
        private const int MaxBody = 8 * 1024 * 1024;

        private readonly VsTools _tools;
        private readonly Log _log;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private TcpListener _listener;
        /// <summary>
        /// Null means authentication is off. It is set once in the constructor.
        /// </summary>
        private readonly string _token;
        /// <summary>
        /// Guards _lastRejectLog and _rejectsSinceLog, which concurrent connection tasks update
        /// through LogRejected.
        /// </summary>
        private readonly object _rejectLock = new object();
        private DateTime _lastRejectLog = DateTime.MinValue;
        private int _rejectsSinceLog;

        /// <summary>The loaded bearer token, or null when authentication is off.</summary>
        public string Token
        {
            get { return _token; }
        }

        /// <summary>
        /// The token is loaded before Start can bind a port, so it is fixed for the server's
        /// lifetime. The log line states whether clients must send it and where it came from.
        /// </summary>
        public McpServer(VsTools tools, Log log)
        {
            _tools = tools;
            _log = log;
            string source;
            _token = LoadToken(out source);
            _log.Write(_token != null
                ? "Authentication on: clients must send 'Authorization: Bearer <token>' (token from " + source + ")"
                : "Authentication off: no token in VSMCP_TOKEN or " + TokenFile +
                  " - any local process can call this server");
        }

        /// <summary>Where the access token is kept.</summary>
        public static string TokenFile
        {
            // Recomputed on every read from the current user's application data folder, so a
            // process under another account resolves a different path.
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "VsMcp", "token.txt");
            }
        }

        /// <summary>Loads the access token: the VSMCP_TOKEN environment variable wins, then
        /// %APPDATA%\VsMcp\token.txt. Returns null when neither is set (localhost
        /// requests are then accepted without authentication), and a token no client knows
        /// when the file exists but cannot be read.</summary>
        private static string LoadToken(out string source)
        {
            // Stays null on the no-token path.
            source = null;
            string env = Environment.GetEnvironmentVariable("VSMCP_TOKEN");
            if (!string.IsNullOrWhiteSpace(env))
            {
                source = "VSMCP_TOKEN";
                // Trimmed because IsAuthorized also trims the header value, so whitespace around
                // the variable's value does not make every request fail.
                return env.Trim();
            }
            try
            {
                if (File.Exists(TokenFile))
                {
                    string fromFile = File.ReadAllText(TokenFile).Trim();
                    if (fromFile.Length > 0)
                    {
                        source = TokenFile;
                        return fromFile;
                    }
                }
            }
            catch (Exception e)
            {
                // The file is there but cannot be read (locked, access denied): authentication
                // stays on with a token no client knows, so every request is refused.
                source = TokenFile + ", which could not be read (" + e.Message + "): every request is refused";
                // A fresh random GUID in N format, 32 hex digits without dashes, which no client
                // can know.
                return Guid.NewGuid().ToString("N");
            }
            // Reached when the variable is blank and the file is missing or holds only whitespace.
            return null;
        }

        /// <summary>
        /// Throttles logging: a rejection within 10 s of the last logged one is only counted, and
        /// the first one after that window logs the total. Example: rejections at 0 s, 3 s, 7 s and
        /// 12 s log "1" at 0 s, count the next two, then log "3" at 12 s.
        /// </summary>
        private void LogRejected(HttpRequest req)
        {
            string agent;
            req.Headers.TryGetValue("User-Agent", out agent);
            int count;
            lock (_rejectLock)
            {
                _rejectsSinceLog++;
                // Returning inside the lock releases it; the counter has already been incremented.
                if (DateTime.UtcNow - _lastRejectLog < TimeSpan.FromSeconds(10)) return;
                count = _rejectsSinceLog;
                _rejectsSinceLog = 0;
                _lastRejectLog = DateTime.UtcNow;
            }
            // Written outside the lock so log I/O does not hold up other connections that are
            // counting rejections.
            _log.Write("rejected " + count + " request(s) without a valid token from '" +
                       (string.IsNullOrEmpty(agent) ? "unknown client" : agent) + "' " +
                       "(further rejections in the next 10 s are counted in the next message)");
        }

        /// <summary>
        /// Returns true for every request when _token is null. Otherwise the header must start with
        /// "Bearer " (any case), and the rest, trimmed, must equal the token.
        /// </summary>
        private bool IsAuthorized(HttpRequest req)
        {
            if (_token == null) return true;
            string header;
            if (!req.Headers.TryGetValue("Authorization", out header) ||
                !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return false;
            // 7 is the length of "Bearer ".
            return FixedTimeEquals(header.Substring(7).Trim(), _token);
        }

        /// <summary>Comparison that does not run faster on a wrong token.</summary>
        private static bool FixedTimeEquals(string a, string b)
        {
            // Compares UTF-8 bytes without an early exit: the length difference is folded in with
            // XOR, then each byte pair over the shorter length is ORed in. Example: "abc" against
            // "abd" gives 3^3 = 0 and then 'c'^'d' = 7, so diff is 7 and the result is false.
            byte[] x = Encoding.UTF8.GetBytes(a);
            byte[] y = Encoding.UTF8.GetBytes(b);
            int diff = x.Length ^ y.Length;
            for (int i = 0; i < Math.Min(x.Length, y.Length); i++) diff |= x[i] ^ y[i];
            return diff == 0;
        }

        /// <summary>
        /// Binds the first free port in [firstPort, firstPort+attempts). Each Visual Studio instance
        /// binds its own port, so several instances can serve MCP side by side.
        /// </summary>
        public int Start(int firstPort, int attempts)
        {
            // Also stops at 65535; for example, firstPort 65530 with 25 attempts tries only 65530
            // to 65535. The first port that binds is returned.
            for (int port = firstPort; port < firstPort + attempts && port <= 65535; port++)
            {
                TcpListener candidate = null;
                try
                {
                    candidate = new TcpListener(IPAddress.Loopback, port);
                    // no SO_REUSEADDR: on Windows it lets two processes bind the same port, which
                    // would split connections between instances that should be distinct
                    candidate.Server.ExclusiveAddressUse = true;
                    // Throws SocketException when the port is taken; the catch below then moves on
                    // to the next port.
                    candidate.Start();
                    _listener = candidate;
                    // The accept loop runs on the thread pool, so Start returns as soon as the
                    // port is bound.
                    Task.Run(() => AcceptLoopAsync(_cts.Token));
                    return port;
                }
                catch (Exception e) when (e is SocketException || e is ArgumentOutOfRangeException)
                {
                    // Releases the failed listener before the next port is tried; an error while
                    // stopping it is ignored.
                    try { candidate?.Stop(); } catch { }
                }
            }
            // 0 means no port in the range could be bound; callers test port > 0.
            return 0;
        }

        public void Dispose()
        {
            // Cancelling first makes the accept loop treat the exception from Stop as shutdown and
            // exit, instead of logging it and retrying.
            _cts.Cancel();
            try { _listener?.Stop(); } catch { }
        }

        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    TcpClient client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    // Not awaited, so the loop goes straight back to accepting. The same token
                    // stops each connection's loop between requests.
                    _ = Task.Run(() => HandleConnectionAsync(client, ct));
                }
                catch (Exception) when (ct.IsCancellationRequested)
                {
                    // Accept failures after cancellation, such as the one caused by Stop, end the
                    // loop without logging.
                    break;
                }
                catch (Exception e)
                {
                    _log.Write("accept failed: " + e.Message);
                    // Waits 200 ms before retrying so a persistent accept error does not spin the
                    // loop.
                    await Task.Delay(200).ConfigureAwait(false);
                }
            }
        }

        private async Task HandleConnectionAsync(TcpClient client, CancellationToken ct)
        {
            // Disposing the client and stream when the loop ends closes the connection.
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    // Requests on one connection are served in sequence; the next one is not read
                    // until the previous response is written.
                    while (!ct.IsCancellationRequested)
                    {
                        HttpRequest req = await ReadRequestAsync(stream, ct).ConfigureAwait(false);
                        // Null means the peer closed, the header exceeded 64 KiB, the request line
                        // was malformed, or the body was cut short.
                        if (req == null) break;
                        if (req.RejectStatus != 0)
                        {
                            // Sent with Connection: close and followed by a break, because the
                            // body of a rejected request is never read and the stream cannot be
                            // parsed further.
                            await WriteResponseAsync(stream, req.RejectStatus, req.RejectReason,
                                "text/plain", req.RejectReason, false).ConfigureAwait(false);
                            break;
                        }
                        string connection;
                        req.Headers.TryGetValue("Connection", out connection);
                        // HTTP/1.0 stays open only with an explicit "Connection: keep-alive";
                        // other versions stay open unless "Connection: close" is sent. Example:
                        // HTTP/1.1 with no Connection header keeps the connection.
                        bool keepAlive = req.Version == "HTTP/1.0"
                            ? string.Equals(connection, "keep-alive", StringComparison.OrdinalIgnoreCase)
                            : !string.Equals(connection, "close", StringComparison.OrdinalIgnoreCase);
                        await HandleRequestAsync(stream, req, keepAlive).ConfigureAwait(false);
                        if (!keepAlive) break;
                    }
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                catch (Exception e)
                {
                    // IOException and ObjectDisposedException, typical of a client dropping or
                    // shutdown, end the connection silently; only other errors are logged.
                    _log.Write("connection error: " + e.Message);
                }
            }
        }

        /// <summary>
        /// A parsed request. A nonzero RejectStatus means parsing found a problem that is answered
        /// with that status and RejectReason instead of being handled.
        /// </summary>
        private sealed class HttpRequest
        {
            public string Method;
            public string Path;
            /// <summary>
            /// Kept when the request line has only a method and a path.
            /// </summary>
            public string Version = "HTTP/1.1";
            /// <summary>
            /// Names are matched case-insensitively, and a repeated header keeps its last value.
            /// </summary>
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public byte[] Body;
            public int RejectStatus;
            public string RejectReason;
        }

        /// <summary>
        /// Reads the header one byte at a time up to CRLFCRLF so no body byte is consumed, then
        /// reads exactly Content-Length bytes.
        /// </summary>
        private static async Task<HttpRequest> ReadRequestAsync(NetworkStream stream, CancellationToken ct)
        {
            var header = new MemoryStream();
            byte[] one = new byte[1];
            // How many bytes of the \r\n\r\n terminator have been seen, in order.
            int matched = 0;
            while (matched < 4)
            {
                if (await stream.ReadAsync(one, 0, 1, ct).ConfigureAwait(false) == 0) return null;
                header.WriteByte(one[0]);
                // Even positions expect \r and odd ones \n. On a mismatch the count restarts at 1
                // if the byte is \r, since it can begin a new terminator, else at 0. Example:
                // "\r\n\r" then "\r\n\r\n" goes 1, 2, 3, back to 1, then 2, 3, 4.
                matched = one[0] == (matched % 2 == 0 ? (byte)'\r' : (byte)'\n') ? matched + 1
                          : (one[0] == '\r' ? 1 : 0);
                // A header longer than 64 KiB (65536 bytes) returns null, so the connection closes
                // without a response.
                if (header.Length > 64 * 1024) return null;
            }
            // The terminator leaves two empty entries at the end; the header loop skips them
            // because they have no colon.
            string[] lines = Encoding.ASCII.GetString(header.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            // Split on single spaces; fewer than two parts returns null.
            if (requestLine.Length < 2) return null;
            var req = new HttpRequest { Method = requestLine[0].ToUpperInvariant(), Path = requestLine[1] };
            // Upper-cased so "http/1.0" matches the keep-alive test in HandleConnectionAsync.
            if (requestLine.Length >= 3) req.Version = requestLine[2].Trim().ToUpperInvariant();

            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                // Lines with no colon, or with a colon first, are ignored.
                if (colon > 0) req.Headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }

            string transferEncoding;
            // Chunked bodies are not decoded, so any Transfer-Encoding value containing "chunked"
            // gets 411.
            if (req.Headers.TryGetValue("Transfer-Encoding", out transferEncoding) &&
                transferEncoding.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                req.RejectStatus = 411;
                req.RejectReason = "Length Required";
                return req;
            }

            long size = 0;
            string contentLength;
            // With no Content-Length, size stays 0 and the request has an empty body.
            if (req.Headers.TryGetValue("Content-Length", out contentLength) &&
                !long.TryParse(contentLength, out size))
            {
                req.RejectStatus = 400;
                req.RejectReason = "Bad Request";
                return req;
            }
            // After this check size is within 0 to MaxBody, so the cast to int below cannot
            // overflow.
            if (size < 0 || size > MaxBody)
            {
                req.RejectStatus = 413;
                req.RejectReason = "Payload Too Large";
                return req;
            }

            int contentSize = (int)size;
            req.Body = new byte[contentSize];
            int read = 0;
            while (read < contentSize)
            {
                int r = await stream.ReadAsync(req.Body, read, contentSize - read, ct).ConfigureAwait(false);
                // The peer closed before the whole body arrived.
                if (r == 0) return null;
                read += r;
            }
            return req;
        }

        /// <summary>
        /// Writes the status line and headers as ASCII, then the body as UTF-8. Content-Length
        /// counts encoded bytes, so "é" counts 2. Every response carries Cache-Control: no-store
        /// and an explicit Connection header.
        /// </summary>
        private static async Task WriteResponseAsync(NetworkStream stream, int status, string reason,
            string contentType, string body, bool keepAlive,
            IDictionary<string, string> extraHeaders = null)
        {
            // A null body gives a zero-length response, as used for 202 and DELETE.
            byte[] bytes = body != null ? Encoding.UTF8.GetBytes(body) : new byte[0];
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(status).Append(' ').Append(reason).Append("\r\n");
            if (contentType != null) sb.Append("Content-Type: ").Append(contentType).Append("\r\n");
            sb.Append("Content-Length: ").Append(bytes.Length).Append("\r\n");
            sb.Append("Cache-Control: no-store\r\n");
            sb.Append(keepAlive ? "Connection: keep-alive\r\n" : "Connection: close\r\n");
            if (extraHeaders != null)
                foreach (var kv in extraHeaders) sb.Append(kv.Key).Append(": ").Append(kv.Value).Append("\r\n");
            sb.Append("\r\n");
            byte[] head = Encoding.ASCII.GetBytes(sb.ToString());
            await stream.WriteAsync(head, 0, head.Length).ConfigureAwait(false);
            if (bytes.Length > 0) await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            // Flushed so the response goes out before the connection waits on the next request.
            await stream.FlushAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Checks run in a fixed order: Origin, token, path, method, then JSON parsing. The first
        /// failing check answers and returns, and the connection stays open per keepAlive.
        /// </summary>
        private async Task HandleRequestAsync(NetworkStream stream, HttpRequest req, bool keepAlive)
        {
            // Origin check guards against a browser page (DNS-rebinding style) driving the IDE.
            string origin;
            if (req.Headers.TryGetValue("Origin", out origin) && !string.IsNullOrEmpty(origin) && origin != "null")
            {
                Uri uri;
                if (!Uri.TryCreate(origin, UriKind.Absolute, out uri) ||
                    (!uri.IsLoopback && uri.Host != "localhost"))
                {
                    await WriteResponseAsync(stream, 403, "Forbidden", "text/plain",
                        "origin not allowed", keepAlive).ConfigureAwait(false);
                    return;
                }
            }

            // A process owned by another Windows account can connect over loopback but cannot read
            // %APPDATA%. It must present the token to drive Visual Studio.
            if (!IsAuthorized(req))
            {
                // Logged before the reply, subject to the 10-second throttle.
                LogRejected(req);
                await WriteResponseAsync(stream, 403, "Forbidden", "text/plain",
                    "missing or wrong token: send 'Authorization: Bearer <token>' (see " + TokenFile + ")",
                    keepAlive).ConfigureAwait(false);
                return;
            }

            // The query string and trailing slashes are dropped, so "/mcp/?x=1" becomes "/mcp" and
            // "/" becomes "", which is also accepted.
            string path = req.Path.Split('?')[0].TrimEnd('/');
            if (path != "/mcp" && path != "")
            {
                await WriteResponseAsync(stream, 404, "Not Found", "text/plain", "use /mcp", keepAlive).ConfigureAwait(false);
                return;
            }

            if (req.Method == "GET")
            {
                // No server-initiated SSE stream: method not allowed per the transport spec.
                await WriteResponseAsync(stream, 405, "Method Not Allowed", "text/plain", "POST JSON-RPC to /mcp", keepAlive,
                    new Dictionary<string, string> { ["Allow"] = "POST, DELETE" }).ConfigureAwait(false);
                return;
            }
            if (req.Method == "DELETE")
            {
                // Answered with an empty 200; session IDs issued by initialize are not stored, so
                // there is nothing to remove.
                await WriteResponseAsync(stream, 200, "OK", null, null, keepAlive).ConfigureAwait(false);
                return;
            }
            if (req.Method != "POST")
            {
                await WriteResponseAsync(stream, 405, "Method Not Allowed", "text/plain", "POST only", keepAlive).ConfigureAwait(false);
                return;
            }

            JToken message;
            try
            {
                // Any body that is not valid JSON is answered with a -32700 error and HTTP 400.
                message = JToken.Parse(Encoding.UTF8.GetString(req.Body));
            }
            catch (Exception e)
            {
                string err = JsonConvert.SerializeObject(Error(null, -32700, "Parse error: " + e.Message));
                await WriteResponseAsync(stream, 400, "Bad Request", "application/json", err, keepAlive).ConfigureAwait(false);
                return;
            }

            // Shared by all batch items, so an initialize anywhere in a batch sets Mcp-Session-Id
            // on the one HTTP response.
            var responseExtra = new Dictionary<string, string>();
            JToken response;
            var array = message as JArray;
            if (array != null)
            {
                var results = new JArray();
                // Items are dispatched one after another in order. Non-object items get an Invalid
                // request error; notifications add nothing.
                foreach (JToken item in array)
                {
                    JObject r = await DispatchAsync(item as JObject, responseExtra).ConfigureAwait(false);
                    if (r != null) results.Add(r);
                }
                // A batch made only of notifications yields null, which is answered with 202 and
                // no body.
                response = results.Count > 0 ? results : null;
            }
            else
            {
                // A top level that is neither array nor object, such as a bare number, reaches
                // DispatchAsync as null and gets Invalid request.
                response = await DispatchAsync(message as JObject, responseExtra).ConfigureAwait(false);
            }

            if (response == null)
            {
                await WriteResponseAsync(stream, 202, "Accepted", null, null, keepAlive, responseExtra).ConfigureAwait(false);
                return;
            }
            await WriteResponseAsync(stream, 200, "OK", "application/json", response.ToString(Formatting.None), keepAlive,
                responseExtra).ConfigureAwait(false);
        }

        /// <summary>
        /// Result and Error build JSON-RPC 2.0 envelopes; the id is echoed as given, or null when
        /// it is unknown.
        /// </summary>
        private static JObject Result(JToken id, JToken result)
        {
            return new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };
        }

        private static JObject Error(JToken id, int code, string message)
        {
            return new JObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["error"] = new JObject { ["code"] = code, ["message"] = message }
            };
        }

        private async Task<JObject> DispatchAsync(JObject msg, Dictionary<string, string> extraHeaders)
        {
            if (msg == null) return Error(null, -32600, "Invalid request");
            JToken id = msg["id"];
            string method = (string)msg["method"];
            if (method == null) return null;
            // Only the absence of an "id" key marks a notification; "id": null still counts as a
            // request.
            bool isNotification = !msg.ContainsKey("id");
            // Params that are missing or not an object are treated as empty.
            JObject p = msg["params"] as JObject ?? new JObject();

            try
            {
                switch (method)
                {
                    case "initialize":
                    {
                        // A missing or unsupported version negotiates to SupportedProtocols[0].
                        string requested = (string)p["protocolVersion"];
                        string negotiated = Array.IndexOf(SupportedProtocols, requested) >= 0
                            ? requested : SupportedProtocols[0];
                        // Each initialize issues a new id in a response header; later requests are
                        // not checked against it.
                        string sessionId = Guid.NewGuid().ToString("N");
                        extraHeaders["Mcp-Session-Id"] = sessionId;
                        return Result(id, new JObject
                        {
                            ["protocolVersion"] = negotiated,
                            ["capabilities"] = new JObject { ["tools"] = new JObject { ["listChanged"] = false } },
                            ["serverInfo"] = new JObject { ["name"] = "visual-studio", ["version"] = ServerVersion },
                            ["instructions"] =
                                "Drives this Visual Studio instance: build (and read the build log while it runs), " +
                                "read the Error List and Output panes, run tests, check for unsaved editor " +
                                "changes, and control the debugger. Several AI sessions may share these tools: " +
                                "call claim_solution (solution=<name>, owner=<your task>) first and pass solution " +
                                "and the returned lease on every call; a solution claimed by another session " +
                                "answers 'In use'. Release it with release_solution when done. " +
                                "solution_info and instances need no lease."
                        });
                    }
                    case "ping":
                        return Result(id, new JObject());
                    case "tools/list":
                        return Result(id, new JObject { ["tools"] = _tools.ListTools() });
                    case "tools/call":
                    {
                        // Null when "name" is absent; it is passed to RouteAndCallAsync unchanged.
                        string name = (string)p["name"];
                        JObject args = p["arguments"] as JObject ?? new JObject();
                        _log.Write("call " + name + " " + args.ToString(Formatting.None));
                        JObject content;
                        try
                        {
                            // A tool failure is caught here and returned as a normal JSON-RPC
                            // result with isError true, so the client sees the message instead of
                            // a protocol error.
                            JToken value = await _tools.RouteAndCallAsync(name, args).ConfigureAwait(false);
                            content = ToolContent(value, false);
                        }
                        catch (Exception e)
                        {
                            _log.Write(name + " failed: " + e.Message);
                            content = ToolContent(new JObject { ["error"] = e.Message }, true);
                        }
                        return Result(id, content);
                    }
                    default:
                        if (method.StartsWith("notifications/", StringComparison.Ordinal)) return null;
                        return isNotification ? null : Error(id, -32601, "Method not found: " + method);
                }
            }
            catch (Exception e)
            {
                // Failures outside the tool call, such as casting a non-string protocolVersion,
                // become -32603 for requests and nothing for notifications.
                return isNotification ? null : Error(id, -32603, e.Message);
            }
        }

        private static JObject ToolContent(JToken value, bool isError)
        {
            // A string value passes through as is; any other value becomes indented JSON text, so
            // {"a":1} turns into multi-line text.
            string text = value.Type == JTokenType.String ? (string)value : value.ToString(Formatting.Indented);
            return new JObject
            {
                ["content"] = new JArray { new JObject { ["type"] = "text", ["text"] = text } },
                ["isError"] = isError
            };
        }
    }
}
