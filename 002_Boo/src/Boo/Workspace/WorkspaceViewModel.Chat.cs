using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Boo.Ai;
using Boo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Boo.Workspace;

/// <summary>
/// El chat del espacio de trabajo con los agentes: el agente, el modelo, el esfuerzo y el modo de
/// permisos elegidos; los turnos con sus sucesos plegados en el chat; lo que se escribe mientras
/// trabaja; los permisos y preguntas que pide (es el <see cref="IPermissionHost"/> de su turno);
/// los archivos que cambió cada turno, y las conversaciones guardadas con la sesión.
/// </summary>
public sealed partial class WorkspaceViewModel : IPermissionHost
{
    /// <summary>
    /// The empty key means "use Claude Code's own default". Turn summaries leave the model label
    /// blank for it.
    /// </summary>
    private static readonly IReadOnlyList<ChoiceOption> ClaudeModels =
    [
        new("", "Por defecto", "El modelo que tenga configurado Claude Code."),
        new("opus", "Opus", "El más capaz: para tareas largas o difíciles."),
        new("sonnet", "Sonnet", "Equilibrado: rápido y capaz."),
        new("haiku", "Haiku", "El más rápido, para cambios sencillos."),
    ];

    /// <summary>
    /// Codex takes the first three entries, so the order from low to high matters.
    /// </summary>
    private static readonly IReadOnlyList<ChoiceOption> ClaudeEfforts =
    [
        new("low", "Bajo", "Piensa poco: respuestas rápidas."),
        new("medium", "Medio", "Piensa lo normal."),
        new("high", "Alto", "Piensa más antes de actuar."),
        new("xhigh", "Muy alto", "Piensa mucho: tareas difíciles."),
        new("max", "Máximo", "Todo el razonamiento que pueda."),
    ];

    private static readonly PermissionOption ReadOnlyMode = new(PermissionMode.ReadOnly, "Solo leer", "Mira y propone, pero no cambia nada.", "👁");
    private static readonly PermissionOption SafeMode = new(PermissionMode.Safe, "Preguntar", "Te pide permiso en el chat antes de cada acción delicada.", "✋");
    private static readonly PermissionOption EditMode = new(PermissionMode.Edit, "Editar", "Edita los archivos del proyecto sin preguntar.", "✎");
    private static readonly PermissionOption FullMode = new(PermissionMode.Full, "Todo", "Hace lo que haga falta sin preguntar, también comandos.", "⚡");

    /// <summary>
    /// Captured when the object is built, so it must be created on the UI thread. With no context,
    /// OnUi runs actions inline.
    /// </summary>
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private IAiProvider? _provider;
    private Conversation _conversation = new();
    private CancellationTokenSource? _turn;

    /// <summary>Los agentes que hay en este equipo (<see cref="ProviderCatalog.DiscoverAsync"/>).</summary>
    public ObservableCollection<ProviderOption> Providers { get; } = [];

    /// <summary>Lo que muestra el chat: mensajes, actividad plegada, tarjetas de permiso y de preguntas,
    /// separadores, cambios de cada turno y su resumen.</summary>
    public ObservableCollection<object> Messages { get; } = [];

    /// <summary>Lo escrito mientras trabaja, a la espera de que lo lea o de que acabe.</summary>
    public ObservableCollection<QueuedMessage> Queue { get; } = [];

    /// <summary>Imágenes pegadas o adjuntadas para el próximo mensaje.</summary>
    public ObservableCollection<string> Images { get; } = [];

    public ObservableCollection<HistoryItem> History { get; } = [];

    /// <summary>Cada suceso de un turno, para el registro de comandos y el monitor de agentes de la ventana.</summary>
    public event Action<AgentEvent>? TurnEvent;

    /// <summary>Un mensaje que entró en el turno en marcha.</summary>
    public event Action<string>? SaidLive;

    /// <summary>Empieza un turno: el agente y lo que se le pidió.</summary>
    public event Action<string, string>? TurnStarted;

    /// <summary>Termina un turno (true si se paró a mano).</summary>
    public event Action<bool>? TurnEnded;

    /// <summary>El agente elegido en el menú del chat.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsClaudeCode), nameof(SlashSuggestions), nameof(EffortBars))]
    private ProviderOption? _selectedProvider;

