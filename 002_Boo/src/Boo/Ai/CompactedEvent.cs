namespace Boo.Ai;

/// <summary>Conversation compacted (auto at the model threshold, or
/// manual). Before/After are context tokens around the rewrite.</summary>
public sealed record CompactedEvent(
    bool Auto, long Before, long After) : AgentEvent;
