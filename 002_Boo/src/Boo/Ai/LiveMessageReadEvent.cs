namespace Boo.Ai;

/// <summary>A live message the agent just consumed at a turn boundary. Lets the client
/// drop the queued bubble from its waiting list. Text is the message body.</summary>
public sealed record LiveMessageReadEvent(string Text) : AgentEvent;
