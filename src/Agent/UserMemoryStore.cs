/*
 * Keeps one in-process UserMemory, loaded lazily from agent_memory.json, and changes it as tool
 * calls, style keywords and notes are recorded. These mutators change memory only, so Save must be
 * called to persist them. BuildPromptSection copies the data under the lock and renders a short
 * bulleted text capped at 400 characters. TrySyncToServer uploads the serialized memory in the
 * background, throttled to one attempt per 300 seconds and only when a login token exists.
 * TryLoadFromServer pulls the remote copy, merges it into local state and saves. Collection
 * changes are made under one shared lock object.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// 用户记忆持久化存储
    /// - 本地 agent_memory.json
    /// - 每5分钟同步到服务端
    /// - 启动时从服务端拉取合并
    /// - 提取 AgentPrompt 偏好注入
    /// </summary>
    public static class UserMemoryStore
    {
        /// <summary>
        /// Shared by Load, Save, every mutator, the prompt snapshot, the upload serialization and
        /// MergeRemote, so the collections are never changed and read at the same moment.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Stays null until Get or Load runs; Get loads it on first use.
        /// </summary>
        private static UserMemory _memory;
        /// <summary>
        /// Unix seconds of the last upload attempt. Starting at 0 lets the first call pass. It is
        /// set before the upload runs, so a skipped or failed upload still waits the full interval.
        /// </summary>
        private static long _lastSyncTime = 0;
        private const int SyncIntervalSeconds = 300; // 5分钟
        private const int MaxCustomNotes = 10;
        private const int MaxStylePreferences = 20;
        /// <summary>
        /// Applied to the finished text by Substring, so the cut can fall mid-line.
        /// </summary>
        private const int PromptMaxChars = 400; // ~100 tokens

        /// <summary>
        /// Resolved once, against the working directory at the time the class is initialized.
        /// </summary>
        private static readonly string FilePath = Path.Combine(
            Environment.CurrentDirectory, "agent_memory.json");

        /// <summary>
        /// 常见设计风格关键词（用于自动提取）
        /// </summary>
        private static readonly HashSet<string> StyleKeywords = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            // 英文关键词（匹配 prompt 参数）
            "modern", "minimalist", "industrial", "scandinavian", "contemporary",
            "luxury", "warm", "cool", "bright", "dark", "cozy", "elegant", "rustic",
            // 中文关键词（匹配用户输入）
            "现代", "简约", "工业风", "北欧", "日式", "新中式", "轻奢", "复古",
            "田园", "欧式", "美式", "地中海", "东南亚", "侘寂", "奶油风", "极简",
            "夜景", "暖色", "冷色", "自然光", "柔光", "明亮", "暗调",
            "16:9", "4:3", "1:1", "9:16", "3:4",
            "商业", "住宅", "办公", "酒店", "餐厅", "展厅", "别墅", "公寓"
        };

        /// <summary>
        /// 获取当前用户记忆
        /// </summary>
        public static UserMemory Get()
        {
            if (_memory == null) Load();
            return _memory;
        }

        /// <summary>
        /// 从磁盘加载记忆文件
        /// </summary>
        public static void Load()
        {
            lock (_lock)
            {
                try
                {
                    // If the file is missing, an already loaded _memory is kept. If the file
                    // exists, its contents replace _memory.
                    if (File.Exists(FilePath))
                    {
                        var json = File.ReadAllText(FilePath, Encoding.UTF8);
                        _memory = JsonConvert.DeserializeObject<UserMemory>(json);
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[UserMemory] Load failed: {ex.Message}");
                }
                // A missing file, a parse error or a JSON null all end here with an empty
                // UserMemory, so Get never returns null.
                if (_memory == null) _memory = new UserMemory();
            }
        }

        /// <summary>
        /// 保存记忆到磁盘
        /// </summary>
        public static void Save()
        {
            lock (_lock)
            {
                try
                {
                    // UpdatedAt is stamped on every save, so it records the last write to disk.
                    if (_memory == null) return;
                    _memory.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    var json = JsonConvert.SerializeObject(_memory, Formatting.Indented);
                    // Write failures are only traced; the caller is not told.
                    File.WriteAllText(FilePath, json, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[UserMemory] Save failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 记录工具使用（自动调用）
        /// </summary>
        public static void RecordToolUsage(string toolName, string argsJson = null)
        {
            // Null or blank tool names are not counted.
            if (string.IsNullOrWhiteSpace(toolName)) return;
            var memory = Get();

            lock (_lock)
            {
                // The first use of a tool creates its entry before the count is incremented.
                if (!memory.ToolUsage.TryGetValue(toolName, out var entry))
                {
                    entry = new ToolUsageEntry();
                    memory.ToolUsage[toolName] = entry;
                }
                entry.Count++;
                entry.LastUsed = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }

            // 自动提取风格偏好
            if (!string.IsNullOrEmpty(argsJson))
            {
                // Extraction errors are swallowed, so recording usage cannot fail because of the
                // argument text.
                try { ExtractStyleFromArgs(argsJson); } catch { }
            }
        }

        /// <summary>
        /// 从工具参数中提取风格关键词
        /// </summary>
        private static void ExtractStyleFromArgs(string argsJson)
        {
            if (string.IsNullOrEmpty(argsJson)) return;

            // 简单的关键词匹配
            var lower = argsJson.ToLowerInvariant();
            // Matches substrings of the raw JSON text, keys included, not parsed values. For
            // example, "warm" also matches inside "warmth". Each hit goes through AddStyleHint,
            // which removes duplicates.
            foreach (var keyword in StyleKeywords)
            {
                // string.Contains compares ordinally here, so both sides are lowered even though
                // the set itself ignores case. Chinese keywords are unaffected by lowering.
                if (lower.Contains(keyword.ToLowerInvariant()))
                {
                    AddStyleHint(keyword);
                }
            }
        }

        /// <summary>
        /// 添加风格偏好
        /// </summary>
        public static void AddStyleHint(string keyword)
        {
            if (string.IsNullOrWhiteSpace(keyword)) return;
            var memory = Get();
            lock (_lock)
            {
                // A repeated keyword, compared without case, leaves the list unchanged and does
                // not move to the end.
                if (memory.StylePreferences.Any(s => string.Equals(s, keyword, StringComparison.OrdinalIgnoreCase)))
                    return;
                // First in, first out: at 20 entries the oldest, at index 0, is dropped before the
                // new one is appended.
                if (memory.StylePreferences.Count >= MaxStylePreferences)
                    memory.StylePreferences.RemoveAt(0);
                memory.StylePreferences.Add(keyword);
            }
        }

        /// <summary>
        /// 添加自定义备注
        /// </summary>
        public static void AddCustomNote(string note)
        {
            if (string.IsNullOrWhiteSpace(note)) return;
            var memory = Get();
            lock (_lock)
            {
                if (memory.CustomNotes.Any(n => string.Equals(n, note, StringComparison.OrdinalIgnoreCase)))
                    return;
                // Same eviction as style hints, with a limit of 10 notes.
                if (memory.CustomNotes.Count >= MaxCustomNotes)
                    memory.CustomNotes.RemoveAt(0);
                memory.CustomNotes.Add(note);
            }
        }

        /// <summary>
        /// 构建偏好 prompt 片段（注入 System Prompt）
        /// ~80-150 tokens
        /// </summary>
        public static string BuildPromptSection()
        {
            var memory = Get();

            Dictionary<string, ToolUsageEntry> usageCopy;
            List<string> prefsCopy, notesCopy;
            string role, spec;

            lock (_lock)
            {
                // Returns null, not an empty string, when nothing is recorded. This holds even if
                // a role is set.
                if (memory.ToolUsage.Count == 0 && memory.StylePreferences.Count == 0 && memory.CustomNotes.Count == 0)
                    return null;

                // Copies the collections under the lock so the text below is built without holding
                // it. The ToolUsageEntry objects in the copy are the same instances.
                usageCopy = new Dictionary<string, ToolUsageEntry>(memory.ToolUsage);
                prefsCopy = new List<string>(memory.StylePreferences);
                notesCopy = new List<string>(memory.CustomNotes);
                role = memory.UserProfile?.Role ?? "";
                spec = memory.UserProfile?.Specialization ?? "";
            }

            var sb = new StringBuilder();

            if (usageCopy.Count > 0)
            {
                // Top five by count. For example, {a:3, b:7} renders as "b(7次), a(3次)".
                // OrderByDescending is stable, so ties keep dictionary enumeration order.
                var top = usageCopy.OrderByDescending(kv => kv.Value.Count).Take(5)
                    .Select(kv => $"{kv.Key}({kv.Value.Count}次)");
                sb.AppendLine($"- 最常用工具: {string.Join(", ", top)}");
            }

            if (prefsCopy.Count > 0)
            {
                // Shows the first eight, which are the oldest, because new hints are appended at
                // the end.
                sb.AppendLine($"- 设计风格偏好: {string.Join(", ", prefsCopy.Take(8))}");
            }

            if (!string.IsNullOrEmpty(role))
            {
                var roleStr = role;
                // The specialization appears only next to a role.
                if (!string.IsNullOrEmpty(spec)) roleStr += ", " + spec;
                sb.AppendLine($"- 用户角色: {roleStr}");
            }

            if (notesCopy.Count > 0)
            {
                // Shows the first five notes, again the oldest.
                sb.AppendLine($"- 备注: {string.Join(", ", notesCopy.Take(5))}");
            }

            var result = sb.ToString().TrimEnd();
            // For example, a 450-character result keeps its first 400 characters.
            if (result.Length > PromptMaxChars) result = result.Substring(0, PromptMaxChars);
            return result;
        }

        /// <summary>
        /// 尝试同步到服务端（5分钟冷却）
        /// </summary>
        public static void TrySyncToServer()
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // For example, with the last attempt at 1000, a call at 1250 returns and a call at
            // 1300 proceeds.
            if (now - _lastSyncTime < SyncIntervalSeconds) return;
            _lastSyncTime = now;

            // The upload runs in the background: the caller returns at once, and errors only reach
            // Trace.
            Task.Run(async () =>
            {
                try
                {
                    // 检查登录状态
                    if (string.IsNullOrEmpty(Config.@get()?.UserBaseInfo?.Token)) return;

                    string json;
                    // Serialized under the lock so the upload sees a consistent snapshot.
                    lock (_lock) { json = JsonConvert.SerializeObject(_memory); }

                    // 数据量检查（软上限 4KB）
                    if (string.IsNullOrEmpty(json) || json.Length > 4096) return;

                    var http = new HttpUtils("https://service.example/api");
                    // The memory JSON travels as a string inside memory_json, so it is encoded
                    // twice.
                    var postData = JsonConvert.SerializeObject(new { memory_json = json });
                    var resp = await http.PostJSON("/agentmemory/sync_up", postData);
                    // Only success is traced; an error response is dropped silently.
                    if (resp != null && !resp.isError)
                    {
                        Trace.WriteLine("[UserMemory] Synced to server");
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[UserMemory] Sync up failed: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// 从服务端拉取记忆并合并（启动时调用一次）
        /// </summary>
        public static void TryLoadFromServer()
        {
            // Runs in the background, so local changes made meanwhile are kept and combined by the
            // merge.
            Task.Run(async () =>
            {
                try
                {
                    if (string.IsNullOrEmpty(Config.@get()?.UserBaseInfo?.Token)) return;

                    var http = new HttpUtils("https://service.example/api");
                    var resp = await http.PostJSON("/agentmemory/sync_down", "{}");
                    if (resp == null || resp.isError) return;

                    var raw = resp.RawData;
                    if (string.IsNullOrEmpty(raw)) return;

                    // 解析服务端响应
                    var wrapper = JsonConvert.DeserializeObject<SyncDownResponse>(raw);
                    // Accepted only when code is 1 and memory_json is non-empty.
                    if (wrapper?.Code != 1 || wrapper.Data == null || string.IsNullOrEmpty(wrapper.Data.MemoryJson))
                        return;

                    // The inner string is parsed separately, mirroring the double encoding used on
                    // upload.
                    var remote = JsonConvert.DeserializeObject<UserMemory>(wrapper.Data.MemoryJson);
                    if (remote == null) return;

                    // The merged result is written to disk right away.
                    MergeRemote(remote);
                    Save();
                    Trace.WriteLine("[UserMemory] Merged from server");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[UserMemory] Sync down failed: {ex.Message}");
                }
            });
        }

        #region 内部数据结构
        /// <summary>
        /// Envelope for the sync_down reply; only code and data.memory_json are read.
        /// </summary>
        private class SyncDownResponse
        {
            [JsonProperty("code")]
            public int Code { get; set; }

            [JsonProperty("data")]
            public SyncDownData Data { get; set; }
        }

        private class SyncDownData
        {
            [JsonProperty("memory_json")]
            public string MemoryJson { get; set; }

            [JsonProperty("updated_at")]
            public long UpdatedAt { get; set; }
        }

        /// <summary>
        /// 合并远程记忆到本地
        /// </summary>
        private static void MergeRemote(UserMemory remote)
        {
            var local = Get();
            lock (_lock)
            {
                // 合并工具使用统计（取较大值）
                foreach (var kv in remote.ToolUsage)
                {
                    if (local.ToolUsage.TryGetValue(kv.Key, out var localEntry))
                    {
                        // Takes the maximum, not the sum, so usage counted on both sides is not
                        // doubled. For example, local 5 and remote 8 give 8.
                        localEntry.Count = Math.Max(localEntry.Count, kv.Value.Count);
                        localEntry.LastUsed = Math.Max(localEntry.LastUsed, kv.Value.LastUsed);
                    }
                    else
                    {
                        // A tool known only remotely is added using the remote entry object
                        // itself.
                        local.ToolUsage[kv.Key] = kv.Value;
                    }
                }

                // 合并风格偏好（去重）
                foreach (var style in remote.StylePreferences)
                {
                    // Remote styles are appended after the local ones, compared without case.
                    if (!local.StylePreferences.Any(s => string.Equals(s, style, StringComparison.OrdinalIgnoreCase)))
                    {
                        local.StylePreferences.Add(style);
                    }
                }
                // Trimming from the front drops the oldest local entries first. For example, 18
                // local plus 5 new makes 23, so the first 3 are removed.
                while (local.StylePreferences.Count > MaxStylePreferences)
                    local.StylePreferences.RemoveAt(0);

                // 合并备注
                foreach (var note in remote.CustomNotes)
                {
                    if (!local.CustomNotes.Any(n => string.Equals(n, note, StringComparison.OrdinalIgnoreCase)))
                    {
                        local.CustomNotes.Add(note);
                    }
                }
                // Notes are trimmed the same way, down to 10.
                while (local.CustomNotes.Count > MaxCustomNotes)
                    local.CustomNotes.RemoveAt(0);

                // 用户资料：本地优先，只在本地为空时用远程补充
                if (string.IsNullOrEmpty(local.UserProfile.Role))
                {
                    // Local profile values win; a remote value fills a field only when the local
                    // one is empty.
                    if (!string.IsNullOrEmpty(remote.UserProfile?.Role))
                        local.UserProfile.Role = remote.UserProfile.Role;
                }
                if (string.IsNullOrEmpty(local.UserProfile.Specialization))
                {
                    if (!string.IsNullOrEmpty(remote.UserProfile?.Specialization))
                        local.UserProfile.Specialization = remote.UserProfile.Specialization;
                }

                // Keeps the later timestamp, although the Save that follows the merge stamps the
                // current time anyway.
                local.UpdatedAt = Math.Max(local.UpdatedAt, remote.UpdatedAt);
            }
        }
        #endregion
    }
}
