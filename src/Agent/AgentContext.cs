/*
 * Holds per-execution agent state in an AsyncLocal slot, so each async flow sees its own task id,
 * cancellation token, score and per-tool cost table through the static properties. State is
 * created lazily on first access or replaced whole by Reset. AsyncLocal values flow from caller to
 * callee but not back, so state created or reset inside an awaited child call stays invisible to
 * the caller. TryReserveToolCost checks a tool's cost against the score and deducts it under a
 * lock, with -1 meaning no score limit.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace AIDesktopTools.Agent {
    /// <summary>
    /// 工具线程本地上下文：为每个异步工具调用隔离当前任务的取消令牌、
    /// 积分快照和工具扣费表，避免并发 agent 会话之间串扰。
    /// </summary>
    public static class AgentContext {
        private static readonly AsyncLocal<AgentExecutionState> _state = new AsyncLocal<AgentExecutionState>();

        public static string CurrentTaskId {
            get { return State.CurrentTaskId; }
            set { State.CurrentTaskId = value; }
        }

        public static int UserScore {
            get { return State.GetUserScore(); }
            set { State.SetUserScore(value); }
        }

        public static ConcurrentDictionary<string, int> ToolCosts {
            get { return State.ToolCosts; }
            // Assigning null installs a fresh case-insensitive map instead of storing null.
            set { State.ToolCosts = value ?? CreateCostMap(); }
        }

        public static CancellationToken CancellationToken {
            get { return State.CancellationToken; }
            set { State.CancellationToken = value; }
        }

        public static void Reset() {
            _state.Value = new AgentExecutionState();
        }

        public static bool TryReserveToolCost(string toolName, out int currentScore, out int toolCost) {
            return State.TryReserveToolCost(toolName, out currentScore, out toolCost);
        }

        private static AgentExecutionState State {
            get {
                // Lazy creation assigns the slot in the current flow only, so a first access
                // inside an awaited child call leaves the caller's slot empty.
                if (_state.Value == null) {
                    _state.Value = new AgentExecutionState();
                }
                return _state.Value;
            }
        }

        private static ConcurrentDictionary<string, int> CreateCostMap() {
            return new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }
    }

    public class AgentExecutionState {
        private readonly object _scoreLock = new object();
        private int _userScore = -1; // -1: no score gate for the current execution.

        public string CurrentTaskId { get; set; }
        public CancellationToken CancellationToken { get; set; }
        public ConcurrentDictionary<string, int> ToolCosts { get; set; }

        public AgentExecutionState() {
            ToolCosts = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }

        public int GetUserScore() {
            lock (_scoreLock) {
                return _userScore;
            }
        }

        public void SetUserScore(int value) {
            lock (_scoreLock) {
                _userScore = value;
            }
        }

        /// <summary>
        /// The cost is read before the lock is taken, and an unknown or empty tool name costs 0 and
        /// always succeeds. With score 10 and cost 3 it returns true and leaves 7. With score 2 and
        /// cost 3 it returns false and keeps 2. With score -1 nothing is deducted.
        /// </summary>
        public bool TryReserveToolCost(string toolName, out int currentScore, out int toolCost) {
            toolCost = 0;
            if (!string.IsNullOrEmpty(toolName)) {
                ToolCosts.TryGetValue(toolName, out toolCost);
            }

            lock (_scoreLock) {
                currentScore = _userScore;
                if (_userScore >= 0 && toolCost > 0 && _userScore < toolCost) {
                    return false;
                }

                if (_userScore >= 0 && toolCost > 0) {
                    _userScore = Math.Max(0, _userScore - toolCost);
                    currentScore = _userScore;
                }
                return true;
            }
        }
    }
}
