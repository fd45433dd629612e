namespace Boo.Ai;

/// <summary>A chunk from an agent actively running — tokens (main thinking/
/// text), tool lines ("→ Read …", nested subagents can send these too),
/// todo snapshots ("[✓] …"). <see cref="IsText"/> marks model output
/// intended for display as text.</summary>
public sealed record SubagentActivityEvent(
    string Id, string Text, bool IsText) : AgentEvent;
