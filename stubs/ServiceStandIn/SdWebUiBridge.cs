// Stand-in for the local SD WebUI and its WebSocket bridge (python\SDWebUIAPI\main.py) that SDWebUIServer talks to:
// a page on the UI port (the program only checks it listens) and a minimal WebSocket server at /ws on the API port
// (TcpListener: Mono's HttpListener can't accept WebSockets). Each SDWebUIAPIData text frame comes back with data =
// base64 of the UTF-8 reply, or "Error"; a finished txt2Img first sends a binary frame: big-endian data_inner_id + PNG.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIn
{
    public partial class StandInServer
    {
        TcpListener sdUi, sdApi;
        readonly Dictionary<int, int> sdJobs = new Dictionary<int, int>();   // txt2Img data_id → progress polls

        /// <summary>Starts the SD WebUI page and bridge (0 = free port); the program's address is then 127.0.0.1:Ui, its API port Api.</summary>
        public (int Ui, int Api) StartSdWebUi(int uiPort = 0, int apiPort = 0)
        {
            // Every connection gets this same fixed page once its request header has been read,
            // whatever the path or method. The SD WebUI instead serves its own web interface on
            // its port.
            sdUi = Listen(uiPort, s => { Head(s); Raw(s, "HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nConnection: close\r\n\r\n<html><body>SD WebUI stand-in</body></html>"); });
            sdApi = Listen(apiPort, WebSocket);
            return (((IPEndPoint)sdUi.LocalEndpoint).Port, ((IPEndPoint)sdApi.LocalEndpoint).Port);
        }

        static TcpListener Listen(int port, Action<Stream> serve)
        {
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient c;
                    try { c = await l.AcceptTcpClientAsync(); } catch { break; }
                    _ = Task.Run(() => { using (c) try { serve(c.GetStream()); } catch { } });
                }
            });
            return l;
        }

        static string Head(Stream s)
        {
            var b = new List<byte>();
            for (int x; !(b.Count > 3 && b[b.Count - 1] == '\n' && b[b.Count - 3] == '\n') && (x = s.ReadByte()) >= 0;) b.Add((byte)x);
            return Encoding.ASCII.GetString(b.ToArray());
        }

        static void Raw(Stream s, string text) => s.Write(Encoding.UTF8.GetBytes(text), 0, Encoding.UTF8.GetByteCount(text));

        static byte[] ReadN(Stream s, long n)
        {
            var b = new byte[n];
            for (int got = 0, k; got < n; got += k) if ((k = s.Read(b, got, (int)n - got)) <= 0) throw new IOException("closed");
            return b;
        }

        static void Frame(Stream s, int op, byte[] d)
        {
            int n = d.Length;
            var h = new byte[] { (byte)(0x80 | op) }.Concat(n < 126 ? new[] { (byte)n } : n < 65536 ? new byte[] { 126, (byte)(n >> 8), (byte)n } : new byte[] { 127 }.Concat(BitConverter.GetBytes((long)n).Reverse())).Concat(d).ToArray();
            s.Write(h, 0, h.Length);
        }

        void WebSocket(Stream s)
        {
            string head = Head(s), key = Regex.Match(head, @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
            // Only the path and the Sec-WebSocket-Key are checked here. The Upgrade, Connection
            // and Sec-WebSocket-Version headers, which RFC 6455 has a server verify, are not
            // checked, so any GET /ws request carrying a key is upgraded.
            if (!head.StartsWith("GET /ws") || key == "") { Raw(s, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"); return; }
            Raw(s, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: "
                + Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"))) + "\r\n\r\n");
            var msg = new MemoryStream();
            while (true)
            {
                byte[] h = ReadN(s, 2);
                long len = h[1] & 127;
                if (len >= 126) len = ReadN(s, len == 126 ? 2 : 8).Aggregate(0L, (a, x) => a << 8 | x);
                byte[] mask = (h[1] & 128) != 0 ? ReadN(s, 4) : new byte[4], data = ReadN(s, len);
                for (int i = 0; i < data.Length; i++) data[i] ^= mask[i % 4];
                int op = h[0] & 15;
                if (op == 8) { Frame(s, 8, data.Take(2).ToArray()); return; }
                if (op == 9) Frame(s, 10, data);
                if (op >= 8) continue;
                msg.Write(data, 0, data.Length);   // text or binary, and their continuations
                if ((h[0] & 128) == 0) continue;
                SdAnswer(s, JObject.Parse(Encoding.UTF8.GetString(msg.ToArray())));
                msg.SetLength(0);
            }
        }

        void SdAnswer(Stream s, JObject q)
        {
            string data = (string)q["data"] ?? "";
            int id = (int?)q["data_id"] ?? 0, inner = (int?)q["data_inner_id"] ?? 0, n;
            JToken reply = null; byte[] img = null;
            JArray Names(string key, params string[] v) => new JArray(v.Select(x => key == null ? (JToken)x : J(key, x)));
            lock (gate)
                switch ((string)q["api_name"])
                {
                    case "get_sd_models": reply = Names("model_name", "standin_v15.safetensors", "standin_xl.safetensors"); break;
                    case "get_loras": reply = Names("name", "standin_interior", "standin_facade"); break;
                    case "get_samplers": reply = Names("name", "Euler a", "DPM++ 2M Karras"); break;
                    case "controlnet_module_list": reply = Names(null, "none", "canny", "depth"); break;
                    case "controlnet_model_list": reply = Names(null, "control_v11p_sd15_canny", "control_v11f1p_sd15_depth"); break;
                    case "interrupt": reply = $"interrupted {sdJobs.Count} job(s)"; sdJobs.Clear(); break;
                    case "get_progress": if (int.TryParse((string)q["extra"], out int pid) && sdJobs.ContainsKey(pid)) reply = J("progress", Math.Min(1, ++sdJobs[pid] / 2.0)); break;
                    case "query_txt2Img": if (sdJobs.TryGetValue(id, out n)) reply = n >= 2 ? "ready" : "running"; break;
                    case "txt2Img":
                        if (AsksFail(data)) break;
                        if (!sdJobs.TryGetValue(id, out n) || n < 2) { sdJobs[id] = 0; reply = J("data_id", id, "status", "queued"); break; }
                        sdJobs.Remove(id);
                        JObject c; try { c = JObject.Parse(data); } catch (JsonException) { c = new JObject(); }
                        int w = int.TryParse((string)c["size_width"], out n) ? n : 512, hh = int.TryParse((string)c["size_height"], out n) ? n : 512;
                        double k = 256.0 / Math.Max(256, Math.Max(w, hh));
                        img = Media.TextImage((string)c["posText"] ?? (string)c["prompt"] ?? data, Math.Max(8, (int)(w * k)), Math.Max(8, (int)(hh * k)));
                        reply = J("data_id", id, "status", "done");
                        break;
                }
            if (img != null) Frame(s, 2, new[] { (byte)(inner >> 24), (byte)(inner >> 16), (byte)(inner >> 8), (byte)inner }.Concat(img).ToArray());
            q["data"] = reply == null ? "Error" : Convert.ToBase64String(Encoding.UTF8.GetBytes(reply.Type == JTokenType.String ? (string)reply : reply.ToString(Formatting.None)));
            Frame(s, 1, Encoding.UTF8.GetBytes(q.ToString(Formatting.None)));
        }
    }
}
