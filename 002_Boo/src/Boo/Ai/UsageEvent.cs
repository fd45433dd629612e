namespace Boo.Ai;

/// <summary>Token accounting for one agent. Each event reports the
/// agent's current context SIZE (not a running total), so the client
/// displays the latest value per agent rather than summing.</summary>
public sealed record UsageEvent(
    string AgentId, long Input, long Output, long CacheRead, long CacheWrite)
    : AgentEvent;
