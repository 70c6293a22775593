/*
 * A minimal MCP client used by every test. Each instance is bound to one port and sends JSON-RPC
 * over a shared HttpClient with the test token. It optionally adds a lease to tool arguments and
 * session headers to requests. Send builds the HTTP request, and Rpc wraps a method call. Try,
 * Call and Fail build on Rpc, and all three turn the tool result's text back into JSON. A module
 * initializer points the data folders, token and program paths at per-process values before any
 * test runs. Programs started by the tests inherit those values.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json.Linq;

namespace VsMcp.Tests
{
    /// Speaks JSON-RPC over HTTP to a VsMcp server or the bridge service, as an MCP client does.
    sealed class Mcp
    {
        public const string Token = "test-token";
        public const int BridgePort = 18764;
        /// <summary>
        /// One client for all instances, with a 300 s timeout so long builds and test runs are not
        /// cut off.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(300) };
        readonly int _port;
        /// <summary>
        /// When set, Try adds this lease to every tool call that does not name its own.
        /// </summary>
        public string Lease;
        /// <summary>
        /// When set, Send adds the session and folder headers to each request.
        /// </summary>
        public string Session;

        public Mcp(int port) { _port = port; }

        /// Every test process gets its own application-data folders (instance files, token, caches)
        /// and the token, which the programs it starts inherit.
        [ModuleInitializer]
        internal static void Isolate()
        {
            string home = Path.Combine(Path.GetTempPath(), "vsmcp-tests-" + Environment.ProcessId);
            foreach (var (name, dir) in new[] { ("XDG_DATA_HOME", "data"), ("XDG_CONFIG_HOME", "config") })
                Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(home, dir)).FullName);
            Environment.SetEnvironmentVariable("VSMCP_TOKEN", Token);
            Environment.SetEnvironmentVariable("VSMCP_BRIDGE_PORT", BridgePort.ToString());
            Environment.SetEnvironmentVariable("VSMCP_DEVENV", Programs.Devenv);
            Environment.SetEnvironmentVariable("DOTNET_CLI_TELEMETRY_OPTOUT", "1");
            // The server under test shares this process and its thread pool with the blocking test calls.
            System.Threading.ThreadPool.SetMinThreads(32, 32);
        }

        public HttpResponseMessage Send(HttpMethod method, string body, string token = Token, string path = "/mcp", Action<HttpRequestMessage> edit = null)
        {
            var req = new HttpRequestMessage(method, "http://127.0.0.1:" + _port + path);
            if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            if (token != null) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            if (Session != null)
            {
                req.Headers.TryAddWithoutValidation("X-VsMcp-Session", Session);
                // The folder is URI-escaped, and a null Folder is sent as an empty value.
                req.Headers.TryAddWithoutValidation("X-VsMcp-Folders", Uri.EscapeDataString(Folder ?? ""));
            }
            edit?.Invoke(req);
            return Http.Send(req);
        }

        public string Folder;

        /// The status code a raw HTTP request head gets (for requests HttpClient will not send).
        public static int RawStatus(int port, string head)
        {
            using var tcp = new System.Net.Sockets.TcpClient("127.0.0.1", port);
            var stream = tcp.GetStream();
            // The bearer token is inserted before the blank line that ends the head. This way the
            // answer depends on the head itself, not on authentication.
            byte[] bytes = Encoding.ASCII.GetBytes(head.Replace("\r\n\r\n", "\r\nAuthorization: Bearer " + Token + "\r\n\r\n"));
            stream.Write(bytes, 0, bytes.Length);
            string status = new StreamReader(stream).ReadLine();
            // The first line reads like "HTTP/1.1 413 ...", so its second space-separated field is
            // the code.
            return int.Parse(status.Split(' ')[1]);
        }

        public JToken Rpc(string method, JObject prms = null)
        {
            // Every request uses id 1 and an empty params object when none is given.
            var msg = new JObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = method, ["params"] = prms ?? new JObject() };
            using var res = Send(HttpMethod.Post, msg.ToString());
            return JToken.Parse(res.Content.ReadAsStringAsync().Result);
        }

        /// A tool's answer: (isError, parsed content text).
        public (bool error, JToken value) Try(string tool, object args = null)
        {
            JObject a = args == null ? new JObject() : JObject.FromObject(args);
            // An explicit `lease` argument wins over the stored one.
            if (Lease != null && a["lease"] == null) a["lease"] = Lease;
            JToken resp = Rpc("tools/call", new JObject { ["name"] = tool, ["arguments"] = a });
            JObject result = (JObject)resp["result"] ?? throw new InvalidOperationException(resp.ToString());
            string text = string.Join("\n", result["content"].Select(c => (string)c["text"]));
            JToken value;
            // Text that is not JSON is kept as a plain string value.
            try { value = JToken.Parse(text); } catch (Exception) { value = text; }
            return ((bool?)result["isError"] == true, value);
        }

        public JToken Call(string tool, object args = null)
        {
            var (error, value) = Try(tool, args);
            if (error) throw new InvalidOperationException(tool + ": " + value);
            return value;
        }

        public string Fail(string tool, object args = null)
        {
            var (error, value) = Try(tool, args);
            if (!error) throw new InvalidOperationException(tool + " did not fail: " + value);
            // Returns the `error` field when the failure text is a JSON object carrying one,
            // otherwise the whole text.
            return value is JObject o && o["error"] != null ? (string)o["error"] : value.ToString();
        }
    }
}
