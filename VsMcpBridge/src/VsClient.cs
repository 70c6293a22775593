using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VsMcpBridge
{
    /// <summary>
    /// Speak MCP HTTP (JSON-RPC over POST /mcp, bearer token) to the server inside a Visual
    /// Studio instance.
    /// </summary>
    sealed class VsClient
    {
        public const int BasePort = 8765;
        public const int MaxInstances = 25;

        static readonly HttpClient Http;
        static VsClient()
        {
            var client = new HttpClient(new HttpClientHandler { UseProxy = false });
            // The shared client never times out by itself; each call passes its own limit through
            // a CancellationTokenSource, so probes can use 3 s and other calls longer limits on
            // the same instance.
            client.Timeout = Timeout.InfiniteTimeSpan;   // per-request timeout below
            Http = client;
        }

        readonly string _token;
        int _nextId;

        public VsClient(string token) { _token = token; }

        public string Token { get { return _token; } }

        /// <summary>Bearer token: VSMCP_TOKEN, else VSMCP_AUTH (with or without the "Bearer "
        /// prefix), else the file %APPDATA%\VsMcp\token.txt.</summary>
        public static string LoadToken()
        {
            string t = Environment.GetEnvironmentVariable("VSMCP_TOKEN");
            if (!string.IsNullOrWhiteSpace(t)) return t.Trim();
            string a = Environment.GetEnvironmentVariable("VSMCP_AUTH");
            if (!string.IsNullOrWhiteSpace(a))
            {
                a = a.Trim();
                // The prefix is 7 characters ("Bearer " with its space), so "bearer abc" yields
                // "abc"; a value without the prefix is used as is.
                return a.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? a.Substring(7).Trim() : a;
            }
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VsMcp", "token.txt");
            // An empty or whitespace-only file counts as no token. A file that is there but cannot
            // be read gives a token no one knows, so the service refuses every request rather
            // than running without authentication.
            try { if (File.Exists(file)) { t = File.ReadAllText(file).Trim(); return t.Length > 0 ? t : null; } } catch (Exception) { return Guid.NewGuid().ToString("N"); }
            return null;
        }

        // --- discovery -------------------------------------------------------------------

        /// <summary>Ask the instance on <paramref name="port"/> which solution it has.</summary>
        public async Task<VsInstance> ProbeAsync(int port)
        {
            try
            {
                var result = await CallToolAsync(port, "solution_info", new JObject(), TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                string text = (string)result["content"]?[0]?["text"];
                // A missing text item or a tool-reported error both mean the port is treated as
                // having no usable instance.
                if (text == null || (bool?)result["isError"] == true) return null;
                JObject info = JObject.Parse(text);
                return new VsInstance
                {
                    Port = port,
                    ProcessId = (int?)info["process_id"] ?? 0,
                    Solution = (string)info["solution"],
                    VisualStudio = (string)info["visual_studio"],
                };
            }
            catch (Exception)
            {
                return null; // nothing listening there, wrong address, or answers about something else
            }
        }

        // --- RPC -------------------------------------------------------------------------

        /// <summary>Call one tool; returns the tool's result object (MCP content item). Throws
        /// for protocol errors.</summary>
        public async Task<JObject> CallToolAsync(int port, string tool, JObject args, TimeSpan timeout)
        {
            JObject result = await PostAsync(port, "tools/call", new JObject
            {
                ["name"] = tool,
                ["arguments"] = args,
            }, timeout).ConfigureAwait(false);

            var error = result["error"] as JObject;
            if (error != null)
                throw new InvalidOperationException(string.Format("port {0}: {1}", port, (string)error["message"]));

            // A reply with neither error nor result object yields an empty JObject rather than
            // null.
            return result["result"] as JObject ?? new JObject();
        }

        /// <summary>The instance's MCP tool list.</summary>
        public async Task<JArray> ListToolsAsync(int port)
        {
            JObject result = await PostAsync(port, "tools/list", new JObject(), TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            return result["result"]?["tools"] as JArray ?? new JArray();
        }

        async Task<JObject> PostAsync(int port, string method, JObject prms, TimeSpan timeout)
        {
            var body = new JObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = Interlocked.Increment(ref _nextId),
                ["method"] = method,
                ["params"] = prms,
            };
            using (var request = new HttpRequestMessage(HttpMethod.Post, string.Format("http://127.0.0.1:{0}/mcp", port)))
            using (var cts = new CancellationTokenSource(timeout))
            {
                request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                request.Headers.Accept.ParseAdd("application/json");
                // Both types are offered, but the reply is always parsed as one JSON object, so a
                // streamed event answer would fail in JObject.Parse.
                request.Headers.Accept.ParseAdd("text/event-stream");
                if (_token != null) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _token);

                // Set only by SendAsync; a cancel from the timeout token is turned into a
                // TimeoutException so callers see which port went quiet rather than a bare
                // cancellation.
                HttpResponseMessage response;
                try
                {
                    response = await Http.SendAsync(request, cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw new TimeoutException(string.Format(
                        "port {0}: no answer within {1} s (the tool may still be running there).", port, (int)timeout.TotalSeconds));
                }

                using (response)
                {
                    // The body is read before the status check so the error message can carry
                    // whatever the server sent back with a failing status.
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException(string.Format("port {0}: HTTP {1} {2}", port, (int)response.StatusCode, text));
                    return JObject.Parse(text);
                }
            }
        }
    }
}
