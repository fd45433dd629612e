namespace Boo.Ai;

/// <summary>The main agent spawned a subagent. Its inner stream arrives
/// as subagent_activity, nested under this id.</summary>
public sealed record SubagentStartedEvent(
    string Id, string Description, string Prompt, string Kind) : AgentEvent;
