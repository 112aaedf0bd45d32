/*
 * Drives the agent stack end to end against local fakes: an HttpListener that replays OpenAI-style
 * streamed replies, a Python MCP server written to a temp file, a TcpListener that answers
 * line-delimited JSON-RPC, the real Python skill scripts, and the chat tables. Each test makes its
 * own temp folder or loopback port and removes or closes it in finally. Every awaited call goes
 * through Within, so a silent fake fails the test instead of hanging it. The static AgentContext
 * credit state is reset around its one use. The chat-table test runs directly, except under Mono,
 * where it runs in a fresh AppDomain that first installs emitted WPF types.
 */
using AIDesktopTools.Agent;
using AIDesktopTools.Agent.Skills;
using AIDesktopTools.DataItems;
using AIDesktopTools.DBTables;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AIDesktopTools.Tests
{
    /// <summary>
    /// The agent's jobs that run here: a request through OpenAICompatibleProvider, ToolRouter and a skill, wired as
    /// the 智能体 tab (AIAgentAssist) wires them; McpClient/McpSkill against an MCP server process; SketchUpBridgeClient
    /// against its TCP protocol; the shipped skill scripts through ScriptExecutor; the chat round through the DBTables.
    /// </summary>
    [Collection("Config and AIDT_SERVICE_BASE")]
    public class AgentTests
    {
        /// <summary>
        /// Makes a fresh folder per call, named from a GUID in "N" form (32 hex digits, no dashes),
        /// so tests never share files; each caller deletes it recursively in finally.
        /// </summary>
        static string TempDir()
        {
            var d = Path.Combine(Path.GetTempPath(), "aidt_agent_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Races the task against a delay of seconds×1000 ms. If the delay wins, the assertion
        /// fails with "timed out" while the task keeps running. Otherwise the task is awaited
        /// again, which returns its result or rethrows its exception.
        /// </summary>
        static async Task<T> Within<T>(Task<T> task, int seconds = 120)
        {
            Assert.True(await Task.WhenAny(task, Task.Delay(seconds * 1000)) == task, "timed out");
            return await task;
        }

        /// <summary>
        /// Builds a server-sent-events body: each chunk is written compactly as "data: {json}"
        /// followed by a blank line, then the stream ends with "data: [DONE]". Two chunks therefore
        /// give three events. Compact formatting keeps each JSON object on a single data line.
        /// </summary>
        static string Sse(params JObject[] chunks) =>
            string.Concat(chunks.Select(c => "data: " + c.ToString(Newtonsoft.Json.Formatting.None) + "\n\n")) + "data: [DONE]\n\n";

        /// <summary>
        /// Wraps a delta in the streaming chat-completion shape, choices[0].delta with index 0,
        /// which is where the provider looks for text and tool-call fragments.
        /// </summary>
        static JObject Delta(JObject delta) => new JObject { ["choices"] = new JArray(new JObject { ["index"] = 0, ["delta"] = delta }) };

        [Fact]
        public async Task RequestRunsThroughProviderToolRouterAndSkillAndResultReachesNextTurn()
        {
            // args is compact JSON so it can be compared as a string with the arguments the runner
            // rebuilds from fragments, and with what it sends back in the next request.
            string dir = TempDir(), docx = Path.Combine(dir, "weekly.docx");
            var args = new JObject { ["title"] = "周报", ["content"] = "第一段\n- 要点一", ["output_path"] = docx }.ToString(Newtonsoft.Json.Formatting.None);
            var requests = new List<JObject>();
            var auth = new List<string>();
            int port = ConfigAndHttpTests.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // The fake model answers exactly two requests. The first gets a tool call; the second,
            // which already holds the tool result, gets plain text. A third request would get no
            // reply, and Within would then fail the run.
            var serve = Task.Run(async () =>
            {
                for (int i = 0; i < 2; i++)
                {
                    var ctx = await listener.GetContextAsync();
                    JObject body;
                    using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = JObject.Parse(r.ReadToEnd());
                    // Shared lists are written under a lock because the test thread reads them
                    // after the run. Each request records its URL path and Authorization header
                    // for the check at the end.
                    lock (requests) { requests.Add(body); auth.Add(ctx.Request.Url.AbsolutePath + " " + ctx.Request.Headers["Authorization"]); }
                    // Chooses the round by whether any message has role "tool", meaning the runner
                    // has already appended a tool result.
                    bool afterTool = ((JArray)body["messages"]).Any(m => (string)m["role"] == "tool");
                    // The tool call is streamed in three deltas. The first carries id, type, name
                    // and empty arguments; the other two carry the arguments split at character
                    // 10. The runner must join the fragments by index 0 to get args back intact.
                    string sse = afterTool
                        ? Sse(Delta(new JObject { ["content"] = "文档已" }), Delta(new JObject { ["content"] = "生成" }))
                        : Sse(Delta(new JObject { ["tool_calls"] = new JArray(new JObject { ["index"] = 0, ["id"] = "call_1", ["type"] = "function", ["function"] = new JObject { ["name"] = "create_docx", ["arguments"] = "" } }) }),
                              Delta(new JObject { ["tool_calls"] = new JArray(new JObject { ["index"] = 0, ["function"] = new JObject { ["arguments"] = args.Substring(0, 10) } }) }),
                              Delta(new JObject { ["tool_calls"] = new JArray(new JObject { ["index"] = 0, ["function"] = new JObject { ["arguments"] = args.Substring(10) } }) }));
                    var bytes = Encoding.UTF8.GetBytes(sse);
                    ctx.Response.ContentType = "text/event-stream";
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    // Closing the response ends the stream, which lets the runner finish the
                    // round.
                    ctx.Response.Close();
                }
            });
            try
            {
                // As AIAgentAssist: skills in a SkillManager (config switches pdf off), enabled tools into a ToolRouter,
                // ProviderFactory for the active provider, AgentRunner with the prompt and the skills section.
                var sm = new SkillManager();
                // The pdf skill is registered but switched off by config, so its create_pdf tool
                // must not reach the router (checked below).
                sm.Register(new DocxSkill());
                sm.Register(new PdfSkill());
                sm.LoadConfig(new List<SkillConfig> { new SkillConfig { SkillId = "pdf", Enabled = false } });
                // Skills are initialized before RegisterEnabledTools, the order AIAgentAssist
                // uses.
                await sm.InitializeEnabledSkillsAsync(CancellationToken.None);
                var router = new ToolRouter();
                sm.RegisterEnabledTools(router);
                var provider = new AgentProviderConfig { ProviderId = "openai", BaseUrl = "http://127.0.0.1:" + port, ApiKey = "sk-test", Model = "test-model" };
                // Two history messages are passed, so the first request should hold system, user,
                // assistant and then the new user message.
                var runner = new AgentRunner(ProviderFactory.Create(provider, router), router)
                    .WithModel(provider.Model).WithMaxTokens(provider.MaxTokens).WithMaxRounds(20)
                    .WithSystemPrompt("你是设计助手。\n可用工具:" + sm.BuildSkillsPromptSection())
                    .WithConversationHistory(new List<ConversationMessage> { new ConversationMessage { Role = "user", Content = "你好" }, new ConversationMessage { Role = "assistant", Content = "你好！" } });
                var text = new StringBuilder();
                var calls = new List<ToolCallInfo>();
                var results = new List<(string Name, string Result)>();
                // Each callback only collects its events, so the assertions can check every stream
                // event after the run.
                runner.OnTextChunk = c => text.Append(c);
                runner.OnToolCall = c => calls.Add(c);
                runner.OnToolResult = (n, r) => results.Add((n, r));

                var result = await Within(runner.RunAsync("帮我写一份周报", CancellationToken.None));
                // Waits for the server loop to finish both requests. ContinueWith(t => true) turns
                // it into a Task<bool> that completes even if serve faulted, so Within can be
                // reused.
                await Within(serve.ContinueWith(t => true));

                Assert.Equal("completed", result.StopReason);
                // Two rounds: one that ends in the tool call and one that produces the final text.
                Assert.Equal(2, result.RoundsUsed);
                Assert.Equal("文档已生成", text.ToString());
                Assert.Equal("create_docx", Assert.Single(calls).Name);
                Assert.Equal(args, calls[0].Arguments);
                var (name, toolResult) = Assert.Single(results);
                // The docx skill's result names the file it wrote, and the file must exist on
                // disk.
                Assert.Contains(docx, toolResult);
                Assert.True(File.Exists(docx));

                Assert.Equal(2, requests.Count);
                // Both requests must go to /v1/chat/completions under BaseUrl, with the API key
                // sent as a Bearer token.
                Assert.All(auth, a => Assert.Equal("/v1/chat/completions Bearer sk-test", a));
                var first = requests[0];
                Assert.Equal("test-model", (string)first["model"]);
                Assert.True((bool)first["stream"]);
                var toolNames = first["tools"].Select(t => (string)t["function"]["name"]).ToList();
                Assert.Contains("create_docx", toolNames);
                Assert.DoesNotContain("create_pdf", toolNames);
                var msgs = (JArray)first["messages"];
                // The system prompt comes first, then the history in order, then the new request
                // last.
                Assert.Equal(new[] { "system", "user", "assistant", "user" }, msgs.Select(m => (string)m["role"]));
                // The system prompt includes BuildSkillsPromptSection, which must name the enabled
                // tool.
                Assert.Contains("create_docx", (string)msgs[0]["content"]);
                Assert.Equal("帮我写一份周报", (string)msgs[3]["content"]);

                var next = (JArray)requests[1]["messages"];
                // In the second request the last two messages are the assistant turn with the
                // rebuilt tool call and the tool turn that answers it.
                var assistant = next[next.Count - 2];
                Assert.Equal("create_docx", (string)assistant["tool_calls"][0]["function"]["name"]);
                Assert.Equal(args, (string)assistant["tool_calls"][0]["function"]["arguments"]);
                var tool = next.Last();
                Assert.Equal("tool", (string)tool["role"]);
                // The tool message is linked to the call by the id "call_1" streamed in the first
                // delta, and carries the skill's result verbatim.
                Assert.Equal("call_1", (string)tool["tool_call_id"]);
                Assert.Equal(toolResult, (string)tool["content"]);
            }
            finally
            {
                // Closing the listener also ends the server task if it is still waiting for a
                // request.
                listener.Close();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public async Task CancellingEndsARunWhoseServerStopsSendingMidStream()
        {
            int port = ConfigAndHttpTests.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var serve = Task.Run(async () =>
            {
                var ctx = await listener.GetContextAsync();
                ctx.Response.ContentType = "text/event-stream";
                // Chunked transfer lets the fake send one event without a Content-Length. The
                // response is flushed but never closed, so the client's read stays blocked.
                ctx.Response.SendChunked = true;
                var bytes = Encoding.UTF8.GetBytes("data: " + Delta(new JObject { ["content"] = "正在" }).ToString(Newtonsoft.Json.Formatting.None) + "\n\n");
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.OutputStream.Flush();
            });
            try
            {
                var router = new ToolRouter();
                var provider = new AgentProviderConfig { ProviderId = "openai", BaseUrl = "http://127.0.0.1:" + port, ApiKey = "sk-test", Model = "test-model" };
                var runner = new AgentRunner(ProviderFactory.Create(provider, router), router).WithModel(provider.Model);
                var cts = new CancellationTokenSource();
                // The server keeps the connection open and says nothing more after the first chunk; the user then cancels.
                runner.OnTextChunk = c => cts.CancelAfter(300);

                // The first text chunk arms a 300 ms cancel. The 15 s limit fails the test if the
                // runner does not honour the token while blocked on the open stream.
                var result = await Within(runner.RunAsync("你好", cts.Token), 15);

                // A cancelled run is expected to return with StopReason "cancelled", not throw.
                Assert.Equal("cancelled", result.StopReason);
            }
            finally
            {
                // Closing the listener drops the response that was left open.
                listener.Close();
            }
        }

        /// <summary>
        /// A minimal MCP server over stdin/stdout, one JSON-RPC 2.0 message per line. Messages
        /// without an id are notifications and get no reply. initialize echoes the client's
        /// protocolVersion. tools/list answers only after notifications/initialized, so the client
        /// must send that before listing. echo appends the MCP_TEST environment variable, so tests
        /// can see which environment reached the process. fail returns isError true. Any other
        /// request gets error -32601 with the unknown name.
        /// </summary>
        const string McpServerPy = @"import json, os, sys
ready = False
def send(i, **kw):
    sys.stdout.write(json.dumps(dict(jsonrpc='2.0', id=i, **kw)) + '\n'); sys.stdout.flush()
for line in sys.stdin:
    m = json.loads(line); i, meth, p = m.get('id'), m.get('method'), m.get('params') or {}
    if meth == 'notifications/initialized': ready = True
    if i is None: continue
    if meth == 'initialize':
        send(i, result={'protocolVersion': p['protocolVersion'], 'capabilities': {'tools': {}}, 'serverInfo': {'name': 'test-mcp', 'version': '1'}})
    elif meth == 'tools/list' and ready:
        send(i, result={'tools': [
            {'name': 'echo', 'description': 'Echo text', 'inputSchema': {'type': 'object', 'properties': {'text': {'type': 'string'}}, 'required': ['text'], 'additionalProperties': False}},
            {'name': 'fail', 'description': 'Always fails', 'inputSchema': {'type': 'object'}}]})
    elif meth == 'tools/call' and p.get('name') == 'echo':
        send(i, result={'content': [{'type': 'text', 'text': 'echo: ' + p['arguments']['text'] + ' ' + os.environ.get('MCP_TEST', '')}]})
    elif meth == 'tools/call' and p.get('name') == 'fail':
        send(i, result={'content': [{'type': 'text', 'text': 'boom'}], 'isError': True})
    else:
        send(i, error={'code': -32601, 'message': 'unknown: ' + str(p.get('name', meth))})
";

        [Fact]
        public async Task McpClientAndMcpSkillTalkToAnMcpServerProcess()
        {
            string dir = TempDir(), script = Path.Combine(dir, "server.py");
            File.WriteAllText(script, McpServerPy);
            // The test asserts that an interpreter is found rather than skipping when none is.
            string python = ScriptExecutor.FindPython();
            Assert.NotNull(python);
            try
            {
                var client = new McpClient();
                // ConnectAsync is adapted to Task<bool> for Within; t.Wait() inside the
                // continuation rethrows a failed connect, wrapped in an AggregateException.
                await Within(client.ConnectAsync(python, new[] { script }, new Dictionary<string, string> { ["MCP_TEST"] = "on" }, CancellationToken.None).ContinueWith(t => { t.Wait(); return true; }));
                Assert.True(client.IsConnected);
                Assert.Equal("test-mcp", client.ServerName);
                // Tools keep the order the server lists them in, and the input schema is kept as
                // JSON.
                Assert.Equal(new[] { "echo", "fail" }, client.Tools.Select(t => t.Name));
                Assert.Equal("text", (string)client.Tools[0].InputSchema["required"][0]);

                // "on" is the MCP_TEST value given to ConnectAsync, so the environment dictionary
                // reached the server process.
                Assert.Equal("echo: hi on", await Within(client.CallToolAsync("echo", "{\"text\":\"hi\"}", CancellationToken.None)));
                // A result with isError true comes back as its text together with the flag, not as
                // an exception.
                Assert.Equal(("boom", true), await Within(client.CallToolWithErrorFlagAsync("fail", "{}", CancellationToken.None)));
                var ok = await Within(client.ProbeToolAsync("echo", new JObject { ["text"] = "p" }, CancellationToken.None));
                Assert.True(ok.Ok);
                Assert.Equal("echo: p on", ok.Detail);
                // The probe without arguments still reaches the server. A tool error gives Ok
                // false, with the error text as Detail.
                var bad = await Within(client.ProbeToolAsync("fail", CancellationToken.None));
                Assert.False(bad.Ok);
                Assert.Equal("boom", bad.Detail);
                // A JSON-RPC error reply surfaces as InvalidOperationException carrying the
                // server's message.
                var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => client.CallToolAsync("nope", "{}", CancellationToken.None));
                Assert.Contains("unknown: nope", ex.Message);
                client.Dispose();
                Assert.False(client.IsConnected);

                // A different MCP_TEST value, "skill", tells this server process apart from the
                // one the client started.
                var skill = new McpSkill(new McpServerConfig { Id = "test_mcp", Command = python, Args = new[] { script }, Env = new Dictionary<string, string> { ["MCP_TEST"] = "skill" } });
                // InitializeAsync reports its status as text that includes the tool count, here
                // the server's 2 tools.
                Assert.Equal("Connected (2 tools)", await Within(skill.InitializeAsync(CancellationToken.None)));
                Assert.True(skill.IsReady);
                var router = new ToolRouter();
                skill.RegisterTools(router);
                var echoDef = router.GetToolDefinitions().Cast<JObject>().Single(d => (string)d["function"]["name"] == "echo");
                // The registered definition has no additionalProperties, although the server's
                // schema sets it to false.
                Assert.Null(echoDef["function"]["parameters"]["additionalProperties"]);
                Assert.Equal("echo: yo skill", await Within(router.InvokeAsync("echo", "{\"text\":\"yo\"}")));
                // the credit check as AIAgentAssist sets it: no score (0) refuses a paid tool, enough pays its cost
                AgentContext.Reset();
                // Makes echo cost 5 credits. With a score of 0 the router returns the
                // insufficient-credit text as the tool result instead of calling the server.
                AgentContext.ToolCosts["echo"] = 5;
                AgentContext.UserScore = 0;
                Assert.Contains("积分不足", await Within(router.InvokeAsync("echo", "{\"text\":\"yo\"}")));
                // With 7 credits the call goes through and its cost is deducted: 7 − 5 leaves 2.
                AgentContext.UserScore = 7;
                Assert.Equal("echo: yo skill", await Within(router.InvokeAsync("echo", "{\"text\":\"yo\"}")));
                Assert.Equal(2, AgentContext.UserScore);
                // Resetting clears the cost table and score, so the following call and other tests
                // run without the credit check.
                AgentContext.Reset();
                // Through the router, an isError result arrives as the plain text "boom".
                Assert.Equal("boom", await Within(router.InvokeAsync("fail", "{}")));
                skill.Shutdown();
                Assert.False(skill.IsReady);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public async Task SketchUpBridgeClientSpeaksLineJsonRpcOverLoopback()
        {
            // Port 0 lets the system choose a free port, read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var seen = new List<JObject>();
            // The fake plug-in accepts five connections and reads one request on each, so the
            // client must open a new connection per call. The five match the method list checked
            // at the end.
            var serve = Task.Run(() =>
            {
                for (int n = 0; n < 5; n++)
                {
                    // The writer uses UTF-8 without a BOM and "\n" line endings, so each reply is
                    // exactly one JSON line.
                    using (var c = listener.AcceptTcpClient())
                    using (var s = c.GetStream())
                    using (var r = new StreamReader(s, Encoding.UTF8))
                    using (var w = new StreamWriter(s, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" })
                    {
                        var req = JObject.Parse(r.ReadLine());
                        lock (seen) seen.Add(req);
                        // The reply echoes the request id, which the client can use to match it.
                        var reply = new JObject { ["jsonrpc"] = "2.0", ["id"] = req["id"] };
                        string method = (string)req["method"], tool = (string)req["params"]?["name"];
                        // Only health and tools/call for get_scene_info succeed. Everything else,
                        // including hello, gets -32601 with the tool name, or the method when
                        // there is no tool name.
                        if (method == "health") reply["result"] = new JObject { ["success"] = true, ["plugin"] = "DesignToolbox SketchUp MCP", ["version"] = "0.2.2" };
                        else if (method == "tools/call" && tool == "get_scene_info") reply["result"] = new JObject { ["units"] = "mm", ["entities"] = 3 };
                        else reply["error"] = new JObject { ["code"] = -32601, ["message"] = "no such method: " + (tool ?? method) };
                        w.WriteLine(reply.ToString(Newtonsoft.Json.Formatting.None));
                    }
                }
            });
            try
            {
                using (var client = new SketchUpBridgeClient(port))
                {
                    // hello is refused by this (older) plug-in, so the client falls back to health
                    var hello = await Within(client.HelloAsync(CancellationToken.None));
                    // The fallback answer is built from the health reply: protocol version
                    // "legacy-line-json" plus the plug-in's version. hello therefore uses two
                    // connections, first hello and then health.
                    Assert.Equal("legacy-line-json", (string)hello["result"]["protocol_version"]);
                    Assert.Equal("0.2.2", (string)hello["result"]["version"]);
                    Assert.True(await Within(client.IsHealthyAsync(2000, CancellationToken.None)));
                    // Tool results are returned as the reply's result object itself.
                    var scene = await Within(client.CallToolAsync("get_scene_info", new JObject { ["limit"] = 1 }, CancellationToken.None));
                    Assert.Equal(3, (int)scene["entities"]);
                    // Null arguments are sent as an empty object (checked below). The error
                    // message is the server's text, unchanged.
                    var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => client.CallToolAsync("explode", null, CancellationToken.None));
                    Assert.Equal("no such method: explode", ex.Message);
                }
                // Waits up to 10 s for the fake to finish its five connections before reading what
                // it saw.
                await Within(serve.ContinueWith(t => true), 10);
                Assert.Equal(new[] { "hello", "health", "health", "tools/call", "tools/call" }, seen.Select(s => (string)s["method"]));
                Assert.Equal(1, (int)seen[3]["params"]["arguments"]["limit"]);
                Assert.True(JToken.DeepEquals(new JObject(), seen[4]["params"]["arguments"]));
                // Every request has its own id, including the ones sent on separate connections.
                Assert.Equal(seen.Count, seen.Select(s => (int)s["id"]).Distinct().Count());
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// Runs a skill script with the arguments as a JSON string and a 120000 ms limit. The tests
        /// pass names relative to the skills folder as well as absolute paths.
        /// </summary>
        static async Task<string> Run(string script, JObject args) =>
            await Within(ScriptExecutor.RunPythonScriptAsync(script, args.ToString(), 120000));

        [Fact]
        public async Task ShippedSkillScriptsWriteDocumentsAndReadThemBack()
        {
            string dir = TempDir();
            try
            {
                string docx = Path.Combine(dir, "a.docx"), xlsx = Path.Combine(dir, "b.xlsx"), pdf1 = Path.Combine(dir, "1.pdf"), pdf2 = Path.Combine(dir, "2.pdf"), merged = Path.Combine(dir, "m.pdf"), pptx = Path.Combine(dir, "c.pptx");
                // Each create script's result names the file it wrote. The matching read script
                // must then return the title, paragraph and bullet text.
                Assert.Contains(docx, await Run("docx/create_docx.py", new JObject { ["title"] = "项目周报", ["content"] = "# 进展\n第一段文字\n- 要点一", ["output_path"] = docx }));
                var docText = await Run("docx/read_docx.py", new JObject { ["file_path"] = docx });
                Assert.Contains("项目周报", docText);
                Assert.Contains("第一段文字", docText);
                Assert.Contains("要点一", docText);

                Assert.Contains(xlsx, await Run("xlsx/create_xlsx.py", new JObject { ["sheet_name"] = "人员", ["headers"] = new JArray("姓名", "年龄"), ["rows"] = new JArray(new JArray("张三", "25"), new JArray("李四", "30")), ["output_path"] = xlsx }));
                var sheet = JObject.Parse(await Run("xlsx/read_xlsx.py", new JObject { ["file_path"] = xlsx }));
                Assert.Equal("人员", (string)sheet["sheet_name"]);
                Assert.Equal(new[] { "姓名", "年龄" }, sheet["headers"].Select(h => (string)h));
                Assert.Equal("李四", (string)sheet["rows"][1][0]);
                Assert.Equal(30, (int)sheet["rows"][1][1]);

                Assert.Contains(pdf1, await Run("pdf/create_pdf.py", new JObject { ["title"] = "Alpha", ["content"] = "Alpha page text", ["output_path"] = pdf1 }));
                // The second PDF is made without a title, so titles can be omitted.
                Assert.Contains(pdf2, await Run("pdf/create_pdf.py", new JObject { ["content"] = "Beta page text", ["output_path"] = pdf2 }));
                // Merging keeps the list order, which the read below checks by comparing text
                // positions.
                Assert.Contains(merged, await Run("pdf/merge_pdf.py", new JObject { ["file_paths"] = new JArray(pdf1, pdf2), ["output_path"] = merged }));
                var pdfText = await Run("pdf/read_pdf.py", new JObject { ["file_path"] = merged });
                // The read output starts with a page-count header, here for 2 pages.
                Assert.StartsWith("共 2 页", pdfText);
                Assert.True(pdfText.IndexOf("Alpha page text") < pdfText.IndexOf("Beta page text"));
                // page_range "2" limits the read to the second page, so text from page one is
                // absent.
                Assert.DoesNotContain("Alpha", await Run("pdf/read_pdf.py", new JObject { ["file_path"] = merged, ["page_range"] = "2" }));

                var slides = new JArray(new JObject { ["title"] = "现状", ["content"] = "- 客厅采光不足" }, new JObject { ["title"] = "方案", ["content"] = "打通阳台" });
                Assert.Contains(pptx, await Run("pptx/create_pptx.py", new JObject { ["title"] = "改造提案", ["slides"] = slides, ["output_path"] = pptx }));
                // Three slides: a title slide followed by one slide per entry in slides.
                Assert.Equal(3, SlideTexts(pptx).Count);
                Assert.Contains("改造提案", SlideTexts(pptx)[0]);
                Assert.Contains("客厅采光不足", SlideTexts(pptx)[1]);

                // the deck serves as a built-in template for the template engine of create_pptx
                string templates = Path.Combine(dir, "templates"), fromTpl = Path.Combine(dir, "d.pptx");
                Directory.CreateDirectory(templates);
                File.Copy(pptx, Path.Combine(templates, "cream_test.pptx"));
                // The template is found by its name without extension in the given folder; an
                // unknown name is reported as unavailable.
                Assert.True(PptTemplateEngine.IsTemplateAvailable("cream_test", templates));
                Assert.False(PptTemplateEngine.IsTemplateAvailable("missing", templates));
                // Returns the slide count of the new deck: a title slide plus one slide for the
                // single entry, not the template's three.
                Assert.Equal(2, PptTemplateEngine.CreateFromTemplate("cream_test", templates, "新提案", "2025", new JArray(new JObject { ["title"] = "总结", ["content"] = "完成" }), fromTpl));
                var tplTexts = SlideTexts(fromTpl);
                Assert.Equal(2, tplTexts.Count);
                Assert.Contains("新提案", tplTexts[0]);
                Assert.Contains("总结", tplTexts[1]);

                // the shipped built-in templates, through the skill's create_pptx: the deck keeps the template's theme
                string Theme(string p) { using (var z = ZipFile.OpenRead(p)) using (var r = new StreamReader(z.GetEntry("ppt/theme/theme1.xml").Open())) return r.ReadToEnd(); }
                var router = new ToolRouter();
                // Goes through the skill's registered create_pptx tool, the path the agent uses,
                // rather than calling the script directly.
                new PptxSkill().RegisterTools(router);
                foreach (var name in new[] { "beige_interior", "cream_minimal" })
                {
                    string deck = Path.Combine(dir, name + ".pptx");
                    Assert.Contains("使用模板: " + name, await Within(router.InvokeAsync("create_pptx", new JObject { ["template"] = name, ["title"] = "新提案", ["slides"] = slides, ["output_path"] = deck }.ToString())));
                    // theme1.xml must be byte-for-byte the same text as in the shipped template,
                    // which shows the deck was built from it.
                    Assert.Equal(Theme(Path.Combine(ScriptExecutor.GetSkillsDir(), "pptx", "templates", name + ".pptx")), Theme(deck));
                    Assert.Equal(3, SlideTexts(deck).Count);
                    Assert.Contains("客厅采光不足", SlideTexts(deck)[1]);
                }

                // failures come back as {"error": ...}
                Assert.Contains("文件不存在", (string)JObject.Parse(await Run("docx/read_docx.py", new JObject { ["file_path"] = Path.Combine(dir, "none.docx") }))["error"]);
                // Failures come back as a JSON object with an error field rather than as an
                // exception, even when the script does not exist.
                Assert.Contains("脚本不存在", (string)JObject.Parse(await Run("docx/no_such.py", new JObject()))["error"]);
                string crash = Path.Combine(dir, "crash.py"), slow = Path.Combine(dir, "slow.py");
                File.WriteAllText(crash, "import sys\nprint('partial')\nraise RuntimeError('bad input')\n");
                File.WriteAllText(slow, "import time\ntime.sleep(30)\n");
                // A script that crashes after printing output reports the exception type and
                // message in error.
                Assert.Contains("RuntimeError: bad input", (string)JObject.Parse(await Run(crash, new JObject()))["error"]);
                // The 1000 ms limit ends the 30 s sleep well before Within's 120 s, and error
                // reports a timeout.
                Assert.Contains("超时", (string)JObject.Parse(await Within(ScriptExecutor.RunPythonScriptAsync(slow, "{}", 1000)))["error"]);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Returns the raw XML of each slide, since Contains on the XML is enough to find text. The
        /// regex keeps only ppt/slides/slideN.xml, leaving out rels and layouts. Entries are
        /// ordered by the number as an integer, so slide10 follows slide9, not slide1.
        /// </summary>
        static List<string> SlideTexts(string pptx)
        {
            using (var zip = ZipFile.OpenRead(pptx))
                return zip.Entries.Where(e => System.Text.RegularExpressions.Regex.IsMatch(e.FullName, @"^ppt/slides/slide\d+\.xml$"))
                    .OrderBy(e => int.Parse(System.Text.RegularExpressions.Regex.Match(e.FullName, @"\d+").Value))
                    .Select(e => { using (var r = new StreamReader(e.Open())) return r.ReadToEnd(); }).ToList();
        }

        [Fact]
        public void ChatRoundIsSavedAndLoadedBackThroughTheDbTables()
        {
            // The type Mono.Runtime exists only under Mono, so elsewhere the test runs in the
            // current domain with the real WPF assemblies.
            if (Type.GetType("Mono.Runtime") == null) { SaveAndLoadRound(); return; }
            // its own AppDomain, so the WPF stand-ins below are seen by no other test
            var domain = AppDomain.CreateDomain("chat-db", null, AppDomain.CurrentDomain.SetupInformation);
            // DoCallBack runs a static method inside the new domain. Unloading it drops the
            // emitted assemblies and the resolve handler along with it.
            try { domain.DoCallBack(InStandInDomain); }
            finally { AppDomain.Unload(domain); }
        }

        static void InStandInDomain()
        {
            MonoWpfTypes.Install();
            try { SaveAndLoadRound(); }
            catch (Exception e) { throw new Exception(e.ToString()); }   // crosses the domain boundary
        }

        /// <summary>
        /// Kept as its own, non-inlined method, so the data-item types it uses are loaded when it
        /// is compiled, after Install has hooked AssemblyResolve, and not while InStandInDomain is
        /// compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void SaveAndLoadRound()
        {
            // The current time in ticks serves as a round number that differs on each run and
            // falls under Today.
            long round = DateTime.Now.Ticks;
            var rounds = new ChatRoundTable();
            var history = new ChatHistoryTable();
            // as AIAgentAssist.SendMsg: the round's title row, the user's message, then the agent's answer
            rounds.Add(round, "帮我写一份周报");
            // A second Add for the same round must keep the first title (checked below).
            rounds.Add(round, "第二条消息不改标题");
            var human = new AIAChatMsgItem { ChatMsg = "帮我写一份周报", ChatRole = AIAChatRole.Human, ChatRound = round };
            var ai = new AIAChatMsgItem { ChatMsg = "[调用工具] 创建Word文档\n文档已生成 'ok'", ChatRole = AIAChatRole.AI, ChatRound = round };
            history.Add(human);
            history.Add(ai);
            try
            {
                var item = rounds.GetRoundHistory(DateTimeType.Today).Single(r => r.ChatRound == round);
                Assert.Equal("帮我写一份周报", item.RoundTitle);
                var loaded = history.GetHistory(item);
                Assert.Equal(new[] { AIAChatRole.Human, AIAChatRole.AI }, loaded.Select(m => m.ChatRole));
                Assert.Equal(new[] { human.ChatMsg, ai.ChatMsg }, loaded.Select(m => m.ChatMsg));
                // For this AI message the display text equals the stored message.
                Assert.Equal(ai.ChatMsg, loaded[1].ChatMsgDisplay);
                Assert.Equal("AI", loaded[1].RoleTitle);
                Assert.Contains(history.GetRoundHistory(DateTimeType.Today), h => h.ChatRound == round && h.Title == "帮我写一份周报");

                Assert.Equal(0, rounds.UpdateRoundTitleById(item.Id, "周报（改）"));   // sqlite rc: 0 = ok
                Assert.Equal("周报（改）", rounds.GetRoundHistory(DateTimeType.Today).Single(r => r.ChatRound == round).RoundTitle);
                // Rows are deleted from both tables. GetHistory by round number then checks that
                // no messages remain.
                rounds.deleteByChatRound(item);
                history.deleteByChatRound(item);
                Assert.DoesNotContain(rounds.GetRoundHistory(DateTimeType.Today), r => r.ChatRound == round);
                Assert.Empty(history.GetHistory(round));
            }
            finally
            {
                // Deletes again by round number, so a failed assertion leaves no rows behind.
                // After a successful run these calls find nothing left to delete.
                rounds.deleteByChatRound(new AIAChatRoundItem { ChatRound = round });
                history.deleteByChatRound(new AIAChatRoundItem { ChatRound = round });
            }
        }

        /// <summary>
        /// Mono has no WPF. The chat data items hold four WPF types (Visibility, BitmapImage, FrameworkElement,
        /// HorizontalAlignment) and AIAChatRole builds its avatars from pack: URIs; in the test's own AppDomain these
        /// get empty stand-ins from an in-memory assembly and the pack scheme is registered as WPF registers it.
        /// </summary>
        static class MonoWpfTypes
        {
            /// <summary>
            /// Emitted assemblies by simple name. The placeholder entry makes Count &gt; 0, which
            /// marks the resolve hook as installed.
            /// </summary>
            static readonly Dictionary<string, Assembly> Made = new Dictionary<string, Assembly>();

            public static void Install()
            {
                lock (Made)
                {
                    // Later calls return at once, so a domain never gets a second handler.
                    if (Made.Count > 0) return;
                    Made[""] = null;
                    // The pack scheme gets a generic parser with an authority part and no default
                    // port (-1), so pack: URIs can be built.
                    if (!UriParser.IsKnownScheme("pack")) UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
                    // AssemblyResolve fires only when normal loading fails. Only the two WPF names
                    // are answered; null for any other lets that load fail as usual.
                    AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
                    {
                        var name = new AssemblyName(e.Name).Name;
                        if (name != "PresentationCore" && name != "PresentationFramework") return null;
                        lock (Made)
                        {
                            // Each assembly is emitted once, on first request, under the lock
                            // because resolution can happen on any thread.
                            if (!Made.TryGetValue(name, out var a)) Made[name] = a = Make(name);
                            return a;
                        }
                    };
                }
            }

            /// <summary>
            /// Emits a run-only in-memory assembly with one module, holding just the types that
            /// name needs.
            /// </summary>
            static Assembly Make(string name)
            {
                var ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Run);
                var mb = ab.DefineDynamicModule(name);
                // Defines a public int enum whose literals are numbered from 0 in the order given.
                void Enum(string type, params string[] values)
                {
                    var eb = mb.DefineEnum(type, TypeAttributes.Public, typeof(int));
                    for (int i = 0; i < values.Length; i++) eb.DefineLiteral(values[i], i);
                    eb.CreateType();
                }
                // Defines a public class with a default constructor. When argument types are
                // given, it also gets a constructor with that signature that only calls object's
                // constructor, so a call such as new BitmapImage(uri) succeeds and ignores its
                // argument.
                void Class(string type, params Type[] ctorArgs)
                {
                    var tb = mb.DefineType(type, TypeAttributes.Public | TypeAttributes.Class);
                    tb.DefineDefaultConstructor(MethodAttributes.Public);
                    if (ctorArgs.Length > 0)
                    {
                        var il = tb.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, ctorArgs).GetILGenerator();
                        il.Emit(OpCodes.Ldarg_0);
                        il.Emit(OpCodes.Call, typeof(object).GetConstructor(Type.EmptyTypes));
                        il.Emit(OpCodes.Ret);
                    }
                    tb.CreateType();
                }
                // PresentationCore gets Visibility and BitmapImage; any other name, in practice
                // PresentationFramework, gets HorizontalAlignment and FrameworkElement.
                if (name == "PresentationCore")
                {
                    Enum("System.Windows.Visibility", "Visible", "Hidden", "Collapsed");
                    Class("System.Windows.Media.Imaging.BitmapImage", typeof(Uri));
                }
                else
                {
                    Enum("System.Windows.HorizontalAlignment", "Left", "Center", "Right", "Stretch");
                    Class("System.Windows.FrameworkElement");
                }
                return ab;
            }
        }
    }
}
