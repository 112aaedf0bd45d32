// Stand-in for the back end and cloud services of AIDesktopTools: the files its answers are made of, built
// from the input each time — PNG images (from text), a GLB model (a box textured with the input image), an
// MP4-boxed copy of the input, an OBJ/MTL box, and a description text read from an image's header.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIn
{
    public static class Media
    {
        public static string Hex(string s) => string.Concat(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(s ?? "")).Select(b => b.ToString("x2")));

        /// <summary>An image whose two colours and stripes come from the hash of the text.</summary>
        public static byte[] TextImage(string text, int w, int h)
        {
            byte[] k = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
            return Png(w, h, (x, y) =>
            {
                double t = (x + y) / (double)(w + h);
                bool stripe = ((x / Math.Max(1, w / 8) + y / Math.Max(1, h / 8)) % 2 == 0) && (k[(x * 8 / w) % 20] & 1) == 1;
                return Enumerable.Range(0, 3).Select(c => (byte)((k[c] * (1 - t) + k[c + 3] * t) * (stripe ? 0.7 : 1))).ToArray();
            });
        }

        static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n => { uint c = (uint)n; for (int i = 0; i < 8; i++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; return c; }).ToArray();

        public static byte[] Png(int w, int h, Func<int, int, byte[]> rgb)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < h; y++) { raw.WriteByte(0); for (int x = 0; x < w; x++) raw.Write(rgb(x, y), 0, 3); }
            byte[] data = raw.ToArray();
            var z = new MemoryStream(); z.WriteByte(0x78); z.WriteByte(0x9C);
            using (var d = new DeflateStream(z, CompressionMode.Compress, true)) d.Write(data, 0, data.Length);
            uint a = 1, b = 0; foreach (var x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
            z.Write(BE((b << 16) | a), 0, 4);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            Chunk(png, "IHDR", BE((uint)w).Concat(BE((uint)h)).Concat(new byte[] { 8, 2, 0, 0, 0 }).ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static byte[] BE(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] td = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint c = 0xFFFFFFFF; foreach (var x in td) c = CrcTable[(c ^ x) & 0xFF] ^ (c >> 8);
            s.Write(BE((uint)data.Length), 0, 4); s.Write(td, 0, td.Length); s.Write(BE(~c), 0, 4);
        }

        public static string ImageExt(byte[] d)
        {
            if (d == null || d.Length < 12) return null;
            if (d[0] == 0x89 && d[1] == 'P') return ".png";
            if (d[0] == 0xFF && d[1] == 0xD8) return ".jpg";
            if (d[0] == 'G' && d[1] == 'I' && d[2] == 'F') return ".gif";
            if (d[0] == 'B' && d[1] == 'M') return ".bmp";
            if (d[0] == 'R' && d[8] == 'W' && d[9] == 'E') return ".webp";
            return null;
        }

        /// <summary>Width and height read from the image header (0 when unknown).</summary>
        public static (int W, int H) Size(byte[] d)
        {
            switch (ImageExt(d))
            {
                case ".png": return ((d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19], (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23]);
                case ".gif": return (d[6] | d[7] << 8, d[8] | d[9] << 8);
                case ".bmp": return (BitConverter.ToInt32(d, 18), Math.Abs(BitConverter.ToInt32(d, 22)));
                case ".jpg":
                    for (int i = 2; i + 9 < d.Length;)
                    {
                        if (d[i] != 0xFF) { i++; continue; }
                        int m = d[i + 1], len = (d[i + 2] << 8) | d[i + 3];
                        if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) return ((d[i + 7] << 8) | d[i + 8], (d[i + 5] << 8) | d[i + 6]);
                        i += 2 + len;
                    }
                    break;
            }
            return (0, 0);
        }

        /// <summary>A text made from what the image header and bytes tell.</summary>
        public static string Describe(byte[] d, string name)
        {
            if (d == null || d.Length == 0) return "No image was received, so there is nothing to describe.";
            var (w, h) = Size(d);
            string fmt = (ImageExt(d) ?? ".bin").TrimStart('.').ToUpperInvariant();
            string shape = w == 0 || h == 0 ? "of unknown size" : w > h ? "in landscape format" : w < h ? "in portrait format" : "in square format";
            return $"A {fmt} image {shape}, {w} x {h} pixels, {d.Length} bytes, named \"{name}\" (fingerprint {Hex(Convert.ToBase64String(d)).Substring(0, 8)}).";
        }

        /// <summary>An ISO-BMFF file (ftyp + mdat) that carries the input bytes.</summary>
        public static byte[] Mp4(byte[] payload)
        {
            var s = new MemoryStream();
            s.Write(BE(28), 0, 4); s.Write(Encoding.ASCII.GetBytes("ftypisom"), 0, 8); s.Write(BE(0x200), 0, 4); s.Write(Encoding.ASCII.GetBytes("isomiso2mp41"), 0, 12);
            // Only the ftyp and mdat boxes are written, so the file has no moov box and no track
            // or timing for a player to read. A real MP4 video must carry a moov box to be played.
            s.Write(BE((uint)(payload.Length + 8)), 0, 4); s.Write(Encoding.ASCII.GetBytes("mdat"), 0, 4); s.Write(payload, 0, payload.Length);
            return s.ToArray();
        }

        /// <summary>A Wavefront OBJ box shaped after the image's aspect, and &lt;stem&gt;.mtl coloured from the image's hash.</summary>
        public static (byte[] Obj, byte[] Mtl) Obj(byte[] image, string stem)
        {
            var (w, h) = Size(image);
            double a = w > 0 && h > 0 ? (double)w / h : 1;
            string v = string.Concat(Enumerable.Range(0, 8).Select(i => FormattableString.Invariant($"v {((i & 1) * 2 - 1) * Math.Min(1, a):0.###} {((i & 2) - 1) * Math.Min(1, 1 / a):0.###} {((i & 4) / 2 - 1) / 4.0}\n")));
            byte[] k = SHA1.Create().ComputeHash(image ?? new byte[0]);
            return (Encoding.UTF8.GetBytes($"mtllib {stem}.mtl\n{v}usemtl m\nf 1 3 4 2\nf 5 6 8 7\nf 1 2 6 5\nf 3 7 8 4\nf 1 5 7 3\nf 2 4 8 6\n"),
                Encoding.UTF8.GetBytes(FormattableString.Invariant($"newmtl m\nKd {k[0] / 255f:0.00} {k[1] / 255f:0.00} {k[2] / 255f:0.00}\n")));
        }

        /// <summary>A binary glTF 2.0 box shaped after the image's aspect, the image (PNG/JPEG) as its texture.</summary>
        public static byte[] Glb(byte[] image, string name, double aspect = 0)
        {
            var (w, h) = Size(image);
            if (aspect <= 0) aspect = w > 0 && h > 0 ? (double)w / h : 1;
            float[] half = { (float)(aspect >= 1 ? 1 : aspect), (float)(aspect >= 1 ? 1 / aspect : 1), 0.25f };
            var pos = new List<float>(); var nrm = new List<float>(); var uv = new List<float>(); var idx = new List<ushort>();
            for (int ax = 0; ax < 3; ax++)
                foreach (int sg in new[] { 1, -1 })
                {
                    int u = (ax + 1) % 3, v = (ax + 2) % 3, b = pos.Count / 3;
                    foreach (var (cu, cv) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                    {
                        var p = new float[3]; p[ax] = sg * half[ax]; p[u] = cu * half[u]; p[v] = cv * half[v];
                        var n = new float[3]; n[ax] = sg;
                        pos.AddRange(p); nrm.AddRange(n); uv.Add((cu + 1) / 2f); uv.Add(1 - (cv + 1) / 2f);
                    }
                    idx.AddRange((sg > 0 ? new[] { 0, 1, 2, 0, 2, 3 } : new[] { 0, 2, 1, 0, 3, 2 }).Select(i => (ushort)(b + i)));
                }
            var bin = new MemoryStream();
            var views = new JArray();
            void View(byte[] bytes, int? target)
            {
                var v = new JObject { ["buffer"] = 0, ["byteOffset"] = bin.Length, ["byteLength"] = bytes.Length };
                if (target != null) v["target"] = target;
                views.Add(v); bin.Write(bytes, 0, bytes.Length); while (bin.Length % 4 != 0) bin.WriteByte(0);
            }
            byte[] F(List<float> l) => l.SelectMany(BitConverter.GetBytes).ToArray();
            View(F(pos), 34962); View(F(nrm), 34962); View(F(uv), 34962); View(idx.SelectMany(BitConverter.GetBytes).ToArray(), 34963);
            string ext = ImageExt(image);
            var mat = new JObject { ["name"] = name + "_mat", ["pbrMetallicRoughness"] = new JObject { ["metallicFactor"] = 0, ["roughnessFactor"] = 0.8 } };
            var gltf = new JObject
            {
                ["asset"] = new JObject { ["version"] = "2.0", ["generator"] = "ServiceStandIn" },
                ["scene"] = 0,
                ["scenes"] = new JArray(new JObject { ["nodes"] = new JArray(0) }),
                ["nodes"] = new JArray(new JObject { ["mesh"] = 0, ["name"] = name }),
                ["meshes"] = new JArray(new JObject { ["name"] = name + "_mesh", ["primitives"] = new JArray(new JObject { ["attributes"] = new JObject { ["POSITION"] = 0, ["NORMAL"] = 1, ["TEXCOORD_0"] = 2 }, ["indices"] = 3, ["material"] = 0 }) }),
                ["accessors"] = new JArray(
                    new JObject { ["bufferView"] = 0, ["componentType"] = 5126, ["count"] = 24, ["type"] = "VEC3", ["min"] = new JArray(-half[0], -half[1], -half[2]), ["max"] = new JArray(half[0], half[1], half[2]) },
                    new JObject { ["bufferView"] = 1, ["componentType"] = 5126, ["count"] = 24, ["type"] = "VEC3" },
                    new JObject { ["bufferView"] = 2, ["componentType"] = 5126, ["count"] = 24, ["type"] = "VEC2" },
                    new JObject { ["bufferView"] = 3, ["componentType"] = 5123, ["count"] = 36, ["type"] = "SCALAR" }),
                ["materials"] = new JArray(mat),
            };
            if (ext == ".png" || ext == ".jpg")
            {
                View(image, null);
                gltf["images"] = new JArray(new JObject { ["bufferView"] = 4, ["mimeType"] = ext == ".png" ? "image/png" : "image/jpeg" });
                gltf["samplers"] = new JArray(new JObject());
                gltf["textures"] = new JArray(new JObject { ["sampler"] = 0, ["source"] = 0 });
                mat["pbrMetallicRoughness"]["baseColorTexture"] = new JObject { ["index"] = 0 };
            }
            else
            {
                byte[] k = SHA1.Create().ComputeHash(image ?? new byte[0]);
                mat["pbrMetallicRoughness"]["baseColorFactor"] = new JArray(k[0] / 255.0, k[1] / 255.0, k[2] / 255.0, 1.0);
            }
            gltf["bufferViews"] = views;
            gltf["buffers"] = new JArray(new JObject { ["byteLength"] = bin.Length });
            byte[] json = Encoding.UTF8.GetBytes(gltf.ToString(Formatting.None));
            int jl = (json.Length + 3) / 4 * 4, bl = (int)bin.Length;
            var o = new MemoryStream();
            void U(uint x) => o.Write(BitConverter.GetBytes(x), 0, 4);
            U(0x46546C67); U(2); U((uint)(12 + 8 + jl + 8 + bl));
            U((uint)jl); U(0x4E4F534A); o.Write(json, 0, json.Length); for (int i = json.Length; i < jl; i++) o.WriteByte(0x20);
            U((uint)bl); U(0x004E4942); bin.Position = 0; bin.CopyTo(o);
            return o.ToArray();
        }
    }
}
