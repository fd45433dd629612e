namespace Boo.Ai;

/// <summary>The model's context window size in tokens (from OpenRouter's
/// /models; 64k fallback for non-OpenRouter endpoints). Sent once at
/// run start so the client can show a fill gauge.</summary>
public sealed record ContextWindowEvent(long Tokens) : AgentEvent;
