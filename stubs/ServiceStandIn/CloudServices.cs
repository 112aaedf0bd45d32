// Stand-in for the cloud services AIDesktopTools calls: render / edit / 3D / video / describe tasks
// (accepted with an id, queued on the first query, then done or failed; results made from the input and
// served under /files/), the streamed describe and chat answers (SSE, Ollama NDJSON, agent SSE, OpenAI SSE),
// a local-ComfyUI and a Stability-SD3 look-alike, and the agent's cloud helpers (tools, memory, image upload).
// A task fails when any of its text fields or file names contains "fail".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIn
{
    public partial class StandInServer
    {
        class CloudTask
        {
            public string Id, Svc, Op, Prompt, InputName, Url, BoxesJson;
            public char Fam;
            public bool Fail, Canceled;
            public int Queries;
            public JArray Outs;
            public byte[] Input;
            public JObject Multi;
        }
        class ComfyJob { public int Polls; public bool Fail; public JObject Outputs = new JObject(); }

        // Service segment of /api/<svc>/<op> → answer family: R replicate-like image, S synchronous image,
        // H house-renew image, P replit image (with upscale), V video, D describe (replicate), F 3D model, G 3D at once.
        // Op "comfy" → K (runpod comfy), op "img2video" → V, winimage2prompt with provider=qwen_vl → Q (qwen describe).
        static readonly Dictionary<string, char> Families = new Dictionary<string, char>(StringComparer.OrdinalIgnoreCase)
        {
            ["winfalnano"] = 'R', ["wintext2image"] = 'S', ["winfaleditfunctions"] = 'R', ["editfunctions"] = 'R', ["winlocalwindowrender"] = 'R',
            ["winbflabs"] = 'R', ["Winstyletransfer"] = 'R', ["winhfgptimg"] = 'R', ["winhouserenew"] = 'H', ["web8planfinder"] = 'R',
            ["replicateremovebg"] = 'R', ["replicateairedraw"] = 'R', ["replitimg2video"] = 'V', ["replicate"] = 'R', ["winimage2prompt"] = 'D',
            ["runpod"] = 'R', ["runpodarch"] = 'R', ["replitscreenrender"] = 'P', ["webhfacollagerender"] = 'P', ["winimage2model"] = 'F', ["stablefast3d"] = 'G',
        };
        const string FailText = "stand-in: the task failed, as its input asked (\"fail\")";

        readonly Dictionary<string, CloudTask> tasks = new Dictionary<string, CloudTask>();
        readonly HashSet<string> ollamaModels = new HashSet<string>(), ollamaRunning = new HashSet<string>();
        readonly Dictionary<string, byte[]> comfyFiles = new Dictionary<string, byte[]>(), uploads = new Dictionary<string, byte[]>();
        readonly Dictionary<string, ComfyJob> comfyJobs = new Dictionary<string, ComfyJob>();

        static bool AsksFail(string s) => s != null && s.IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0;
        static IEnumerable<string> Words(string text) => Regex.Split(text, @"(?<=\s)").Where(w => w.Length > 0);
        static string Sse(JToken j) => "data: " + j.ToString(Formatting.None) + "\n\n";

        bool CloudRoute(Req r, string[] seg)
        {
            string p = r.Path;
            if (p.StartsWith("/stream/")) { DescribeStream(r, seg.Last()); return true; }
            if (p == "/api/chat" || p == "/api/tags" || p == "/api/ps" || p == "/api/pull") { Ollama(r, seg[2]); return true; }
            if (p.EndsWith("/agent/chat")) { AgentChat(r); return true; }
            if (p.EndsWith("/agent/tool_result")) { Reply(r, Ok("received")); return true; }
            if (p.EndsWith("/chat/completions")) { OpenAIChat(r); return true; }
            if (p == "/system_stats" || p == "/upload/image" || p == "/prompt" || p == "/view" || p.StartsWith("/history/")) { Comfy(r, seg); return true; }
            if (p.StartsWith("/v2beta/stable-image/") || p.StartsWith("/v1/generation/")) { Sd3(r); return true; }
            if (seg.Length < 4 || seg[1] != "api") return false;
            string svc = seg[2], op = seg[3];
            switch (svc)
            {
                case "agentmemory": Memory(r, op); return true;
                case "agentcloud":
                case "winagenttools":
                    Reply(r, op == "get_tools" ? J("code", 1, "status", 1, "msg", J("tools", new JArray())) : J("code", 0, "status", 0, "msg", op == "get_prompt" ? "NO_PROMPT" : "NO_SUCH_TOOL"));
                    return true;
                case "apptools": ImageUpload(r, seg); return true;
                case "tripo3dapi":
                case "replicatemesh":
                    if (r.Token != "" && Me(r) == null) Reply(r, Err("INVALID_TOKEN")); else if (svc == "tripo3dapi") Tripo(r, op); else Mesh(r, op);
                    return true;
            }
            if (!Families.TryGetValue(svc, out char fam)) return false;
            if (r.Token != "" && Me(r) == null) { Reply(r, Err("INVALID_TOKEN")); return true; }
            if (op == "query" || op.EndsWith("_query") || op == "query_oss_status") Query(r, op); else Submit(r, svc, op, fam);
            return true;
        }

        void Submit(Req r, string svc, string op, char fam)
        {
            if (op == "comfy") fam = 'K';
            else if (op == "img2video") fam = 'V';
            else if (fam == 'D' && r["provider"] == "qwen_vl") fam = 'Q';
            var file = r.Files.OrderBy(f => Regex.IsMatch(f.Field, "^(input_image|img|image)") ? 0 : 1).FirstOrDefault();
            var t = new CloudTask
            {
                Id = Guid.NewGuid().ToString("N"), Svc = svc, Op = op, Fam = fam, Prompt = r["prompt"], Input = file.Data, InputName = file.Name ?? "",
                Fail = r.F.Any(kv => kv.Key != "token" && AsksFail(kv.Value)) || r.Files.Any(f => AsksFail(f.Name)),
            };
            if (t.Input == null) t.Prompt = t.Prompt != "" ? t.Prompt : string.Join(" ", r.F.Where(kv => kv.Key != "token").Select(kv => kv.Value));
            var size = (W: int.TryParse(r["width"], out var w) ? w : 256, H: int.TryParse(r["height"], out var h) ? h : 256);
            var ar = Regex.Match(r["aspect_ratio"], @"^(\d+):(\d+)$");
            if (ar.Success) size = (256, 256 * int.Parse(ar.Groups[2].Value) / Math.Max(1, int.Parse(ar.Groups[1].Value)));
            double k = Math.Min(1, 256.0 / Math.Max(size.W, size.H));
            t.BoxesJson = r["box_prompts"];
            if (t.Input == null && fam != 'D' && fam != 'Q') { t.Input = Media.TextImage(t.Prompt, Math.Max(8, (int)(size.W * k)), Math.Max(8, (int)(size.H * k))); t.InputName = "prompt.png"; }
            switch (fam)
            {
                case 'S': Reply(r, t.Fail ? Err(FailText) : Ok(DoneMsg(t))); return;
                case 'G': Reply(r, t.Fail ? J("code", 0, "msg", J("errors", new JArray(FailText))) : Ok(J("glb_url", Result(t)))); return;
                case 'Q':
                    string text = Media.Describe(t.Input, t.InputName);
                    if (t.Fail) Reply(r, Err(FailText), r["stream"] == "1" ? 500 : 200);
                    else if (r["stream"] == "1")
                        Stream(r, "text/event-stream; charset=utf-8", Words(text).Select(x => Sse(J("choices", new JArray(J("delta", J("content", new JArray(J("text", x)))))))).Concat(new[] { "data: [DONE]\n\n", "event: done\ndata: {}\n\n" }));
                    else Reply(r, Ok(J("output", text, "content", text)));
                    return;
            }
            lock (gate) tasks[t.Id] = t;
            var msg = QueuedMsg(t);
            msg["task_id"] = t.Id;
            if (fam == 'D') msg["urls"] = J("stream", BaseUrl + "/stream/" + t.Id, "get", $"{BaseUrl}/api/{svc}/query?id={t.Id}");
            Reply(r, Ok(msg));
        }

        void Query(Req r, string op)
        {
            string id = r["id"] != "" ? r["id"] : r["task_id"];
            CloudTask t; int n;
            lock (gate) { if (!tasks.TryGetValue(id, out t)) { Reply(r, Err("TASK_NOT_FOUND")); return; } n = op == "query_oss_status" ? t.Queries : ++t.Queries; }
            if (op == "query_oss_status")
                Reply(r, Ok(n > 1 && !t.Fail ? J("task_id", id, "status", "completed", "oss_url", Result(t)) : J("task_id", id, "status", t.Fail ? "failed" : "processing")));
            else Reply(r, Ok(n == 1 ? QueuedMsg(t) : t.Fail ? FailedMsg(t) : DoneMsg(t)));
        }

        static JObject QueuedMsg(CloudTask t)
        {
            switch (t.Fam)
            {
                case 'F': return J("id", t.Id, "status", "pending", "queue_position", 1);
                case 'K': return J("id", t.Id, "status", "IN_QUEUE");
                case 'P': return J("id", t.Id, "request_id", t.Id, "status", "processing", "upscale_status", "processing");
                default: return J("id", t.Id, "request_id", t.Id, "status", "starting");
            }
        }

        static JObject FailedMsg(CloudTask t)
        {
            if (t.Fam == 'K') return J("id", t.Id, "status", "FAILED", "error", FailText, "output", J("status", "error", "message", FailText));
            return J("id", t.Id, "request_id", t.Id, "status", "failed", "error", FailText);
        }

        JObject DoneMsg(CloudTask t)
        {
            string url = Result(t);
            switch (t.Fam)
            {
                case 'F': return J("id", t.Id, "status", "succeeded", "glb_url", url, "multi_objects", t.Multi);
                case 'K': return J("id", t.Id, "status", "COMPLETED", "output", J("images", new JArray(J("image", url, "filename", url.Split('/').Last()))));
                case 'D': return J("id", t.Id, "request_id", t.Id, "status", "succeeded", "output", new JArray(Words(Media.Describe(t.Input, t.InputName))));
            }
            var m = J("id", t.Id, "request_id", t.Id, "status", "succeeded", "output", url, "outputs", new JArray(url), "all_images", new JArray(url),
                "oss_url", url, "fal_output", url, "output_img_url", url, "upscale_status", "completed", "upscaled_output", url);
            if (t.Fam == 'H') { m["output"] = J("images", new JArray(J("image", url, "filename", url.Split('/').Last()))); m["msg"] = J("output", url); }
            return m;
        }

        /// <summary>The task's result file, made once: the input image itself, or a GLB / MP4 built from it.</summary>
        string Result(CloudTask t)
        {
            lock (t)
            {
                if (t.Url != null) return t.Url;
                if (t.Fam == 'F' || t.Fam == 'G')
                {
                    t.Url = PutFile(Media.Glb(t.Input, "standin_" + t.Id.Substring(0, 8)), ".glb");
                    if (t.Op.StartsWith("multiobjects")) t.Multi = MultiObjects(t);
                }
                else if (t.Fam == 'V') t.Url = PutFile(Media.Mp4(t.Input), ".mp4");
                else t.Url = PutFile(t.Input, Media.ImageExt(t.Input) ?? ".bin");
                return t.Url;
            }
        }

        // ---- Tripo3D (upload → image_token, create_task, query_task; inner code 0 as Tripo's) and Replicate mesh
        // (predictions → query: starting, then [thumb, mp4, obj, mtl]; cancel_task with urls.cancel) ----
        void Tripo(Req r, string op)
        {
            CloudTask t; lock (gate) tasks.TryGetValue(op == "create_task" ? r["file_token"] : r["task_id"], out t);
            if (op == "upload") Reply(r, r.Files.Count == 0 || AsksFail(r.Files[0].Name) ? Err(r.Files.Count == 0 ? "NO_FILE" : FailText) : Ok(J("code", 0, "data", J("image_token", NewTask(r, 'F', op).Id))));
            else if (op == "create_task") Reply(r, t == null ? Err("TOKEN_NOT_FOUND") : Ok(J("code", 0, "data", J("task_id", t.Id))));
            else if (t == null) Reply(r, J("code", 0, "status", 0, "msg", "TASK_NOT_FOUND"));
            else Reply(r, J("code", 1, "status", 1, "msg", J("code", 0, "data", Polled(t) == 1 ? J("status", "queued", "progress", 0) : J("status", "success", "progress", 100, "output", J("model", Result(t))))));
        }

        void Mesh(Req r, string op)
        {
            CloudTask t; lock (gate) tasks.TryGetValue(op == "cancel_task" ? r["url"].Split('/').Last() : r["id"], out t);
            if (op == "predictions") { t = r.Files.Count == 0 ? null : NewTask(r, 'M', op); Reply(r, t == null ? Err("NO_FILE") : Ok(J("id", t.Id, "status", "starting"))); }
            else if (op == "cancel_task") { if (t != null) t.Canceled = true; Reply(r, t == null ? Err("TASK_NOT_FOUND") : Ok("canceled")); }
            else if (t == null) Reply(r, J("code", 1, "status", 1, "msg", J("status", "404", "defail", "TASK_NOT_FOUND")));
            else
            {
                int n = Polled(t);
                var m = J("id", t.Id, "status", t.Canceled ? "canceled" : n == 1 ? "starting" : t.Fail ? "failed" : "succeeded", "urls", J("cancel", BaseUrl + "/api/replicatemesh/cancel/" + t.Id));
                if (t.Canceled || t.Fail && n > 1) m["error"] = t.Canceled ? "canceled" : FailText;
                else if (n > 1) lock (t) m["output"] = t.Outs = t.Outs ?? MeshFiles(t);
                Reply(r, J("code", 1, "status", 1, "msg", m));
            }
        }

        CloudTask NewTask(Req r, char fam, string op)
        {
            var f = r.Files[0];
            var t = new CloudTask { Id = Guid.NewGuid().ToString("N"), Svc = r.Path, Op = op, Fam = fam, Input = f.Data, InputName = f.Name, Fail = AsksFail(f.Name) };
            lock (gate) tasks[t.Id] = t;
            return t;
        }

        int Polled(CloudTask t) { lock (gate) return ++t.Queries; }

        JArray MeshFiles(CloudTask t)
        {
            string stem = "standin_" + t.Id.Substring(0, 8);
            var (obj, mtl) = Media.Obj(t.Input, stem);
            return new JArray(Result(t), PutFile(Media.Mp4(t.Input), ".mp4"), PutFile(obj, ".obj", stem), PutFile(mtl, ".mtl", stem));
        }

        JObject MultiObjects(CloudTask t)
        {
            var (w, h) = Media.Size(t.Input);
            JArray boxes; try { boxes = JArray.Parse(t.BoxesJson); } catch { boxes = new JArray(); }
            var glbs = new JArray(); var meta = new JArray();
            foreach (var b in boxes.OfType<JObject>())
            {
                double x0 = (double?)b["x_min"] ?? 0, y0 = (double?)b["y_min"] ?? 0, x1 = (double?)b["x_max"] ?? 1, y1 = (double?)b["y_max"] ?? 1;
                string oid = (string)b["object_id"] ?? glbs.Count.ToString();
                glbs.Add(J("url", PutFile(Media.Glb(t.Input, "object_" + oid, (x1 - x0) / Math.Max(1, y1 - y0)), ".glb"), "object_id", oid));
                double s = Math.Max(x1 - x0, y1 - y0) / Math.Max(1, Math.Max(w, h));
                meta.Add(J("object_id", oid, "scale", new JArray(s, s, s), "rotation", new JArray(0, 0, 0, 1),
                    "translation", new JArray(w > 0 ? (x0 + x1) / w - 1 : 0, 0, h > 0 ? (y0 + y1) / h - 1 : 0)));
            }
            return J("individual_glbs", glbs, "metadata", meta);
        }

        void DescribeStream(Req r, string id)
        {
            CloudTask t; lock (gate) tasks.TryGetValue(id, out t);
            if (t == null || t.Fail) { Reply(r, Err(t == null ? "TASK_NOT_FOUND" : FailText), t == null ? 404 : 500); return; }
            Stream(r, "text/event-stream; charset=utf-8", Words(Media.Describe(t.Input, t.InputName)).Select(x => "data: " + x.TrimEnd() + "\n\n").Concat(new[] { "event: done\ndata: {}\n\n" }));
        }

        // ---- chat: Ollama /api/*, agent cloud /agent/chat, OpenAI-style /chat/completions ----
        static string ChatText(JArray messages)
        {
            var msgs = messages?.OfType<JObject>().ToList() ?? new List<JObject>();
            var last = msgs.LastOrDefault(m => (string)m["role"] == "user");
            var c = last?["content"];
            string text = c is JArray parts ? string.Concat(parts.Select(x => (string)x["text"])) : (string)c ?? "";
            int images = msgs.Sum(m => (m["images"] as JArray)?.Count ?? 0) + msgs.Sum(m => (m["content"] as JArray)?.Count(x => (string)x["type"] == "image_url") ?? 0);
            return ReplyText(text, msgs.Count, images);
        }
        static string ReplyText(string text, int count, int images) =>
            $"Stand-in reply to message {count} ({text.Length} characters{(images > 0 ? $", {images} image(s)" : "")}): you said \"{text}\".";

        void Ollama(Req r, string op)
        {
            string model = r["model"] != "" ? r["model"] : r["name"];
            bool stream = r["stream"] != "False" && r["stream"] != "false";
            string now = DateTime.UtcNow.ToString("o");
            lock (gate)
            {
                if (op == "pull") ollamaModels.Add(model);
                if (op == "tags" || op == "ps")
                {
                    var list = op == "tags" ? ollamaModels : ollamaRunning;
                    // Each model is listed with size 0 and a digest computed from its name. Ollama
                    // reports the model's real byte size and content digest.
                    Reply(r, J("models", new JArray(list.Select(m => J("name", m, "model", m, "size", 0, "digest", Media.Hex(m), "modified_at", now)))));
                    return;
                }
                if (op == "chat" && !ollamaModels.Contains(model)) { Reply(r, J("error", $"model \"{model}\" not found, try pulling it first"), 404); return; }
                // A model stays in the /api/ps list once it has chatted, and nothing ever removes
                // it. Ollama unloads idle models after their keep-alive time, so they drop out of
                // its list.
                if (op == "chat") ollamaRunning.Add(model);
            }
            // A pull accepts any name and streams only two status lines. Ollama fails for an
            // unknown model and, for a real one, streams download progress and digest-verification
            // lines before success.
            if (op == "pull") { if (stream) Stream(r, "application/x-ndjson", new[] { J("status", "pulling manifest"), J("status", "success") }.Select(j => j.ToString(Formatting.None) + "\n")); else Reply(r, J("status", "success")); return; }
            string text = ChatText(r.Json?["messages"] as JArray);
            if (AsksFail(text)) { Reply(r, J("error", FailText), 500); return; }
            // The single answer leaves out the timing and evaluation-count fields that Ollama adds
            // to a finished chat reply.
            if (!stream) { Reply(r, J("model", model, "created_at", now, "message", J("role", "assistant", "content", text), "done", true, "done_reason", "stop")); return; }
            Stream(r, "application/x-ndjson", Words(text).Select(w => J("model", model, "created_at", now, "message", J("role", "assistant", "content", w), "done", false))
                .Concat(new[] { J("model", model, "created_at", now, "message", J("role", "assistant", "content", ""), "done", true, "done_reason", "stop") })
                .Select(j => j.ToString(Formatting.None) + "\n"));
        }

        void AgentChat(Req r)
        {
            if (Me(r) == null) { Reply(r, Err("INVALID_TOKEN"), 401); return; }
            string text = ReplyText(r["content"], 1 + ((r.Json?["history"] as JArray)?.Count ?? 0), (r.Json?["image_urls"] as JArray)?.Count ?? 0);
            var events = AsksFail(r["content"]) ? new[] { J("type", "error", "message", FailText) }
                : Words(text).Select(w => J("type", "content", "content", w)).Concat(new[] { J("type", "done") });
            Stream(r, "text/event-stream; charset=utf-8", events.Select(Sse).Concat(new[] { "data: [DONE]\n\n" }));
        }

        void OpenAIChat(Req r)
        {
            string text = ChatText(r.Json?["messages"] as JArray), id = "chatcmpl-" + Guid.NewGuid().ToString("N").Substring(0, 12), model = r["model"];
            if (AsksFail(text)) { Reply(r, J("error", J("message", FailText, "type", "invalid_request_error")), 400); return; }
            if (r["stream"] != "True" && r["stream"] != "true")
            {
                Reply(r, J("id", id, "object", "chat.completion", "model", model, "choices", new JArray(J("index", 0, "message", J("role", "assistant", "content", text), "finish_reason", "stop")),
                    "usage", J("prompt_tokens", 0, "completion_tokens", Words(text).Count(), "total_tokens", Words(text).Count())));
                return;
            }
            JObject Chunk(JObject delta, string finish) => J("id", id, "object", "chat.completion.chunk", "model", model, "choices", new JArray(J("index", 0, "delta", delta, "finish_reason", finish)));
            Stream(r, "text/event-stream; charset=utf-8", Words(text).Select(w => Sse(Chunk(J("role", "assistant", "content", w), null)))
                .Concat(new[] { Sse(Chunk(new JObject(), "stop")), "data: [DONE]\n\n" }));
        }

        // ---- local ComfyUI look-alike ----
        void Comfy(Req r, string[] seg)
        {
            JObject res;
            lock (gate)
            {
                switch (r.Path)
                {
                    // The version strings are fixed and the device list is empty. ComfyUI reports
                    // its actual versions and one entry for each compute device.
                    case "/system_stats": res = J("system", J("os", "stand-in", "comfyui_version", "stand-in", "python_version", "", "embedded_python", false), "devices", new JArray()); break;
                    case "/upload/image":
                        var f = r.Files.FirstOrDefault();
                        if (f.Data == null) { Reply(r, J("error", "no image"), 400); return; }
                        // An upload with a name already stored here silently replaces the earlier
                        // file and ignores any subfolder. ComfyUI saves it under a new numbered
                        // name unless overwrite is requested.
                        comfyFiles["input/" + f.Name] = f.Data;
                        res = J("name", f.Name, "subfolder", "", "type", "input"); break;
                    case "/prompt":
                        var nodes = r.Json?["prompt"] as JObject;
                        if (nodes == null) { Reply(r, J("error", J("type", "invalid_prompt", "message", "no prompt")), 400); return; }
                        string id = Guid.NewGuid().ToString(), outName = "standin_" + id.Substring(0, 8);
                        var job = new ComfyJob();
                        var inputs = nodes.Properties().Select(n => (Id: n.Name, Type: (string)n.Value["class_type"] ?? "", In: n.Value["inputs"] as JObject ?? new JObject())).ToList();
                        var texts = inputs.SelectMany(n => n.In.Properties().Where(q => q.Value.Type == JTokenType.String && Regex.IsMatch(q.Name, "text|prompt")).Select(q => (string)q.Value)).ToList();
                        job.Fail = texts.Any(AsksFail);
                        var load = inputs.FirstOrDefault(n => n.Type.Contains("LoadImage"));
                        comfyFiles.TryGetValue("input/" + (string)load.In?["image"], out var img);
                        // None of the graph's nodes run. The output is the first LoadImage node's
                        // uploaded file, or an image drawn from the graph's text inputs. ComfyUI
                        // executes the workflow to produce its outputs.
                        img = img ?? Media.TextImage(string.Join(" ", texts), 256, 256);
                        outName += Media.ImageExt(img) ?? ".png";
                        comfyFiles["output/" + outName] = img;
                        var saves = inputs.Where(n => n.Type.Contains("SaveImage") || n.Type.Contains("PreviewImage")).Select(n => n.Id).DefaultIfEmpty("9");
                        foreach (var s in saves) job.Outputs[s] = J("images", new JArray(J("filename", outName, "subfolder", "", "type", "output")));
                        comfyJobs[id] = job;
                        // node_errors is always empty because the nodes are never validated.
                        // ComfyUI checks the graph and rejects an invalid one with its per-node
                        // errors.
                        res = J("prompt_id", id, "number", comfyJobs.Count, "node_errors", new JObject()); break;
                    case "/view":
                        // The lookup key is only type and filename, so the subfolder argument that
                        // ComfyUI's /view also uses is ignored.
                        if (!comfyFiles.TryGetValue((r["type"] == "" ? "output" : r["type"]) + "/" + r["filename"], out var bytes)) { Reply(r, J("error", "not found"), 404); return; }
                        Send(r, 200, bytes, "image/" + (Media.ImageExt(bytes) ?? ".png").TrimStart('.')); return;
                    default:
                        string pid = seg.Last();
                        res = new JObject();
                        if (comfyJobs.TryGetValue(pid, out var j) && ++j.Polls > 1)
                            res[pid] = j.Fail ? J("status", J("status_str", "error", "completed", false), "outputs", new JObject())
                                : J("status", J("status_str", "success", "completed", true), "outputs", j.Outputs);
                        break;
                }
            }
            Reply(r, res);
        }

        // ---- Stability SD3 look-alike: the sent image (or one made from the prompt) comes back ----
        void Sd3(Req r)
        {
            if (AsksFail(r["prompt"])) { Reply(r, J("name", "bad_request", "errors", new JArray(FailText)), 400); return; }
            byte[] img = r.Files.FirstOrDefault(f => f.Field.Contains("image")).Data ?? Media.TextImage(r["prompt"], 256, 256);
            if (r.Path.StartsWith("/v2beta/")) Send(r, 200, img, "image/" + (Media.ImageExt(img) ?? ".png").TrimStart('.'));
            else Reply(r, J("artifacts", new JArray(J("base64", Convert.ToBase64String(img), "seed", Convert.ToInt32(Media.Hex(r["prompt"]).Substring(0, 6), 16), "finishReason", "SUCCESS"))));
        }

        // ---- agent helpers: memory sync and presigned image upload ----
        void Memory(Req r, string op)
        {
            var me = Me(r);
            if (me == null) { Reply(r, Err("INVALID_TOKEN")); return; }
            lock (gate)
            {
                if (op == "sync_up") { me.Memory = r["memory_json"]; Reply(r, Ok("saved")); }
                else Reply(r, J("code", 1, "data", J("memory_json", me.Memory)));
            }
        }

        void ImageUpload(Req r, string[] seg)
        {
            if (seg[3] != "put" && Me(r) == null) { Reply(r, Err("INVALID_TOKEN"), 401); return; }
            lock (gate)
            {
                if (seg[3] == "upload_presign")
                {
                    string id = Guid.NewGuid().ToString("N");
                    uploads[id] = null;
                    Reply(r, J("code", 1, "data", J("putUrl", BaseUrl + "/api/apptools/put/" + id, "reservationId", id, "contentType", r["content_type"])));
                }
                else if (seg[3] == "put" && seg.Length > 4 && uploads.ContainsKey(seg[4])) { uploads[seg[4]] = r.Body; Reply(r, Ok("stored")); }
                else if (seg[3] == "upload_commit" && uploads.TryGetValue(r["reservation_id"], out var data) && data != null)
                    Reply(r, J("code", 1, "data", J("finalUrl", PutFile(data, Media.ImageExt(data) ?? ".bin"))));
                else Reply(r, Err("NO_RESERVATION"));
            }
        }
    }
}
