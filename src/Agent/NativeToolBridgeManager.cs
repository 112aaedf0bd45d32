/*
 * Holds native tool bridges keyed by BridgeId, compared case-insensitively. It passes router
 * registration and description queries only to bridges that report themselves connected, and on
 * Dispose it shuts down and disposes every bridge it holds.
 */
using System;
using System.Collections.Generic;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// 原生工具桥接器管理器。管理多个 INativeToolBridge 实例的生命周期。
    /// </summary>
    public class NativeToolBridgeManager : IDisposable
    {
        private readonly Dictionary<string, INativeToolBridge> _bridges
            = new Dictionary<string, INativeToolBridge>(StringComparer.OrdinalIgnoreCase);

        /// <summary>注册一个原生工具桥接器</summary>
        public void Register(INativeToolBridge bridge)
        {
            if (bridge != null && !string.IsNullOrEmpty(bridge.BridgeId))
            {
                // A bridge with an existing Id replaces the earlier one, which is not shut down or
                // disposed here.
                _bridges[bridge.BridgeId] = bridge;
            }
        }

        /// <summary>按 BridgeId 获取桥接器实例</summary>
        public INativeToolBridge GetBridge(string bridgeId)
        {
            INativeToolBridge bridge;
            // A null Id is looked up as the empty string, which Register never stores, so the
            // result is null.
            _bridges.TryGetValue(bridgeId ?? "", out bridge);
            return bridge;
        }

        /// <summary>检查指定桥接器是否已连接</summary>
        public bool IsBridgeConnected(string bridgeId)
        {
            var bridge = GetBridge(bridgeId);
            return bridge != null && bridge.IsConnected;
        }

        /// <summary>检查是否存在指定 BridgeId 的桥接器（无论是否已连接）</summary>
        public bool HasBridge(string bridgeId)
        {
            return !string.IsNullOrEmpty(bridgeId) && _bridges.ContainsKey(bridgeId);
        }

        /// <summary>将所有已连接桥接器的工具注册到 ToolRouter</summary>
        public void RegisterAllTools(ToolRouter router)
        {
            foreach (var bridge in _bridges.Values)
            {
                // Bridges that are registered but not connected contribute no tools, while
                // HasBridge still reports them.
                if (bridge.IsConnected)
                {
                    bridge.RegisterTools(router);
                }
            }
        }

        /// <summary>获取所有已连接桥接器的工具描述</summary>
        public List<NativeToolDefinition> GetAllToolDescriptions()
        {
            var result = new List<NativeToolDefinition>();
            foreach (var bridge in _bridges.Values)
            {
                if (bridge.IsConnected)
                {
                    result.AddRange(bridge.GetToolDescriptions());
                }
            }
            return result;
        }

        public void Dispose()
        {
            foreach (var bridge in _bridges.Values)
            {
                // Shutdown runs before Dispose for each bridge. Shutdown errors are logged and
                // Dispose errors are ignored, so one failing bridge does not keep the others from
                // being cleaned up.
                try { bridge.Shutdown(); } catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"[NativeToolBridge] Shutdown error for '{bridge.BridgeId}': {ex.Message}"); }
                try { bridge.Dispose(); } catch { }
            }
            _bridges.Clear();
        }
    }
}
