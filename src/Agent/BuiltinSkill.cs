/*
 * A base for skills that run in-process: they need no connection, are always ready, and initialize
 * at once with "Ready". Subclasses supply identity, descriptions and tool registration.
 * RegisterWithServerSchema picks each tool's schema from three sources in fixed priority and skips
 * the tool when none has one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// Lightweight base class for built-in Skills.
    /// They need no connection and are always ready.
    /// </summary>
    public abstract class BuiltinSkill : ISkill
    {
        public abstract string SkillId { get; }
        public abstract string DisplayName { get; }
        public abstract string Description { get; }
        public abstract void RegisterTools(ToolRouter router);
        public abstract List<SkillToolInfo> GetToolDescriptions();
        public abstract string GetToolDisplayName(string toolName);

        /// <summary>
        /// These are fixed for every subclass and are not virtual, so they cannot be overridden.
        /// </summary>
        public string Category { get { return "builtin"; } }
        public bool RequiresConnection { get { return false; } }
        public bool IsReady { get { return true; } }

        public Task<string> InitializeAsync(CancellationToken ct)
        {
            return Task.FromResult("Ready");
        }

        /// <summary>
        /// Virtual so that subclasses holding resources can release them.
        /// </summary>
        public virtual void Shutdown()
        {
            // no-op
        }

        /// <summary>
        /// Convenience: try to register with server schema; fall back to the
        /// provided fallback schema, then to the local fallback schema table.
        /// Called by BuiltinSkill subclasses.
        /// </summary>
        protected void RegisterWithServerSchema(ToolRouter router, string toolName,
            Func<string, Task<string>> handler, object fallbackSchema = null)
        {
            // The cached schema is deep-cloned, so each registration gets its own copy and the
            // cached object stays unchanged.
            var schema = LocalToolSchemaCache.GetSchema(toolName);
            if (schema != null)
            {
                router.RegisterWithSchema(toolName, handler, schema.DeepClone());
                Trace.WriteLine($"[{SkillId}] '{toolName}' → server schema");
            }
            else if (fallbackSchema != null)
            {
                // The caller's fallback and the local fallback are passed as-is, without cloning.
                router.RegisterWithSchema(toolName, handler, fallbackSchema);
                Trace.WriteLine($"[{SkillId}] '{toolName}' → fallback schema");
            }
            else
            {
                var localFallback = LocalFallbackToolSchemas.GetSchema(toolName);
                if (localFallback != null)
                {
                    router.RegisterWithSchema(toolName, handler, localFallback);
                    Trace.WriteLine($"[{SkillId}] '{toolName}' → local fallback schema");
                }
                else
                {
                    // With no schema from any source, the tool is not registered, so its handler
                    // cannot be reached through the router.
                    Trace.WriteLine($"[{SkillId}] '{toolName}' → 服务端无 schema，跳过注册");
                }
            }
        }
    }
}
