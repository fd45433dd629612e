/*
 * Observable record of one agent's run that a view binds to. Callers update status, action, report
 * and token fields, and each generated change hook raises PropertyChanged for the computed
 * property built on that field. Tick recomputes the elapsed text from Started to Ended, or to the
 * current time while Ended is unset. Finish stamps Ended and then calls Tick, so the shown time
 * stops there.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Boo.Ai;

namespace Boo.Workspace;

/// Lo que hace un agente de Boo, para ver qué hacen los agentes encargados.
public sealed partial class AgentRun : ObservableObject
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Kind { get; init; }
    public bool IsMain { get; init; }
    public string Prompt { get; init; } = "";
    public required Brush Color { get; init; }
    /// <summary>
    /// Labels the source of Prompt: the user's message for the main agent, otherwise the main
    /// agent's delegated task.
    /// </summary>
    public string PromptFrom => IsMain ? "Tu mensaje" : "Encargo del principal";

    public DateTime Started { get; init; } = DateTime.Now;
    [ObservableProperty] private string _status = "trabajando";
    [ObservableProperty] private string _currentAction = "Empezando…";
    [ObservableProperty] private int _actionCount;
    [ObservableProperty] private string? _report;
    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private long _tokensNew;
    [ObservableProperty] private long _tokensCached;
    [ObservableProperty] private long _tokensWritten;
    [ObservableProperty] private string _elapsedText = "0 s";

    public DateTime? Ended { get; private set; }

    public ObservableCollection<AgentStep> Steps { get; } = [];

    /// <summary>
    /// Compares with the literal initial status, so any other string passed to Finish counts as not
    /// working.
    /// </summary>
    public bool IsWorking => Status == "trabajando";
    public bool HasReport => !string.IsNullOrWhiteSpace(Report);
    /// <summary>
    /// Shows "no data" only when all three counters sum to zero; cached tokens count for that test
    /// but are not displayed.
    /// </summary>
    public string TokensText => TokensNew + TokensWritten + TokensCached == 0
        ? "sin datos de tokens"
        : $"{ClaudeCodeProvider.Tokens(TokensNew)} nuevos · {ClaudeCodeProvider.Tokens(TokensWritten)} escritos";
    public string ActionsText => ActionCount == 1 ? "1 acción" : $"{ActionCount} acciones";

    public void Finish(string status)
    {
        Status = status;
        Ended = DateTime.Now;
        Tick();
    }

    /// <summary>
    /// Calling Tick again after Finish keeps the same value, because Ended stays fixed.
    /// </summary>
    public void Tick()
    {
        var span = (Ended ?? DateTime.Now) - Started;
        // Whole seconds below a minute, rounded, so 59.6 s shows "60 s"; from 60 s on, 125 s gives
        // "2 min 5 s" via the Seconds component.
        ElapsedText = span.TotalSeconds < 60
            ? $"{span.TotalSeconds:0} s"
            : $"{(int)span.TotalMinutes} min {span.Seconds} s";
    }

    /// <summary>
    /// Computed properties raise no notifications of their own. Each hook therefore notifies the
    /// one derived from its field, and TokensText needs all three token hooks.
    /// </summary>
    partial void OnStatusChanged(string value) => OnPropertyChanged(nameof(IsWorking));
    partial void OnActionCountChanged(int value) => OnPropertyChanged(nameof(ActionsText));
    partial void OnReportChanged(string? value) => OnPropertyChanged(nameof(HasReport));
    partial void OnTokensNewChanged(long value) => OnPropertyChanged(nameof(TokensText));
    partial void OnTokensCachedChanged(long value) => OnPropertyChanged(nameof(TokensText));
    partial void OnTokensWrittenChanged(long value) => OnPropertyChanged(nameof(TokensText));
}
