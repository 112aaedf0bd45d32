/*
 * Declares a disposable bridge to an external application: availability check, async connection
 * returning text, tool registration on a ToolRouter, tool listing, status text and shutdown.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Agent
{
    public interface INativeToolBridge : IDisposable
    {
        string BridgeId { get; }
        string DisplayName { get; }
        bool IsConnected { get; }
        bool IsApplicationAvailable();
        Task<string> ConnectAsync(CancellationToken cancellationToken);
        void RegisterTools(ToolRouter router);
        List<NativeToolDefinition> GetToolDescriptions();
        string GetStatusText();
        void Shutdown();
    }
}
