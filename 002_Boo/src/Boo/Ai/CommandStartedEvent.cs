namespace Boo.Ai;

/// <summary>The agent began running a shell command (bash/shell).
/// Background commands keep the id for later command_output events.</summary>
public sealed record CommandStartedEvent(
    string Id, string Command, string Description, bool Background)
    : AgentEvent;
