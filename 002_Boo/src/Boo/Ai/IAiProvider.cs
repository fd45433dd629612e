namespace Boo.Ai;

/// <summary>The agent box every provider sits behind: a provider runs one turn and streams all it does through <paramref name="events"/> — thinking, text, plans, tool calls, questions, finish. It keeps its own conversation memory between turns and can save/restore it (a single opaque string).</summary>
public interface IAiProvider
{
    string Name { get; }
    /// <summary>
    /// Everything the turn does arrives through events, including the finish.
    /// </summary>
    Task RunTurnAsync(TurnRequest request, IProgress<AgentEvent> events, CancellationToken ct);
    void ResetConversation();
    /// <summary>
    /// The returned string is opaque and is meant only to be handed back to LoadState.
    /// </summary>
    string SaveState();
    void LoadState(string state);

    /// <summary>True if this provider accepts a message typed while a turn is running (injected without waiting). Providers without that keep the default false.</summary>
    bool SupportsLiveMessages => false;
    /// <summary>Sends a message to the turn in progress; it becomes part of the conversation from that point on. False if it's not running or the provider doesn't accept it.</summary>
    bool SendLive(string text) => false;
}

public sealed record ProviderOption(string Name, string Kind, string Description, Func<IAiProvider> Create)
{
    /// <summary>
    /// Lists that show an item through ToString display its name.
    /// </summary>
    public override string ToString() => Name;
}
