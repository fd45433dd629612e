namespace Boo.Ai;

/// <summary>A chunk of output arrived for a running command (streamed;
/// background commands are polled by the runtime).</summary>
public sealed record CommandOutputEvent(
    string Id, string Output, bool IsError) : AgentEvent;
