/*
 * Collects agent run settings and event handlers, then hands them to an IAgentProvider, which does
 * the actual work. Settings come in through chainable With* methods. RunAsync copies the current
 * fields into an AgentProviderExecutionOptions and the current handlers into an
 * AgentRunnerCallbacks, so changes made after the call starts do not reach that run.
 * AgentRunResult and ConversationMessage are plain data holders passed across this boundary.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Agent
{
public class AgentRunResult
{
    /// <summary>
    /// These defaults describe a finished one-round run with empty output until the provider
    /// overwrites them.
    /// </summary>
    public string StopReason { get; set; } = "completed";
    public int RoundsUsed { get; set; } = 1;
    public string FinalOutput { get; set; } = "";
}

public class ConversationMessage
{
    public string Role { get; set; } = "";
    public string Content { get; set; } = "";
}

public class AgentProviderExecutionOptions
{
    public string Model { get; set; } = "";
    /// <summary>
    /// These defaults equal AgentRunner's own, so both agree when a setting is never supplied.
    /// </summary>
    public int MaxTokens { get; set; } = 4096;
    public int MaxRounds { get; set; } = 20;
    public int MaxToolCallsPerRound { get; set; } = 4;
    public string SystemPrompt { get; set; } = "";
    public List<ConversationMessage> ConversationHistory { get; set; }
    public string ConversationId { get; set; }
    public List<string> ImageUrls { get; set; }
}

/// <summary>
/// Any handler may be null, because RunAsync copies AgentRunner's properties without checking them.
/// </summary>
public class AgentRunnerCallbacks
{
    public Action<int> OnRoundStart { get; set; }
    public Action<string> OnTextChunk { get; set; }
    public Action<string> OnThinkingChunk { get; set; }
    public Action<string> OnToolCallPreparing { get; set; }
    public Action<ToolCallInfo> OnToolCall { get; set; }
    public Action<string, string> OnToolResult { get; set; }
    public Action<string> OnError { get; set; }
}

public class AgentRunner
{
    private readonly IAgentProvider provider;
    private readonly ToolRouter toolRouter;

    public Action<int> OnRoundStart { get; set; }
    public Action<string> OnTextChunk { get; set; }
    public Action<string> OnThinkingChunk { get; set; }
    public Action<string> OnToolCallPreparing { get; set; }
    public Action<ToolCallInfo> OnToolCall { get; set; }
    public Action<string, string> OnToolResult { get; set; }
    public Action<string> OnError { get; set; }

    private string model = "";
    private int maxTokens = 4096;
    private int maxRounds = 20;
    private int maxToolCallsPerRound = 4;
    private string systemPrompt = "";
    private List<ConversationMessage> conversationHistory;
    private string conversationId;
    private List<string> imageUrls;

    public AgentRunner(IAgentProvider provider, ToolRouter toolRouter)
    {
        this.provider = provider;
        // A null router is replaced, so this field is never null. A null provider is accepted here
        // and rejected only by RunAsync.
        this.toolRouter = toolRouter ?? new ToolRouter();
    }

    public AgentRunner WithModel(string model) { this.model = model ?? ""; return this; }
    /// <summary>
    /// Non-positive values fall back to the default: WithMaxTokens(0) or WithMaxTokens(-1) gives
    /// 4096, while WithMaxTokens(8000) keeps 8000. The neighbouring round and tool-call setters
    /// follow the same rule.
    /// </summary>
    public AgentRunner WithMaxTokens(int maxTokens) { this.maxTokens = maxTokens > 0 ? maxTokens : 4096; return this; }
    public AgentRunner WithMaxRounds(int maxRounds) { this.maxRounds = maxRounds > 0 ? maxRounds : 20; return this; }
    public AgentRunner WithMaxToolCallsPerRound(int max) { maxToolCallsPerRound = max > 0 ? max : 4; return this; }
    public AgentRunner WithSystemPrompt(string systemPrompt) { this.systemPrompt = systemPrompt ?? ""; return this; }
    /// <summary>
    /// The list reference is stored as given, so the provider receives the same list instance the
    /// caller holds.
    /// </summary>
    public AgentRunner WithConversationHistory(List<ConversationMessage> history) { conversationHistory = history; return this; }
    public AgentRunner WithConversationId(string id) { conversationId = id; return this; }
    public AgentRunner WithImageUrls(List<string> urls) { imageUrls = urls; return this; }

    public async Task<AgentRunResult> RunAsync(string requirement, CancellationToken cancellationToken)
    {
        if (provider == null)
            throw new InvalidOperationException("Agent provider is not configured.");

        var options = new AgentProviderExecutionOptions
        {
            Model = model,
            MaxTokens = maxTokens,
            MaxRounds = maxRounds,
            MaxToolCallsPerRound = maxToolCallsPerRound,
            SystemPrompt = systemPrompt,
            ConversationHistory = conversationHistory,
            ConversationId = conversationId,
            ImageUrls = imageUrls,
        };

        // Handlers are read at this moment; assigning OnTextChunk after RunAsync has begun has no
        // effect on this run.
        var callbacks = new AgentRunnerCallbacks
        {
            OnRoundStart = OnRoundStart,
            OnTextChunk = OnTextChunk,
            OnThinkingChunk = OnThinkingChunk,
            OnToolCallPreparing = OnToolCallPreparing,
            OnToolCall = OnToolCall,
            OnToolResult = OnToolResult,
            OnError = OnError,
        };

        // A null requirement becomes an empty string; whatever the provider returns or throws
        // passes through unchanged.
        return await provider.ExecuteAsync(requirement ?? "", options, callbacks, cancellationToken);
    }
}
}
