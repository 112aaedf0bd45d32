using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// GLB/glTF binary container utilities.
    ///
    /// glTF only namespaces material / texture / mesh / node names *per file*. Two GLBs loaded
    /// side by side can contain an identically-named material (e.g. "default"). We make every
    /// internal name unique by prefixing it with a per-file token.
    /// </summary>
    public static class GlbUtils
    {
        private const uint GlbMagic = 0x46546C67; // 'glTF'
        private const uint ChunkJson = 0x4E4F534A;

        /// <summary>
        /// Rewrites the JSON chunk of a .glb in place, prefixing every material / image / texture /
        /// mesh / node name with '<paramref name="token"/>_'.
        ///
        /// Only the JSON chunk (index 0) and the container header are touched. The BIN chunk is
        /// copied byte-for-byte, so every buffer & image offset, and every vertex/index, is
        /// unchanged -- the model still renders identically, it just becomes unambiguous.
        /// </summary>
        public static bool MakeInternalNamesUnique(string glbPath, string token = null)
        {
            try
            {
                if (string.IsNullOrEmpty(glbPath) || !File.Exists(glbPath)) return false;
                // The file name is used as the token only when none is given, so callers can pass
                // their own per-file token.
                if (string.IsNullOrEmpty(token)) token = Path.GetFileNameWithoutExtension(glbPath);

                // Names land inside a JSON string -> keep them to a strict identifier-safe set.
                token = Sanitize(token);
                if (string.IsNullOrEmpty(token)) return false;

                byte[] data = File.ReadAllBytes(glbPath);
                if (data.Length < 20) return false;

                // --- 12-byte header: magic, version, total length -------------------------
                if (BitConverter.ToUInt32(data, 0) != GlbMagic) return false; // a plain .gltf ships no BIN
                // Offset 12 is the length of the first chunk's data, and the data begins after its
                // 8-byte chunk header at offset 20.
                uint jsonLen = BitConverter.ToUInt32(data, 12);
                if (BitConverter.ToUInt32(data, 16) != ChunkJson) return false;  // first chunk must be JSON

                long jsonStart = 20;
                if (jsonStart + jsonLen > data.Length) return false;

                // --- patch the JSON --------------------------------------------------------
                string jsonText = Encoding.UTF8.GetString(data, (int)jsonStart, (int)jsonLen);
                var root = JObject.Parse(jsonText);

                var marker = token + "_";
                bool changed = false;
                changed |= TagArray(root, "materials", marker, "mat");
                changed |= TagArray(root, "images",    marker, "img");
                changed |= TagArray(root, "textures",  marker, "tex");
                changed |= TagArray(root, "meshes",    marker, "mesh");
                changed |= TagArray(root, "nodes",     marker, "node");
                // This also returns false when every name was already tagged, and the file is then
                // not rewritten.
                if (!changed) return false;

                byte[] newJsonRaw = Encoding.UTF8.GetBytes(root.ToString(Newtonsoft.Json.Formatting.None));

                // --- repack (JSON chunk padded to 4-byte boundary, as the glTF spec demands) ---
                int pad = (4 - (newJsonRaw.Length % 4)) % 4;

                long oldEnd  = jsonStart + jsonLen;            // remainder = BIN chunk, copied verbatim
                // The remainder starts at the BIN chunk header, so that header and its payload are
                // both copied unchanged.
                int  remain  = (int)(data.Length - oldEnd);
                if (remain < 0) return false;

                long newJsonLen  = newJsonRaw.Length + pad;
                // The total is the 12-byte file header, the 8-byte JSON chunk header, the padded
                // JSON and the copied remainder.
                long totalLength = 12L + 8L + newJsonLen + remain;
                if (totalLength > uint.MaxValue) return false;   // the header stores the length as a 32-bit value

                var tmpPath = glbPath + ".uniq.tmp";
                try
                {
                    using (var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write))
                    using (var bw = new BinaryWriter(fs))
                    {
                        bw.Write(GlbMagic);
                        // Version 2 is always written, whatever version the input header held.
                        bw.Write((uint)2);
                        bw.Write((uint)totalLength);
                        bw.Write((uint)newJsonLen);
                        bw.Write(ChunkJson);
                        bw.Write(newJsonRaw);
                        for (int i = 0; i < pad; i++) bw.Write((byte)0x20); // JSON chunk is space-padded
                        if (remain > 0) bw.Write(data, (int)oldEnd, remain);
                    }

                    // Swap only after the new file is complete so a crash mid-write can never truncate the original model.
                    File.Replace(tmpPath, glbPath, null);
                    return true;
                }
                finally
                {
                    // After a successful Replace the temp file no longer exists. This only removes
                    // a leftover from a failed write or swap.
                    try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
                }
            }
            catch (Exception ex)
            {
                // Parse, IO and replace errors all end here, and the original file is still in
                // place because the swap is the last step.
                Trace.WriteLine("[GlbUtils] MakeInternalNamesUnique failed: " + ex.Message);
                return false;
            }
        }

        private static bool TagArray(JObject root, string key, string marker, string kind)
        {
            var arr = root[key] as JArray;
            if (arr == null) return false;

            bool any = false;
            for (int i = 0; i < arr.Count; i++)
            {
                var obj = arr[i] as JObject;
                if (obj == null) continue; // skip entries that are not JSON objects

                string name = obj["name"]?.ToString();
                // A name that already carries the marker is left alone, so a second run on the
                // same file tags nothing and does not stack prefixes.
                if (string.IsNullOrEmpty(name) || !name.StartsWith(marker, StringComparison.Ordinal))
                {
                    // Synthesise an identifier when the authored one is missing or not yet
                    // tagged: keep the original name inside it so it stays searchable.
                    obj["name"] = string.IsNullOrEmpty(name)
                        ? $"{marker}{kind}_{i}"
                        : $"{marker}{kind}_{Sanitize(name)}_{i}";
                    any = true;
                }
            }
            return any;
        }

        private static string Sanitize(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
                sb.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
            return sb.ToString();
        }
    }
}
