// Stand-in for the back end and the cloud services that AIDesktopTools calls (accounts, history, materials,
// pay, and the render / edit / 3D / video / describe / chat services). Not the real services: it runs on
// 127.0.0.1 for tests and by hand, routes by URL path only, keeps everything in memory and computes each
// answer from the request it was given. This file: HTTP plumbing, request parsing and the account back end.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIn
{
    /// <summary>One parsed request: query string, urlencoded, multipart (with files) and JSON bodies all fill F.</summary>
    public class Req
    {
        public HttpListenerContext Ctx;
        public string Method, Path, Token = "";
        public Dictionary<string, string> F = new Dictionary<string, string>();
        public List<(string Field, string Name, byte[] Data)> Files = new List<(string, string, byte[])>();
        public JObject Json;
        public byte[] Body = new byte[0];
        public string this[string k] => F.TryGetValue(k, out var v) ? v : "";
    }

    public partial class StandInServer
    {
        class Acct
        {
            public string Account, Password, Nick, Avatar, LastSign = "", Memory = "";
            public int Score, ConSign;
            public List<JObject> Logs = new List<JObject>();
        }
        class Order { public string No; public Acct Owner; public int Score; public bool Paid, Credited; }
        class Material { public string Title, Tag, Thumb, Res, Desc; public int Sort, GhAction; }

        // Day 1..7 rewards of the sign-in cycle.
        static readonly int[] SignRewards = { 5, 5, 10, 10, 15, 15, 20 };
        // Actions the home cards may carry (the client switches on these names); it adds WindowCapRender and Img2DXF itself.
        static readonly string[] NavActions = { "MaoPiAutoRender", "EmptyRoomNSoftDesign", "3Ddetailedrender", "SuRender", "ArchPlanDesign", "ArchAerialRender", "ArchDetailRender", "AIText2Image", "NanoBananaPro", "ReplicateAIRedraw", "ReplaceBg", "MoreDetail", "RoomFurnRemove", "RemoveWatermark", "FengGeZhuanHuan", "ArchFacadeTransfer", "Img2Video", "FurnitureList", "LayoutGeneration", "Trellis-3D", "ObjMultiView", "Sam-body", "MultiObjects3D", "Img2Desc", "MatLibs", "DesignAgent" };

        readonly object gate = new object();
        readonly Dictionary<string, Acct> accounts = new Dictionary<string, Acct>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Acct> tokens = new Dictionary<string, Acct>();
        readonly Dictionary<string, (string Code, string Event)> codes = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Order> orders = new Dictionary<string, Order>();
        readonly List<Material> materials = new List<Material>();
        readonly Dictionary<string, (byte[] Data, string Type)> files = new Dictionary<string, (byte[], string)>();
        readonly Dictionary<string, int> hits = new Dictionary<string, int>();
        readonly Random rnd = new Random();
        HttpListener listener;

        public int Port { get; private set; }
        public string BaseUrl => "http://127.0.0.1:" + Port;

        public void Start(int port = 0)
        {
            if (port == 0) { var t = new TcpListener(IPAddress.Loopback, 0); t.Start(); port = ((IPEndPoint)t.LocalEndpoint).Port; t.Stop(); }
            Port = port;
            listener = new HttpListener();
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener != null && listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync(); } catch { break; }
                    _ = Task.Run(() => Serve(ctx));
                }
            });
        }

        public void Stop() { var l = listener; listener = null; try { l?.Stop(); l?.Close(); } catch { } sdUi?.Stop(); sdApi?.Stop(); }

        // ---- test-only calls ----
        /// <summary>The last verification code handed out for the account, as the SMS/mail would show it.</summary>
        public string LastCode(string account) { lock (gate) return codes.TryGetValue(account, out var c) ? c.Code : null; }
        /// <summary>Marks a pay order paid; nothing else ever does. False for an unknown order.</summary>
        public bool MarkOrderPaid(string orderNo) { lock (gate) { if (!orders.TryGetValue(orderNo ?? "", out var o)) return false; o.Paid = true; return true; } }
        /// <summary>Puts one item into the material library (thumb = the file itself when it is an image).</summary>
        public void AddMaterial(string title, string tag, string fileName, byte[] content, int ghAction = 0)
        {
            string res = PutFile(content, Path.GetExtension(fileName));
            string thumb = Media.ImageExt(content) != null ? res : PutFile(Media.TextImage(title, 64, 64), ".png");
            string desc = PutFile(Encoding.UTF8.GetBytes($"{title}\n{tag}\n{fileName}, {content.Length} bytes"), ".txt");
            lock (gate) materials.Add(new Material { Title = title, Tag = tag, Thumb = thumb, Res = res, Desc = desc, Sort = materials.Count + 1, GhAction = ghAction });
        }
        /// <summary>How many requests reached a path.</summary>
        public int Hits(string path) { lock (gate) return hits.TryGetValue(path, out var n) ? n : 0; }

        // ---- plumbing ----
        static JObject J(params object[] kv)
        {
            var o = new JObject();
            for (int i = 0; i + 1 < kv.Length; i += 2)
                if (kv[i + 1] != null) o[(string)kv[i]] = kv[i + 1] as JToken ?? JToken.FromObject(kv[i + 1]);
            return o;
        }
        static JObject Ok(object msg) => J("code", 1, "msg", msg);
        static JObject Err(string msg) => J("code", 0, "msg", msg);

        static void Reply(Req r, JToken body, int status = 200) => Send(r, status, Encoding.UTF8.GetBytes(body.ToString(Formatting.None)), "application/json; charset=utf-8");

        static void Send(Req r, int status, byte[] data, string type)
        {
            var resp = r.Ctx.Response;
            try { resp.StatusCode = status; resp.ContentType = type; resp.ContentLength64 = data.Length; resp.OutputStream.Write(data, 0, data.Length); }
            finally { try { resp.Close(); } catch { } }
        }

        /// <summary>Writes a streamed (chunked) answer piece by piece, so line readers see each piece as it comes.</summary>
        static void Stream(Req r, string type, IEnumerable<string> pieces)
        {
            var resp = r.Ctx.Response;
            try
            {
                resp.StatusCode = 200; resp.ContentType = type; resp.SendChunked = true;
                foreach (var p in pieces) { var b = Encoding.UTF8.GetBytes(p); resp.OutputStream.Write(b, 0, b.Length); resp.OutputStream.Flush(); System.Threading.Thread.Sleep(5); }
            }
            finally { try { resp.Close(); } catch { } }
        }

        string PutFile(byte[] data, string ext, string stem = null)
        {
            ext = string.IsNullOrEmpty(ext) ? ".bin" : ext.ToLowerInvariant();
            string name = (stem ?? Guid.NewGuid().ToString("N")) + ext;
            string type = ext == ".png" ? "image/png" : ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : ext == ".glb" ? "model/gltf-binary" : ext == ".mp4" ? "video/mp4" : ext == ".txt" ? "text/plain; charset=utf-8" : "application/octet-stream";
            lock (gate) files[name] = (data, type);
            return BaseUrl + "/files/" + name;
        }

        void Serve(HttpListenerContext ctx)
        {
            var r = new Req { Ctx = ctx, Method = ctx.Request.HttpMethod, Path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimEnd('/') };
            try
            {
                Parse(r);
                lock (gate) hits[r.Path] = (hits.TryGetValue(r.Path, out var n) ? n : 0) + 1;
                Route(r);
            }
            catch (Exception ex)
            {
                try { Reply(r, Err("stand-in error: " + ex.Message), 500); } catch { }
            }
        }

        static void Parse(Req r)
        {
            var rq = r.Ctx.Request;
            AddPairs(r.F, rq.Url.Query.TrimStart('?'));
            using (var ms = new MemoryStream()) { rq.InputStream.CopyTo(ms); r.Body = ms.ToArray(); }
            string ct = rq.ContentType ?? "";
            if (ct.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase)) ParseMultipart(r, ct);
            else if (ct.IndexOf("urlencoded", StringComparison.OrdinalIgnoreCase) >= 0) AddPairs(r.F, Encoding.UTF8.GetString(r.Body));
            else if (r.Body.Length > 0 && Encoding.UTF8.GetString(r.Body).TrimStart().StartsWith("{"))
            {
                try { r.Json = JObject.Parse(Encoding.UTF8.GetString(r.Body)); } catch { }
                if (r.Json != null) foreach (var p in r.Json.Properties()) if (p.Value is JValue v) r.F[p.Name] = v.ToString();
            }
            string auth = rq.Headers["Authorization"] ?? "";
            r.Token = new[] { rq.Headers["token"], r["token"], rq.Headers["AppToken"], auth.StartsWith("Bearer ") ? auth.Substring(7) : null }
                .FirstOrDefault(t => !string.IsNullOrWhiteSpace(t))?.Trim() ?? "";
        }

        static void AddPairs(Dictionary<string, string> f, string s)
        {
            foreach (var kv in s.Split('&'))
            {
                if (kv.Length == 0) continue;
                int i = kv.IndexOf('=');
                string k = WebUtility.UrlDecode(i < 0 ? kv : kv.Substring(0, i)), v = i < 0 ? "" : WebUtility.UrlDecode(kv.Substring(i + 1));
                f[k] = v;
            }
        }

        static readonly Regex NameRx = new Regex(@"\bname=(?:""([^""]*)""|([^;\r\n]*))", RegexOptions.IgnoreCase);
        static readonly Regex FileRx = new Regex(@"\bfilename=(?:""([^""]*)""|([^;\r\n]*))", RegexOptions.IgnoreCase);

        static void ParseMultipart(Req r, string ct)
        {
            var m = Regex.Match(ct, @"boundary=""?([^"";]+)""?", RegexOptions.IgnoreCase);
            if (!m.Success) return;
            var latin = Encoding.GetEncoding(28591);
            string s = latin.GetString(r.Body), b = "--" + m.Groups[1].Value;
            int pos = s.IndexOf(b, StringComparison.Ordinal);
            while (pos >= 0)
            {
                int start = pos + b.Length;
                if (start + 2 > s.Length || s.Substring(start, 2) == "--") break;
                int next = s.IndexOf("\r\n" + b, start, StringComparison.Ordinal);
                if (next < 0) break;
                int head = s.IndexOf("\r\n\r\n", start, StringComparison.Ordinal);
                if (head > 0 && head < next)
                {
                    string headers = s.Substring(start, head - start);
                    var nm = NameRx.Match(headers); var fm = FileRx.Match(headers);
                    string name = nm.Success ? nm.Groups[1].Value + nm.Groups[2].Value : "";
                    byte[] data = new byte[next - head - 4];
                    Array.Copy(r.Body, head + 4, data, 0, data.Length);
                    if (fm.Success) r.Files.Add((name, fm.Groups[1].Value + fm.Groups[2].Value.Trim(), data));
                    else r.F[name] = Encoding.UTF8.GetString(data);
                }
                pos = next + 2;
            }
        }

        Acct Me(Req r) { lock (gate) return tokens.TryGetValue(r.Token, out var a) ? a : null; }

        void Route(Req r)
        {
            string p = r.Path;
            string[] seg = p.Split('/');
            if (p.StartsWith("/files/")) { (byte[] Data, string Type) f; bool ok; lock (gate) ok = files.TryGetValue(seg.Last(), out f); if (ok) Send(r, 200, f.Data, f.Type); else Reply(r, Err("NOT_FOUND"), 404); return; }
            if (p.StartsWith("/pay/")) { lock (gate) { orders.TryGetValue(seg.Last(), out var o); Reply(r, o == null ? Err("NOT_FOUND") : Ok(J("order_no", o.No, "score", o.Score, "status", o.Paid ? "paid" : "unpaid"))); } return; }
            // the user agreement and privacy pages that UserCenter and Login open on the back end's host
            if (p == "/agree.html" || p == "/policy.html") { Send(r, 200, Encoding.UTF8.GetBytes("<html><body><h1>" + (p == "/agree.html" ? "用户协议" : "隐私政策") + "</h1></body></html>"), "text/html; charset=utf-8"); return; }
            if (seg.Length >= 4 && seg[1] == "api" && seg[2] == "exehandler") { Backend(r, seg[3]); return; }
            if (CloudRoute(r, seg)) return;
            Reply(r, Err("stand-in: no such path " + p), 404);
        }

        // ---- back end: /api/exehandler/* ----
        void Backend(Req r, string op)
        {
            JObject res;
            lock (gate) res = BackendLocked(r, op);
            Reply(r, res);
        }

        static bool IsAccount(string a) => Regex.IsMatch(a ?? "", @"^(1\d{10}|[^@\s]+@[^@\s]+\.[^@\s]+)$");

        JObject BackendLocked(Req r, string op)
        {
            string account = r["account"].Trim();
            switch (op)
            {
                case "send_code":
                    {
                        string ev = r["event"];
                        if (!IsAccount(account)) return Err("账号格式错误");
                        bool exists = accounts.ContainsKey(account);
                        if (ev == "toolbox_register" && exists) return Err("账号已注册");
                        if (ev != "toolbox_register" && !exists) return Err("账号不存在");
                        // No SMS or mail is sent; the code only goes to the console and to
                        // LastCode.
                        codes[account] = (rnd.Next(100000, 1000000).ToString(), ev);
                        Console.WriteLine($"验证码 {codes[account].Code} -> {account} ({ev})");
                        return Ok(J("account", account, "event", ev));
                    }
                case "register":
                case "resetpwd":
                    {
                        bool reg = op == "register";
                        if (!codes.TryGetValue(account, out var c) || c.Code != r["captcha"].Trim() || c.Event != (reg ? "toolbox_register" : "toolbox_resetpwd")) return Err("验证码错误");
                        if (reg == accounts.ContainsKey(account)) return Err(reg ? "账号已注册" : "账号不存在");
                        if (r["password"].Length < 6) return Err("密码至少6位");
                        codes.Remove(account);
                        if (reg)
                        {
                            string nick = account.Contains("@") ? account.Split('@')[0] : "用户" + account.Substring(account.Length - 4);
                            accounts[account] = new Acct { Account = account, Nick = nick, Avatar = PutFile(Media.TextImage(account, 64, 64), ".png") };
                        }
                        accounts[account].Password = r["password"];
                        return Ok(J("account", account));
                    }
                case "login":
                    {
                        if (!accounts.TryGetValue(account, out var a) || a.Password != r["password"]) return Err("账号或密码错误");
                        string t = Guid.NewGuid().ToString("N");
                        tokens[t] = a;
                        return Ok(J("token", t, "account", a.Account, "nickname", a.Nick, "avatar", a.Avatar, "score", a.Score));
                    }
            }
            if (!tokens.TryGetValue(r.Token, out var me)) return op == "get_sync_logs" ? J("code", 401, "msg", "INVALID_TOKEN") : Err("INVALID_TOKEN");
            string today = DateTime.Now.ToString("yyyy-MM-dd"), yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
            switch (op)
            {
                case "get_uinfo":
                    {
                        int cycle = me.LastSign == today || me.LastSign == yesterday ? (me.ConSign - 1) % 7 + 1 : 0;
                        if (cycle == 7 && me.LastSign != today) cycle = 0;
                        var signs = new JObject();
                        for (int i = 1; i <= 7; i++) signs[i.ToString()] = J("is_signed", i <= cycle ? 1 : 0, "score", SignRewards[i - 1]);
                        return Ok(J("account", me.Account, "nickname", me.Nick, "avatar", me.Avatar, "score", me.Score, "sign_scores", signs, "con_sign_days", cycle == 0 ? 0 : me.ConSign));
                    }
                case "get_score": return Ok(J("score", me.Score));
                case "get_base_info":
                    return Ok(J("recharge_option", new JArray(), "aichat_models", new JArray(ollamaModels.Select(m => J("name", m, "title", m, "is_show", "1"))), "update_info", "", "contact_email", "", "api_cost", ApiCost()));
                case "sign_score":
                    {
                        if (me.LastSign == today) return Err("今日已签到");
                        me.ConSign = me.LastSign == yesterday ? me.ConSign + 1 : 1;
                        me.LastSign = today;
                        int add = SignRewards[(me.ConSign - 1) % 7];
                        me.Score += add;
                        return Ok(J("score", me.Score, "add_score", add, "con_sign_days", me.ConSign, "msg", $"签到成功，积分+{add}"));
                    }
                case "exe_navs":
                    {
                        bool en = r["lang"] == "en";
                        return Ok(new JArray(NavActions.Select(a => J("title", a, "desc", (en ? "Open " : "打开 ") + a, "action", a,
                            "bg", "#" + Media.Hex(a).Substring(0, 6), "thumb", NavThumb(a)))));
                    }
                case "get_matlibs":
                    {
                        int page = Math.Max(1, int.TryParse(r["page"], out var pg) ? pg : 1);
                        var list = materials.Where(m => (r["tag"] == "" || m.Tag == r["tag"]) && (r["keyword"] == "" || m.Title.IndexOf(r["keyword"], StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
                        var data = list.Skip((page - 1) * 20).Take(20).Select(m => J("title", m.Title, "thumb", m.Thumb, "res_url", m.Res, "desc_url", m.Desc, "tag", m.Tag, "sort", m.Sort, "gh_action", m.GhAction));
                        return Ok(J("code", 1, "page", page, "total", list.Count, "has_more", page * 20 < list.Count, "data", new JArray(data)));
                    }
                case "save_webai":
                    {
                        var log = J("id", me.Logs.Count + 1, "add_time", DateTimeOffset.Now.ToUnixTimeSeconds());
                        foreach (var kv in r.F) if (kv.Key != "token") log[kv.Key] = kv.Value;
                        me.Logs.Add(log);
                        return Ok(J("id", log["id"]));
                    }
                case "get_sync_logs":
                    {
                        int page = Math.Max(1, int.TryParse(r["page"], out var pg) ? pg : 1);
                        return Ok(new JArray(Enumerable.Reverse(me.Logs).Skip((page - 1) * 30).Take(30)));
                    }
                case "payqrcode":
                    {
                        int score = int.TryParse(new[] { r["score"], r["amount"], r["num"] }.FirstOrDefault(v => v != ""), out var s) ? s : 0;
                        if (score <= 0) return Err("充值数量错误");
                        var o = new Order { No = "SI" + DateTime.Now.ToString("yyyyMMddHHmmss") + rnd.Next(1000, 10000), Owner = me, Score = score };
                        orders[o.No] = o;
                        return Ok(J("order_no", o.No, "code_url", BaseUrl + "/pay/" + o.No, "score", score, "pay_type", r["pay_type"] + r["type"]));
                    }
                case "query_pay_result":
                    {
                        if (!orders.TryGetValue(r["order_no"], out var o) || o.Owner != me) return Err("订单不存在");
                        if (!o.Paid) return Err("NOT_PAID");
                        if (!o.Credited) { o.Credited = true; me.Score += o.Score; }
                        return Ok(J("order_no", o.No, "status", "paid", "score", me.Score));
                    }
            }
            return Err("INVALID_ACTION");
        }

        // Price table in the shape APICost.parseAPICost reads: {"n": {"pc": service, "value": price}}; the video rows
        // (resolution x duration) give the image-to-video panel its choices, the two render ones a price per render type.
        static JObject ApiCost()
        {
            var o = new JObject();
            void Add(string pc, JToken v) => o[(o.Count + 1).ToString()] = J("pc", pc, "value", v);
            foreach (var s in new[] { "RemoveBgAPI", "ReplicateAPI", "ReplicateLlava13BAPI", "ReplicateMeshAPI", "StableFast3DAPI", "Tripo3dAPI", "RunpodComfyAPI", "ReplaceBgAPI", "RoomFurnRemoveAPI", "RemoveWatermarkAPI", "AIMultiAngleGenAPI", "ReplicateAIRedrawAPI", "NanoBananaV1API", "RunpodComfyArchAPI_FormRefine", "RunpodComfyArchAPI_MatRefine", "RunpodarchAPI", "RunpodAPI_Run", "RunpodComfyAPI_Comfy", "RunpodComfyAPI_PartMaskMod", "RunpodComfyAPI_MaoPiAutoRender", "RunpodComfyAPI_EmptyRoomNSoftDesign", "HouseRenewAPI", "NanoBananaProAPI" })
                Add(s, (2 + s.Length % 9).ToString());
            // The video price is resolution / 240 x seconds, so 480 for 5 s costs 10 and 1080 for
            // 10 s costs 40.
            Add("Replicate_Img2VideoAPI", new JArray(new[] { 480, 720, 1080 }.SelectMany(r => new[] { 5, 10 }.Select(d => J("resolution", r.ToString(), "duration", d.ToString(), "value", (r / 240 * d).ToString())))));
            Add("RunpodComfyAPI_SuRender", J("StructFirst", "6", "EffectFirst", "8"));
            Add("RunpodComfyArchAPI_HighModRender", J("StructFirst", "12", "EffectFirst", "16"));
            return o;
        }

        readonly Dictionary<string, string> navThumbs = new Dictionary<string, string>();
        string NavThumb(string action) => navThumbs.TryGetValue(action, out var u) ? u : navThumbs[action] = PutFile(Media.TextImage(action, 96, 64), ".png");
    }
}
