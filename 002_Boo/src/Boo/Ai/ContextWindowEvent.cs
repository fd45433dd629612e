namespace Boo.Ai;

/// <summary>The model's context window size in tokens (from Claude Code's
/// modelUsage). Sent with the turn's result so the client can show a fill gauge.</summary>
public sealed record ContextWindowEvent(long Tokens) : AgentEvent;
