/*
 * Talks to the SketchUp plugin's loopback server using line-delimited JSON-RPC. Each request opens
 * a fresh TCP connection, writes one JSON line and reads one JSON line back. HelloAsync,
 * IsHealthyAsync and CallToolAsync all go through SendJsonRpcAsync. That method holds a one-slot
 * semaphore, so only one exchange per client runs at a time, and it pushes the blocking socket
 * work onto the thread pool. A reply that carries an error member is turned into an exception
 * before any public method sees it.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    public sealed class SketchUpBridgeClient : IDisposable
    {
        /// <summary>
        /// Matched as a case-insensitive substring of the plugin field in hello and health replies,
        /// not as an exact name.
        /// </summary>
        public const string ExpectedPluginName = "DesignToolbox SketchUp MCP";
        /// <summary>
        /// Used for tool calls; hello uses a fixed 3000 ms and the health check uses the caller's
        /// timeout.
        /// </summary>
        public const int DefaultTimeoutMs = 60000;

        private readonly int _port;
        /// <summary>
        /// One-slot gate shared by every request from this instance, released in SendJsonRpcAsync's
        /// finally block even when the exchange throws.
        /// </summary>
        private readonly SemaphoreSlim _callLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Incremented before use, so the first request sends id 2, the next 3, and so on.
        /// </summary>
        private int _nextRequestId = 1;

        public SketchUpBridgeClient(int port = SketchUpMcpInstaller.DefaultMcpPort)
        {
            _port = port;
        }

        /// <summary>
        /// Tries the hello method first. If that call throws for any reason, including an error
        /// reply, it retries with health and builds a hello-shaped reply from it: protocol_version
        /// is set to legacy-line-json and tools to an empty list. Missing success or plugin fields
        /// default to true and ExpectedPluginName. An exception from the health fallback reaches
        /// the caller.
        /// </summary>
        public async Task<JObject> HelloAsync(CancellationToken ct)
        {
            try
            {
                return await SendJsonRpcAsync("hello", null, 3000, ct).ConfigureAwait(false);
            }
            catch
            {
                var health = await SendJsonRpcAsync("health", null, 3000, ct).ConfigureAwait(false);
                var result = health["result"] as JObject ?? new JObject();
                return new JObject
                {
                    ["jsonrpc"] = "2.0",
                    ["id"] = health["id"],
                    ["result"] = new JObject
                    {
                        ["success"] = result["success"] ?? true,
                        ["plugin"] = result["plugin"] ?? ExpectedPluginName,
                        ["version"] = result["version"] ?? "",
                        ["protocol_version"] = "legacy-line-json",
                        ["tools"] = new JArray()
                    }
                };
            }
        }

        /// <summary>
        /// Healthy means the exchange completed, result is an object whose success is true, and its
        /// plugin field contains ExpectedPluginName. Any exception, including a timeout or an error
        /// reply, is traced and reported as false instead of thrown.
        /// </summary>
        public async Task<bool> IsHealthyAsync(int timeoutMs, CancellationToken ct)
        {
            try
            {
                JObject response = await SendJsonRpcAsync("health", null, timeoutMs, ct).ConfigureAwait(false);
                JObject result = response["result"] as JObject;
                if (response["error"] != null || result == null || result["success"]?.Value<bool>() != true)
                {
                    return false;
                }

                string plugin = result["plugin"]?.ToString() ?? "";
                return plugin.IndexOf(ExpectedPluginName, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[SketchUpBridge] health failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Wraps the tool name and arguments in a tools/call request sent with DefaultTimeoutMs;
        /// null arguments are sent as an empty object.
        /// </summary>
        public async Task<JObject> CallToolAsync(string toolName, JObject arguments, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(toolName))
            {
                throw new ArgumentException("Tool name is required.", nameof(toolName));
            }

            JObject response = await SendJsonRpcAsync(
                "tools/call",
                new JObject
                {
                    ["name"] = toolName,
                    ["arguments"] = arguments ?? new JObject()
                },
                DefaultTimeoutMs,
                ct).ConfigureAwait(false);

            if (response["error"] != null)
            {
                throw new InvalidOperationException(response["error"]?["message"]?.ToString() ?? response["error"].ToString());
            }

            // A result that is not an object is wrapped so callers always get an object; for
            // example, a reply result of 42 comes back as {"value":42}.
            var result = response["result"] as JObject;
            if (result == null)
            {
                result = new JObject();
                result["value"] = response["result"];
            }
            return result;
        }

        private async Task<JObject> SendJsonRpcAsync(string method, JObject parameters, int timeoutMs, CancellationToken ct)
        {
            // Waiting for the lock honours cancellation; once the lock is held, the finally always
            // releases it.
            await _callLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // The socket code blocks, so it runs on a pool thread. The token only stops the
                // work before it starts; after that, the connect wait and the socket timeouts
                // bound how long it runs.
                return await Task.Run(() => SendJsonRpcSync(method, parameters, timeoutMs, ct), ct).ConfigureAwait(false);
            }
            finally
            {
                _callLock.Release();
            }
        }

        private JObject SendJsonRpcSync(string method, JObject parameters, int timeoutMs, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            int requestId = Interlocked.Increment(ref _nextRequestId);
            JObject request = new JObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = requestId,
                ["method"] = method
            };
            if (parameters != null)
            {
                request["params"] = parameters;
            }

            // A new connection per request; the using block closes it after the single reply line
            // is read.
            using (TcpClient client = new TcpClient())
            {
                // The connect is started asynchronously and waited on, so a connect that hangs
                // fails with TimeoutException after timeoutMs.
                IAsyncResult asyncResult = client.BeginConnect(System.Net.IPAddress.Loopback, _port, null, null);
                try
                {
                    if (!asyncResult.AsyncWaitHandle.WaitOne(timeoutMs))
                    {
                        throw new TimeoutException("Timed out connecting to SketchUp MCP plugin.");
                    }

                    // Surfaces a refused or failed connection as the socket exception.
                    client.EndConnect(asyncResult);
                }
                finally
                {
                    asyncResult.AsyncWaitHandle.Close();
                }

                // Each send and each read gets its own timeoutMs budget, so a whole exchange can
                // take longer than timeoutMs in total.
                client.SendTimeout = timeoutMs;
                client.ReceiveTimeout = timeoutMs;

                // The writer emits UTF-8 without a byte-order mark and ends the line with \n,
                // which is the framing used for each message. AutoFlush sends the line at once.
                using (NetworkStream stream = client.GetStream())
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" })
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    writer.WriteLine(request.ToString(Formatting.None));

                    // Reads exactly one reply line; a connection closed without data gives null or
                    // blank and is reported as an IOException.
                    string line = reader.ReadLine();
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        throw new IOException("SketchUp MCP plugin returned no data.");
                    }

                    // Malformed JSON throws from Parse. An error member becomes an
                    // InvalidOperationException carrying error.message, or the whole error text
                    // when there is no message.
                    JObject response = JObject.Parse(line);
                    if (response["error"] != null)
                    {
                        throw new InvalidOperationException(response["error"]?["message"]?.ToString() ?? response["error"].ToString());
                    }
                    return response;
                }
            }
        }

        /// <summary>
        /// Releases only the semaphore; no socket outlives a single request.
        /// </summary>
        public void Dispose()
        {
            _callLock.Dispose();
        }
    }
}