    /// <summary>
    /// Providers are matched by display name. The same "Claude Code" string is also checked against
    /// stored conversations.
    /// </summary>
    public bool IsClaudeCode => SelectedProvider?.Name == "Claude Code";

    private bool IsCodex => SelectedProvider?.Name == "Codex";

    /// <summary>Los modelos entre los que elegir: solo Claude Code los cambia desde aquí.</summary>
    public IReadOnlyList<ChoiceOption> Models => IsClaudeCode ? ClaudeModels : [];

    /// <summary>El esfuerzo de razonamiento: Claude Code y Codex (que llega hasta «alto»).</summary>
    public IReadOnlyList<ChoiceOption> Efforts => IsClaudeCode ? ClaudeEfforts : IsCodex ? [.. ClaudeEfforts.Take(3)] : [];

    /// <summary>Los modos de permiso: «Preguntar» solo con Claude Code, que manda cada permiso a Boo.</summary>
    public IReadOnlyList<PermissionOption> Modes => IsClaudeCode ? [ReadOnlyMode, SafeMode, EditMode, FullMode] : [ReadOnlyMode, EditMode, FullMode];

    [ObservableProperty]
    private ChoiceOption? _selectedModel;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(EffortBars))]
    private ChoiceOption? _selectedEffort;

    [ObservableProperty]
    private PermissionOption _selectedMode = EditMode;

    /// <summary>Las barritas del selector de esfuerzo, encendidas hasta la elegida.</summary>
    public IReadOnlyList<EffortBar> EffortBars =>
        [.. Efforts.Select((e, i) => new EffortBar(6 + 3 * i, SelectedEffort is { } s && i <= Efforts.ToList().IndexOf(s)))];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SlashSuggestions))]
    private string _input = "";

    /// <summary>Con «/» al principio: los comandos que empiezan por lo escrito.</summary>
    public IReadOnlyList<SlashCommand> SlashSuggestions => Input.StartsWith('/') && !Input.Contains(' ')
        ? [.. SlashCommands.For(IsClaudeCode).Where(c => c.Display.StartsWith(Input, StringComparison.OrdinalIgnoreCase))]
        : [];

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StopCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private bool _showHistory;

    partial void OnSelectedProviderChanged(ProviderOption? value)
    {
        // Las listas antes que lo elegido: un ComboBox no selecciona lo que su lista aún no tiene.
        foreach (var list in new[] { nameof(Models), nameof(Efforts), nameof(Modes) }) OnPropertyChanged(list);
        // Every provider switch resets the model to the first entry and the effort to "medium",
        // which all effort lists contain.
        SelectedModel = Models.FirstOrDefault();
        SelectedEffort = Efforts.FirstOrDefault(e => e.Key == "medium");
        // "Ask" exists only for Claude Code, so any other provider falls back to Edit.
        if (!Modes.Contains(SelectedMode)) SelectedMode = EditMode;
        // Each switch creates a fresh provider. Saved state loads only if the open conversation
        // belongs to that provider name.
        _provider = value?.Create();
        if (_provider is not null && _conversation.Provider == value?.Name && _conversation.ProviderState is { } state)
            _provider.LoadState(state);
    }

    /// <summary>Busca los agentes y se queda con el elegido si sigue (con su modelo y su esfuerzo); si no, el de la
    /// conversación abierta o el primero.</summary>
    public async Task LoadProvidersAsync()
    {
        var found = await ProviderCatalog.DiscoverAsync(Settings, Store);
        // Captured before clearing: resetting SelectedProvider fires OnSelectedProviderChanged,
        // which resets model and effort.
        var (current, model, effort) = (SelectedProvider?.Name, SelectedModel, SelectedEffort);
        Providers.Clear();
        foreach (var p in found) Providers.Add(p);
        SelectedProvider = found.FirstOrDefault(p => p.Name == current)
            ?? found.FirstOrDefault(p => p.Name == _conversation.Provider) ?? found.FirstOrDefault();
        // The previous model and effort come back only if the same provider survived discovery.
        if (current is not null && SelectedProvider?.Name == current) (SelectedModel, SelectedEffort) = (model, effort);
    }

    /// <summary>Llegó otra lista de comandos de Claude: el menú de «/» se rehace.</summary>
    public void SlashCommandsChanged() => OnPropertyChanged(nameof(SlashSuggestions));

    /// <summary>Manda lo escrito: un comando de Boo, un mensaje en marcha o un turno nuevo (también con un turno en marcha).</summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task Send()
    {
        var text = Input.Trim();
        // Images alone are enough to send a message with empty text.
        if (text.Length == 0 && Images.Count == 0) return;
        // The input is cleared before awaiting, so the user can keep typing during the turn. The
        // images are copied before the list is cleared.
        Input = "";
        List<string> images = [.. Images];
        Images.Clear();
        await SendAsync(text, images, null);
    }

    public async Task SendAsync(string text, List<string> images, PermissionMode? modeOverride)
    {
        // Exact, case-insensitive match. These commands work even during a turn, and "/nuevo" also
        // empties the queue.
        switch (text.ToLowerInvariant())
        {
            case "/nuevo" or "/clear":
                NewConversation();
                return;
            case "/historial":
                RefreshHistory();
                ShowHistory = true;
                return;
        }
        if (IsBusy)
        {
            // The message is always queued. A live send, only possible without images, just shows
            // it early. The matching read event removes it; otherwise it runs as the next turn.
            Queue.Add(new QueuedMessage(text, images, text) { ModeOverride = modeOverride });
            // Con un agente que lo admite entra ya en el turno; sigue en la cola hasta que lo lee.
            if (_provider is { SupportsLiveMessages: true } live && images.Count == 0 && live.SendLive(text))
                SaidLive?.Invoke(text);
            return;
        }
        // A per-message override wins over the selected mode.
        await RunTurnAsync(text, images, modeOverride ?? SelectedMode.Mode);
    }

    /// <summary>Las herramientas de tipo «IA · chat» mandan su encargo aquí, con su título delante.</summary>
    public Task RunToolAsync(string title, string prompt, bool readOnly)
    {
        Messages.Add(new ChatDivider(title, "Herramienta del proyecto"));
        return SendAsync(prompt, [], readOnly ? PermissionMode.ReadOnly : null);
    }

    /// <summary>
    /// Enabled only while a turn runs; IsBusy refreshes this command.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsBusy))]
    private void Stop() => _turn?.Cancel();

    private async Task RunTurnAsync(string text, List<string> images, PermissionMode mode)
    {
        if (_provider is not { } provider || SelectedProvider is not { } option)
        {
            Messages.Add(new ChatMessage(ChatRole.Error, "No hay ningún agente elegido. Instala uno desde «Agentes…»."));
            return;
        }
        Messages.Add(new ChatMessage(ChatRole.User, text) { Images = images });
        IsBusy = true;
        TurnStarted?.Invoke(provider.Name, text);
        using var turn = _turn = new CancellationTokenSource();
        var started = DateTime.Now;
        var usage = new TurnUsage();
        // The snapshot is taken before the provider acts, so Compare sees every edit the turn
        // makes.
        var checkpoint = await Task.Run(() => Checkpoint.Take(Root, ExtraFolders));
        var stopped = false;
        // In Safe mode only, this instance hosts permissions for the length of the turn. Using a
        // null value is a no-op in C#.
        using (mode == PermissionMode.Safe ? PermissionHub.Register(this) : null)
        {
            try
            {
                var request = new TurnRequest(Root, ProjectName, text, mode, images, SelectedModel?.Key, SelectedEffort?.Key, ExtraFolders);
                await provider.RunTurnAsync(request, new Progress<AgentEvent>(e => Handle(e, usage)), turn.Token);
            }
            catch (OperationCanceledException)
            {
                stopped = true;
                Messages.Add(new ChatMessage(ChatRole.Info, "Detenido."));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Messages.Add(new ChatMessage(ChatRole.Error, $"{provider.Name} falló: {ex.Message}"));
            }
        }

        // Runs even after a stop or an error, so partial edits are listed and can be reverted.
        var changes = await Task.Run(checkpoint.Compare);
        ReloadChangedFiles();
        if (changes.Count > 0) Messages.Add(new ChangeSet(changes) { Id = ChangeStore.Save(changes) });
        Messages.Add(new TurnSummary(provider.Name, SelectedModel is { Key.Length: > 0 } m ? m.Label : "",
            (int)(DateTime.Now - started).TotalSeconds, usage.Context, usage.Fresh, usage.Written, usage.Actions,
            usage.Agents, changes.Count, stopped, usage.Window));
        // Provider state and the session are saved before IsBusy drops, so a turn started from the
        // queue begins with saved state.
        _conversation.Provider = option.Name;
        _conversation.ProviderState = provider.SaveState();
        SaveConversation();
        IsBusy = false;
        TurnEnded?.Invoke(stopped);

        // Runs one queued message per finished turn, recursively. Each uses its own override or
        // the mode selected at that moment.
        if (Queue.Count > 0)
        {
            var next = Queue[0];
            Queue.RemoveAt(0);
            await RunTurnAsync(next.Prompt, next.Images, next.ModeOverride ?? SelectedMode.Mode);
        }
    }

    private sealed class TurnUsage
    {
        public long Context, Fresh, Written, Window;
        /// <summary>
        /// Agents starts at 1 for the main agent; each subagent start adds one.
        /// </summary>
        public int Actions, Agents = 1;
    }

    private void Handle(AgentEvent e, TurnUsage usage)
    {
        TurnEvent?.Invoke(e);
        switch (e)
        {
            case TextEvent t:
                Messages.Add(new ChatMessage(ChatRole.Assistant, t.Text));
                break;
            case ActivityEvent a:
                usage.Actions++;
                AddActivity(a.Text.Trim());
                break;
            case ErrorEvent er:
                Messages.Add(new ChatMessage(ChatRole.Error, er.Text));
                break;
            case SubagentStartedEvent:
                usage.Agents++;
                break;
            // Only main-agent usage counts. Context is replaced by the latest call; Fresh and
            // Written accumulate. Example: calls of 1k+50k+2k and then 500+52k+1k (input + cache
            // read + cache write) give Context 53.5k and Fresh 4.5k.
            case UsageEvent u when u.AgentId is null:
                usage.Context = u.Input + u.CacheRead + u.CacheWrite;
                usage.Fresh += u.Input + u.CacheWrite;
                usage.Written += u.Output;
                break;
            case ContextWindowEvent w:
                usage.Window = w.Tokens;
                break;
            case CompactedEvent c:
                Messages.Add(new ChatDivider("Conversación resumida para hacer sitio",
                    c.Before > 0 ? $"{ClaudeCodeProvider.Tokens(c.Before)} → {ClaudeCodeProvider.Tokens(c.After)}" : ""));
                break;
            // The read text must start with a queued prompt, ordinal and trimmed; the first match
            // wins. Read events that match nothing are ignored.
            case LiveMessageReadEvent r when Queue.FirstOrDefault(q => r.Text.Trim().StartsWith(q.Prompt.Trim(), StringComparison.Ordinal)) is { } read:
                Queue.Remove(read);
                Messages.Add(new ChatMessage(ChatRole.User, read.Text));
                break;
        }
    }

    /// <summary>Las acciones seguidas se pliegan en un solo bloque de actividad.</summary>
    private void AddActivity(string text)
    {
        // Only the last message can grow. File-list groups are never extended.
        if (Messages.LastOrDefault() is ActivityGroup { IsFiles: false } group) group.Add(text);
        else Messages.Add(new ActivityGroup(text));
    }

    // ------------------------------------------------------------------- permisos (IPermissionHost)

    public bool IsAlwaysAllowed(string toolName) => _conversation.AlwaysAllowed.Contains(toolName);

    /// <summary>Llega del servidor: la tarjeta va al chat, en el hilo de la interfaz.</summary>
    public void Present(PermissionRequest request)
    {
        // Registered before the card appears. OnlyOnRanToCompletion keeps Result from being read
        // on a cancelled or failed decision. Each tool name is added once, on the UI thread.
        _ = request.Decision.Task.ContinueWith(t => OnUi(() =>
        {
            if (t.Result == PermissionDecision.AllowAlways && !_conversation.AlwaysAllowed.Contains(request.ToolName))
                _conversation.AlwaysAllowed.Add(request.ToolName);
        }), TaskContinuationOptions.OnlyOnRanToCompletion);
        // Questions get their own card type; every other tool gets a permission card.
        OnUi(() => Messages.Add(request.ToolName == "AskUserQuestion" ? new QuestionCard(request) : new PermissionCard(request)));
    }

    [RelayCommand]
    private static void Allow(PermissionCard? card) => card?.Resolve(PermissionDecision.Allow, "Permitido");

    [RelayCommand]
    private static void AllowAlways(PermissionCard? card) => card?.Resolve(PermissionDecision.AllowAlways, "Permitido siempre en esta conversación");

    [RelayCommand]
    private static void Deny(PermissionCard? card) => card?.Resolve(PermissionDecision.Deny, "Denegado");

    private void OnUi(Action action)
    {
        // Runs inline when already on the UI thread or when no context was captured.
        if (_ui is null || SynchronizationContext.Current == _ui) action();
        else _ui.Post(_ => action(), null);
    }

    // ------------------------------------------------------------------------- cambios de un turno

    /// <summary>Abre un archivo cambiado como diff.</summary>
    [RelayCommand]
    private void OpenChange(ChangeRow? row)
    {
        if (row is not null) ShowDiff(EditorDocument.OpenDiff(row.Change));
    }

    [RelayCommand]
    private void RevertChange(ChangeRow? row)
    {
        // Rows that are already reverted are skipped, so RevertAll can be repeated.
        if (row is null || row.IsReverted) return;
        row.Change.Revert();
        row.IsReverted = true;
        ReloadChangedFiles();
    }

    [RelayCommand]
    private void RevertAll(ChangeSet? set)
    {
        foreach (var row in set?.Changes ?? []) RevertChange(row);
    }

    /// <summary>Un archivo de un bloque guardado cuyo detalle ya no está: su versión anterior sale del
    /// historial de Claude Code si lo tocó él; si no, se abre tal cual.</summary>
    [RelayCommand]
    private void OpenHistoryFile(string? item)
    {
        if (item is null) return;
        // Items look like "path (summary)", as written by Saved. Everything before the first " ("
        // is the path.
        var rel = item.Split(" (")[0];
        var full = Path.Combine(Root, rel);
        if (!File.Exists(full)) return;
        // Claude Code state is passed only when the open conversation belongs to Claude Code.
        if (ClaudeFileHistory.Before(Root, full, _conversation.Provider == "Claude Code" ? _conversation.ProviderState : null) is { } before)
            ShowDiff(EditorDocument.OpenDiffText(full, rel, before, File.ReadAllText(full), $"{rel} · desde el historial de Claude Code"));
        else ActiveDocument = OpenPath(full);
    }

    // -------------------------------------------------------------------------------- conversaciones

    [RelayCommand]
    private void NewConversation()
    {
        // The current conversation is saved first. Adding the new one right away is harmless,
        // because saving drops conversations with no user messages.
        SaveConversation();
        _conversation = new Conversation();
        _session.Conversations.Add(_conversation);
        _session.ActiveConversationId = _conversation.Id;
        Messages.Clear();
        Queue.Clear();
        _provider?.ResetConversation();
        ShowHistory = false;
    }

    [RelayCommand]
    private void OpenConversation(HistoryItem? item)
    {
        // An unknown id does nothing.
        if (item is null || _session.Conversations.FirstOrDefault(c => c.Id == item.Id) is not { } conversation) return;
        SaveConversation();
        RestoreConversation(conversation);
        // Keeps the current provider if the saved one isn't installed. A switch may already load
        // state, but reset-then-load here also covers the case where nothing changed.
        SelectedProvider = Providers.FirstOrDefault(p => p.Name == conversation.Provider) ?? SelectedProvider;
        if (_provider is not null)
        {
            _provider.ResetConversation();
            if (conversation.ProviderState is { } state && SelectedProvider?.Name == conversation.Provider) _provider.LoadState(state);
        }
        ShowHistory = false;
    }

    private void RestoreConversation(Conversation conversation)
    {
        _conversation = conversation;
        _session.ActiveConversationId = conversation.Id;
        Messages.Clear();
        foreach (var m in conversation.Messages)
        {
            // Order matters. A change set from the store comes first; then the changed-files text
            // as a fallback; then activity, folded back into groups; then Info text that parses as
            // a summary. Unknown roles are dropped.
            if (m.ChangeSet is { } id && ChangeStore.Load(id, Root) is { } changes)
                Messages.Add(new ChangeSet(changes) { Id = id, IsHistory = true });
            else if (m.Text.StartsWith(ActivityGroup.ChangedFilesPrefix, StringComparison.Ordinal))
                Messages.Add(ActivityGroup.FromChangedFiles(m.Text));
            else if (m.Role == nameof(ChatRole.Activity)) AddActivity(m.Text);
            else if (m.Role == nameof(ChatRole.Info) && m.Text.StartsWith('{') && TurnSummary.FromJson(m.Text) is { } summary)
                Messages.Add(summary);
            else if (Enum.TryParse<ChatRole>(m.Role, out var role))
                Messages.Add(new ChatMessage(role, m.Text) { Images = m.Images ?? [] });
        }
    }

    public void SaveConversation()
    {
        // Trimmed to the newest MaxMessages entries. This happens even before the check for user
        // messages.
        _conversation.Messages = [.. Messages.SelectMany(Saved).TakeLast(WorkspaceSessionStore.MaxMessages)];
        // Conversations without user messages are never persisted.
        if (!_conversation.HasUserMessages) return;
        if (!_session.Conversations.Contains(_conversation)) _session.Conversations.Add(_conversation);
        _session.ActiveConversationId = _conversation.Id;
        _conversation.Title = Conversation.TitleFrom(_conversation.Messages);
        _conversation.UpdatedAt = DateTimeOffset.Now;
        // Keeps the newest MaxConversations. The current one was just stamped, so it survives.
        _session.Conversations = [.. _session.Conversations.Where(c => c.HasUserMessages)
            .OrderByDescending(c => c.UpdatedAt).Take(WorkspaceSessionStore.MaxConversations)];
        SaveSession();
    }

    /// <summary>
    /// This must mirror RestoreConversation. A change set is stored as prefixed text plus its id,
    /// so it still shows when the store has lost it.
    /// </summary>
    private static IEnumerable<SavedMessage> Saved(object item) => item switch
    {
        ChatMessage m => [new SavedMessage(m.Role.ToString(), m.Text, m.Images.Count > 0 ? [.. m.Images] : null)],
        ActivityGroup { SavedInfo: { } info } => [new SavedMessage(nameof(ChatRole.Info), info)],
        ActivityGroup g => g.Items.Select(i => new SavedMessage(nameof(ChatRole.Activity), i)),
        ChangeSet s => [new SavedMessage(nameof(ChatRole.Info), ActivityGroup.ChangedFilesPrefix +
            string.Join(", ", s.Changes.Select(c => $"{c.PathText} ({c.Change.Summary})")), ChangeSet: s.Id)],
        TurnSummary t => [new SavedMessage(nameof(ChatRole.Info), t.ToJson())],
        _ => [],
    };

    /// <summary>La lista de conversaciones guardadas, la más reciente primero.</summary>
    private void RefreshHistory()
    {
        SaveConversation();
        History.Clear();
        // Shown in local time as "dd/MM HH:mm".
        foreach (var c in _session.Conversations.Where(c => c.HasUserMessages).OrderByDescending(c => c.UpdatedAt))
            History.Add(new HistoryItem(c.Id, c.Title, c.UpdatedAt.LocalDateTime.ToString("dd/MM HH:mm"), c.Provider ?? "", c == _conversation));
    }

    [RelayCommand]
    private void OpenHistory()
    {
        RefreshHistory();
        ShowHistory = !ShowHistory;
    }

    /// <summary>Al abrir: la conversación activa de la sesión, con sus mensajes y sus cambios.</summary>
    private void RestoreChat()
    {
        // With no stored active conversation, the fresh empty one joins the session.
        if (_session.Conversations.FirstOrDefault(c => c.Id == _session.ActiveConversationId) is { } active)
            RestoreConversation(active);
        else
            _session.Conversations.Add(_conversation);
    }
}
