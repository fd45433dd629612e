using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Boo.Ai;

namespace Boo.Workspace;

public sealed partial class AgentMonitor : ObservableObject
{
    static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // A frozen brush is immutable and can be shared by every monitor through these static
        // fields.
        brush.Freeze();
        return brush;
    }

    /// <summary>Colores: el agente principal primero, y los que va montando después con su propio color.</summary>
    static readonly Brush[] Palette =
    [
        Frozen(232, 184, 42),   // el principal
        Frozen(78, 156, 240),
        Frozen(60, 179, 122),
        Frozen(176, 124, 240),
        Frozen(240, 138, 75),
        Frozen(47, 184, 184),
        Frozen(224, 108, 159),
        Frozen(154, 168, 58),
    ];
    static readonly Brush YouColor = Frozen(154, 154, 166);

    public ObservableCollection<AgentRun> Agents { get; } = new();
    public ObservableCollection<AgentFeedItem> Feed { get; } = new();

    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly Dictionary<string, AgentRun> _byId = new();
    AgentRun? _main;

    public AgentMonitor()
    {
        _timer.Tick += (_, _) =>
        {
            // This runs on the dispatcher thread and only advances agents that are still working.
            foreach (var a in Agents.Where(d => d.IsWorking)) a.Tick();
        };
    }

    static string Now() => DateTime.Now.ToString("HH:mm:ss");

    [ObservableProperty] public partial bool IsRunning { get; set; }

    /// <summary>Cuándo empezó el turno y con qué IA.</summary>
    [ObservableProperty] public partial string TurnLabel { get; set; } = "Aún no ha trabajado ninguna IA en esta ventana.";

    [ObservableProperty] public partial string ProviderName { get; set; } = "";

    /// <summary>Lo que ocupa ahora mismo la conversación (su "altura" llena de memoria): con esto se calcula lo que falta.</summary>
    [ObservableProperty] public partial long ContextSize { get; set; }
    /// <summary>El tamaño total de su memoria, para saber cuánto le queda.</summary>
    [ObservableProperty] public partial long ContextWindow { get; set; }

    /// <summary>Acumuladores de toda la actividad de este turno (incluidos los subagentes).</summary>
    [ObservableProperty] public partial long TokensNew { get; set; }
    [ObservableProperty] public partial long TokensCached { get; set; }
    [ObservableProperty] public partial long TokensWritten { get; set; }
    [ObservableProperty] public partial bool HasTokens { get; set; }

    [ObservableProperty] public partial int WorkingCount { get; set; }

    /// <summary>
    /// The text properties are computed, so they must be re-announced whenever one of their inputs
    /// changes.
    /// </summary>
    partial void OnIsRunningChanged(bool value) => Refresh();
    partial void OnContextSizeChanged(long value) => Refresh();
    partial void OnTokensNewChanged(long value) => Refresh();
    partial void OnTokensCachedChanged(long value) => Refresh();
    partial void OnTokensWrittenChanged(long value) => Refresh();
    partial void OnHasTokensChanged(bool value) => Refresh();
    partial void OnWorkingCountChanged(int value) => Refresh();

    public string TokensText => HasTokens
        ? (ContextSize > 0 ? $"contexto {ClaudeCodeProvider.Tokens(ContextSize)} · " : "")
          + $"{ClaudeCodeProvider.Tokens(TokensNew)} nuevos · {ClaudeCodeProvider.Tokens(TokensWritten)} escritos"
        : "";

    public string TokensTip => HasTokens
        ? "Contexto: lo que ocupa ahora la conversación.\n"
          + $"Nuevos: lo que ha leído por primera vez en este turno (archivos, resultados…).\n"
          + $"Escritos: lo que ha escrito la IA (lo más caro).\n"
          + $"Además releyó {ClaudeCodeProvider.Tokens(TokensCached)} de su caché: en cada paso vuelve a leer la conversación, pero eso cuesta ~10 % de un token normal."
        : "Esta IA no informa de sus tokens.";

    /// <summary>
    /// The counts include the main agent.
    /// </summary>
    public string SummaryText => Agents.Count switch
    {
        0 => "",
        1 => IsRunning ? "1 agente trabajando" : "1 agente",
        _ => IsRunning ? $"{Agents.Count} agentes · {WorkingCount} trabajando" : $"{Agents.Count} agentes",
    };

    /// <summary>Lo que muestra el botón: los tokens y, si hay subagentes, el resumen; si no hay nada, una invitación a mirar.</summary>
    public string LiveText
    {
        get
        {
            var parts = new List<string>();
            if (HasTokens) parts.Add(TokensText);
            // The summary is shown only once at least one subagent exists.
            if (Agents.Count > 1) parts.Add(SummaryText);
            return parts.Count == 0 ? "Ver qué está haciendo" : string.Join("  ·  ", parts);
        }
    }

    /// <summary>Avisa cada vez que entra algo nuevo en el registro.</summary>
    public event Action? Changed;

    void Refresh()
    {
        OnPropertyChanged(nameof(TokensText));
        OnPropertyChanged(nameof(TokensTip));
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(LiveText));
    }

    /// <summary>Una IA nueva empieza a trabajar: se borra lo de la anterior y se crea el agente principal.</summary>
    public void StartTurn(string provider, string userText)
    {
        // This resets everything from the previous turn, even if that turn never ended.
        Agents.Clear();
        Feed.Clear();
        _byId.Clear();
        ProviderName = provider;
        ContextSize = ContextWindow = 0;
        TokensNew = TokensCached = TokensWritten = 0;
        HasTokens = false;
        TurnLabel = $"Turno de las {DateTime.Now:HH:mm} con {provider}";

        _main = new AgentRun
        {
            Id = "main",
            Name = provider,
            IsMain = true,
            Color = Palette[0],
            Prompt = userText,
            Kind = "principal",
        };
        Agents.Add(_main);
        IsRunning = true;
        UpdateWorking();

        AddFeed(new AgentFeedItem(Now(), "Tú", YouColor, provider, _main.Color,
            "«" + Short(userText, 220) + "»", "encargo"));
        _timer.Start();
        OnPropertyChanged(nameof(SummaryText));
    }

    /// <summary>Lo que se le escribe estando ya trabajando: se anota en el registro, pero no se cambia su encargo.</summary>
    public void UserSaidLive(string text)
    {
        if (_main is null || !IsRunning) return;
        AddFeed(new AgentFeedItem(Now(), "Tú", YouColor, _main.Name, _main.Color,
            "«" + Short(text, 220) + "» (mientras trabaja)", "encargo"));
    }

    /// <summary>El turno se ha cerrado (también al reventar o pararlo a la fuerza).</summary>
    public void EndTurn(bool cancelled = false)
    {
        // A second call does nothing, so the log gets only one closing entry per turn.
        if (!IsRunning) return;
        foreach (var a in Agents.Where(a => a.IsWorking))
        {
            a.CurrentAction = cancelled ? "Detenido" : "Terminado";
            // On a forced stop, subagents still working are marked as failed, but the main agent
            // is still recorded as finished.
            a.Finish(cancelled && !a.IsMain ? "falló" : "terminado");
        }
        if (_main is not null)
            AddFeed(new AgentFeedItem(Now(), _main.Name, _main.Color, null, null,
                cancelled ? "Detenido." : "Terminó el turno.", "fin"));
        IsRunning = false;
        _timer.Stop();
        UpdateWorking();
    }

    /// <summary>Entra un suceso de la IA en marcha (viene del envoltorio de sus subagentes, o de lo que escribe el principal).</summary>
    public void Handle(AgentEvent e)
    {
        // Events that arrive before StartTurn or after EndTurn are dropped.
        if (_main is null || !IsRunning) return;
        switch (e)
        {
            case TextEvent t:
                Step(_main, t.Text, isText: true);
                break;

            case ActivityEvent a:
                // Failure is detected by the marker at the start of the text, ignoring leading
                // whitespace.
                Step(_main, a.Text.Trim(), isText: false, a.Text.TrimStart().StartsWith("↳ falló", StringComparison.Ordinal));
                break;

            case ErrorEvent er:
                Step(_main, er.Text, isText: false, isError: true);
                break;

            case SubagentStartedEvent s:
            {
                var run = new AgentRun
                {
                    Id = s.Id,
                    Name = s.Description,
                    Kind = s.Kind,
                    Prompt = s.Prompt,
                    Color = Palette[1 + ((Agents.Count - 1) % (Palette.Length - 1))],
                };
                _byId[s.Id] = run;
                Agents.Add(run);
                AddFeed(new AgentFeedItem(Now(), _main.Name, _main.Color, run.Name, run.Color,
                    "Encargo: «" + Short(s.Prompt, 260) + "»", "encargo"));
                UpdateWorking();
                break;
            }

            case SubagentActivityEvent a:
                // Activity for an id that was never announced is ignored.
                if (_byId.TryGetValue(a.Id, out var active))
                    Step(active, a.Text, a.IsText, a.Text.StartsWith("↳ falló", StringComparison.Ordinal));
                break;

            case SubagentDoneEvent d:
                if (_byId.TryGetValue(d.Id, out var done))
                {
                    done.Report = d.Report.Trim();
                    done.CurrentAction = d.Failed ? "Falló" : "Terminado";
                    done.Finish(d.Failed ? "falló" : "terminado");
                    // The report is already trimmed, so a trailing newline is not counted. An
                    // empty report still counts as 1 line.
                    var lines = done.Report.Split('\n').Length;
                    AddFeed(new AgentFeedItem(Now(), done.Name, done.Color, _main.Name, _main.Color,
                        d.Failed ? "Falló: " + Short(d.Report, 200)
                                 : $"Informe ({lines} líneas): «{Short(d.Report, 200)}»",
                        d.Failed ? "error" : "informe"));
                    UpdateWorking();
                }
                break;

            case CompactedEvent c:
                AddFeed(new AgentFeedItem(Now(), _main.Name, _main.Color, null, null,
                    "Resumió la conversación para hacer sitio"
                    + (c.Before > 0 ? $" ({ClaudeCodeProvider.Tokens(c.Before)} → {ClaudeCodeProvider.Tokens(c.After)})" : ""),
                    "texto"));
                break;

            case ContextWindowEvent cw:
                // El tamaño total de su memoria: con esto se calcula lo que le queda
                // antes de que tenga que resumirse.
                ContextWindow = cw.Tokens;
                break;

            case UsageEvent u:
            {
                // Usage with a null or unknown agent id is charged to the main agent.
                var who = u.AgentId != null && _byId.TryGetValue(u.AgentId, out var run) ? run : _main;
                // "New" counts cache writes as freshly read input. With the same numbers, that is
                // 2100 new and 50000 cached.
                who.TokensNew += u.Input + u.CacheWrite;
                who.TokensCached += u.CacheRead;
                who.TokensWritten += u.Output;
                TokensNew += u.Input + u.CacheWrite;
                TokensCached += u.CacheRead;
                TokensWritten += u.Output;
                // La "altura" llena de su memoria ahora mismo: lo que ha leído del chat
                // (siempre entero), sea nuevo, de su caché o recién guardado en ella.
                if (who.IsMain)
                    ContextSize = u.Input + u.CacheRead + u.CacheWrite;
                HasTokens = true;
                break;
            }
        }
    }

    void Step(AgentRun who, string text, bool isText, bool isError = false)
    {
        // Blank text adds no step, counts no action and leaves no log entry.
        if (string.IsNullOrWhiteSpace(text)) return;
        who.Steps.Add(new AgentStep(Now(), text.Trim(), isText, isError));
        // Only the newest MaxSteps steps are kept, and the oldest is dropped first.
        if (who.Steps.Count > MaxSteps) who.Steps.RemoveAt(0);
        if (!isText) who.ActionCount++;
        who.CurrentAction = isText ? "Escribiendo: " + Short(text, 120) : Short(text, 140);
        AddFeed(new AgentFeedItem(Now(), who.Name, who.Color, null, null,
            isText ? Short(text, 400) : text.Trim(), isError ? "error" : isText ? "texto" : "accion"));
    }

    void AddFeed(AgentFeedItem item)
    {
        Feed.Add(item);
        // Changed fires after trimming, so listeners never see more than MaxFeed entries.
        if (Feed.Count > MaxFeed) Feed.RemoveAt(0);
        Changed?.Invoke();
    }

    void UpdateWorking()
    {
        WorkingCount = Agents.Count(a => a.IsWorking);
        Refresh();
    }

    static string Short(string s, int max)
    {
        s = s.ReplaceLineEndings(" ").Trim();
        // The result never exceeds max characters, ellipsis included. With max 5, "abcdefg"
        // becomes "abcd…". Line breaks are flattened before measuring. Max must be at least 1.
        return s.Length <= max ? s : s[..(max - 1)].TrimEnd() + "…";
    }

    const int MaxFeed = 3000;
    const int MaxSteps = 1500;
}
