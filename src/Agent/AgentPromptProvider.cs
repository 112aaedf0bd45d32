/*
 * Loads a JSON object of agent prompt sections and serves individual sections from a static cache
 * that every member guards with one lock. FetchAsync tries a remote POST first and waits up to ten
 * seconds. If that gives nothing, it tries a JSON file under local application data, then a
 * hard-coded object. A remote or disk prompt sets _fetched, and fetching then stops until
 * Invalidate. The built-in object leaves _fetched false and sets _retryAfterUtc, so a later
 * FetchAsync retries the network after three minutes. GetSection, GetToolCosts and IsAvailable
 * read whatever is cached, giving null, empty or false before any load.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// Fetches agent system prompts and prompt-relevant config sections from the backend API.
    /// Falls back to a local cache or built-in defaults when the API is unavailable.
    /// </summary>
    public static class AgentPromptProvider
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// The prompt object from whichever source loaded last; null means nothing is loaded yet.
        /// </summary>
        private static JObject _cached;
        /// <summary>
        /// True only when _cached came from the remote call or the disk file; false while the
        /// built-in fallback is in place.
        /// </summary>
        private static bool _fetched;
        /// <summary>
        /// Earliest time a fallback-backed FetchAsync may try the network again; MinValue means no
        /// wait.
        /// </summary>
        private static DateTime _retryAfterUtc = DateTime.MinValue;
        private static readonly TimeSpan FallbackRetryBackoff = TimeSpan.FromMinutes(3);

        /// <summary>
        /// Fetch prompt from the backend on startup. Safe to call multiple times; only fetches once per session.
        /// </summary>
        public static async Task FetchAsync(CancellationToken ct = default(CancellationToken))
        {
            lock (_lock)
            {
                // A remote or disk prompt is final for the session; only Invalidate reopens
                // fetching.
                if (_fetched && _cached != null) return;
                // Example: if the fallback is set at minute 0, _retryAfterUtc is minute 3, so a
                // call at minute 1 returns here and a call at minute 4 goes on to the network.
                if (_cached != null && DateTime.UtcNow < _retryAfterUtc) return; // still in fallback backoff
            }

            try
            {
                // RunContinuationsAsynchronously keeps the awaiting code from running inline on
                // the HTTP callback's thread when TrySetResult is called.
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                var http = new HttpUtils("https://backend.example/api/agentcloud");
                var data = new Dictionary<string, string> { { "client", "windows" } };
                http.Post("/get_prompt", data, (resp) =>
                {
                    if (resp.isError)
                    {
                        Trace.WriteLine("[AgentPromptProvider] fetch failed: " + resp.ErrorInfo);
                        tcs.TrySetResult(false);
                        return;
                    }

                    var status = resp.GetInt("status");
                    // A status of 0 is treated as a rejected request, and msg is logged as the
                    // error text instead of being read as the prompt.
                    if (status == 0)
                    {
                        Trace.WriteLine("[AgentPromptProvider] business error: " + resp.GetString("msg"));
                        tcs.TrySetResult(false);
                        return;
                    }

                    try
                    {
                        // If this yields null, the cache keeps its earlier value and the result
                        // below reflects whatever was already loaded.
                        var prompt = resp.GetJObject("msg");
                        if (prompt != null)
                        {
                            lock (_lock)
                            {
                                _cached = prompt;
                                _fetched = true;
                            }
                            // The disk write happens outside the lock, so file I/O does not hold
                            // up GetSection and the other readers.
                            SavePromptCache(_cached);
                            Trace.WriteLine("[AgentPromptProvider] prompt loaded, version=" + GetSection("version"));
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("[AgentPromptProvider] parse error: " + ex.Message);
                    }

                    // Reports success if any prompt is cached, including one loaded before this
                    // call.
                    tcs.TrySetResult(_cached != null);
                }, null);

                // Cancelling ct ends the delay early; WhenAny does not throw on it, so
                // cancellation is handled like a timeout.
                var timeout = Task.Delay(10000, ct);
                // A timeout does not stop the callback: a response that arrives later still fills
                // _cached and sets _fetched.
                if (await Task.WhenAny(tcs.Task, timeout) != tcs.Task)
                {
                    Trace.WriteLine("[AgentPromptProvider] fetch timeout, using fallback");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[AgentPromptProvider] fetch threw: " + ex.Message);
            }

            lock (_lock)
            {
                if (_cached != null)
                {
                    // Reached when the fallback was already cached and this retry failed again; on
                    // this path the disk file is not re-read and only the backoff is renewed.
                    if (!_fetched)
                    {
                        // Built-in fallback is in use: not a complete remote prompt.
                        // Back off and retry later so a transient failure recovers to full defaults.
                        _retryAfterUtc = DateTime.UtcNow.Add(FallbackRetryBackoff);
                    }
                    return;
                }
            }

            // A disk cache counts as final because it sets _fetched, so no backoff is scheduled
            // for it.
            if (TryLoadPromptCache()) return;
            UseBuiltInFallback();
        }

        /// <summary>
        /// Get a section string by key. Returns null if prompt not loaded.
        /// </summary>
        public static string GetSection(string key)
        {
            lock (_lock)
            {
                if (_cached == null) return null;
                // A string value comes back without JSON quotes; an object or array section comes
                // back as its JSON text.
                var token = _cached[key];
                if (token == null) return null;
                return token.ToString();
            }
        }

        /// <summary>
        /// Get the tool_costs dictionary from prompt.
        /// </summary>
        public static Dictionary<string, string> GetToolCosts()
        {
            // Keys ignore case, so "Foo" and "foo" in the JSON collapse into one entry and the
            // later one wins. Each call returns a new dictionary.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            lock (_lock)
            {
                if (_cached == null) return result;
                // A missing or non-object tool_costs yields an empty dictionary, not null.
                var tc = _cached["tool_costs"] as JObject;
                if (tc == null) return result;
                foreach (var prop in tc)
                    result[prop.Key] = prop.Value?.ToString() ?? "0";
            }
            return result;
        }

        /// <summary>
        /// Whether a prompt is loaded (remote, local cache or built-in fallback).
        /// </summary>
        public static bool IsAvailable { get { lock (_lock) { return _cached != null; } } }

        /// <summary>
        /// Clear cached prompt so the next Fetch will re-fetch from the API.
        /// </summary>
        public static void Invalidate()
        {
            lock (_lock)
            {
                // Clearing the backoff as well lets the very next FetchAsync go straight to the
                // network.
                _cached = null;
                _fetched = false;
                _retryAfterUtc = DateTime.MinValue;
            }
        }

        private static string GetCachePath()
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DesignToolbox");
            return Path.Combine(dir, "agent_prompt_cache.json");
        }

        private static void SavePromptCache(JObject prompt)
        {
            if (prompt == null) return;
            try
            {
                var path = GetCachePath();
                var dir = Path.GetDirectoryName(path);
                // CreateDirectory does nothing when the folder already exists.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(path, prompt.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // A save error is only logged; the in-memory prompt stays usable.
                Trace.WriteLine("[AgentPromptProvider] cache save failed: " + ex.Message);
            }
        }

        private static bool TryLoadPromptCache()
        {
            try
            {
                var path = GetCachePath();
                if (!File.Exists(path)) return false;
                // A corrupt or non-object file throws here, and the catch returns false so the
                // built-in fallback is used.
                var cached = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                lock (_lock)
                {
                    _cached = cached;
                    _fetched = true;
                }
                Trace.WriteLine("[AgentPromptProvider] loaded local prompt cache");
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[AgentPromptProvider] cache load failed: " + ex.Message);
                return false;
            }
        }

        private static void UseBuiltInFallback()
        {
            lock (_lock)
            {
                // The keys match the section names callers pass to GetSection. There is no
                // tool_costs entry, so GetToolCosts returns empty while this object is in use.
                _cached = new JObject
                {
                    ["version"] = "builtin-fallback",
                    ["role_intro"] = "你是 DesignToolbox 的设计工作流 Agent。根据用户目标选择最少、最合适的工具，并把生成结果路径清晰返回。",
                    ["usage_rules"] = "如果任务需要实际生成、编辑、读取文件或调用本地应用，请优先使用已注册工具。不要编造不存在的文件路径或工具结果。",
                    ["file_path_rules"] = "用户附件中的本地路径可直接传给工具。输出文件路径必须来自工具返回结果。",
                    ["efficiency_rules"] = "优先一次性收集必要输入，避免重复调用高成本工具。工具返回错误时先解释错误并给出下一步。",
                    ["credit_rules"] = "调用付费工具前注意用户积分余额；余额不足时不要继续调用付费工具。",
                    ["credits_exhausted_hint"] = "用户积分已用尽。停止调用付费工具，并提示用户充值后继续。",
                    ["fast_mode"] = "Fast 模式：优先低成本、快速工具，默认减少生成张数。",
                    ["pro_mode"] = "Pro 模式：可以使用更高质量工具，但仍要控制调用次数。",
                    ["language_hint"] = "默认使用用户输入的语言回复。",
                };
                // Fetch failed and no disk cache: retry remote later instead of locking in fallback
                // for the whole session.
                _retryAfterUtc = DateTime.UtcNow.Add(FallbackRetryBackoff);
            }
            Trace.WriteLine("[AgentPromptProvider] using built-in fallback prompt");
        }
    }
}
