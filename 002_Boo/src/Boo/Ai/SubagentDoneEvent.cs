namespace Boo.Ai;

/// <summary>A subagent finished; its result is returned to the main
/// agent as the tool result (structured runtime action, no stop hook).</summary>
public sealed record SubagentDoneEvent(
    string Id, string Report, bool Failed) : AgentEvent;
