using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Boo.Ai;
using Boo.Controls;
using Boo.Services;
using Boo.Workspace.Completion;
using Boo.Workspace.Lsp;

namespace Boo.Workspace;

/// <summary>
/// La ventana del centro de operaciones de un proyecto, una por carpeta: el árbol, las pestañas con
/// el editor (marcas de cambios y autocompletado), el chat con los agentes, las herramientas, el
/// navegador y, abajo, el registro de lo que ejecutan los agentes y lo que hace cada uno.
/// </summary>
public partial class WorkspaceWindow : Window
{
    private readonly WorkspaceViewModel _vm;
    private readonly LspManager _lsp;
    private readonly ChangeMarks _marks;
    private readonly CompletionController _completion;
    private readonly HashSet<string> _saidNoServer = [];
    private readonly AgentMonitor _monitor = new();
    private readonly AgentLogView _log = new();
    private readonly TerminalSession _logSession;
    private readonly TerminalSession _agentsSession;
    private readonly ObservableCollection<TerminalSession> _sessions = [];
    private readonly TerminalSession _processesSession;
    private EditorDocument? _shown;

    public WorkspaceWindow(WorkspaceViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        _lsp = new LspManager(vm.Root);
        _lsp.ServerFailed += (server, error) => Dispatcher.InvokeAsync(() => Say($"No se pudo arrancar {server.Name}: {error}"));
        _marks = new ChangeMarks(Editor);
        _completion = new CompletionController(Editor, _lsp, new ProjectWords([.. vm.AllRoots]));
        Editor.TextChanged += (_, _) =>
        {
            if (_shown is { } doc) _lsp.Changed(doc.FullPath);
        };
        Browser.Attach(vm, this);
        vm.Documents.CollectionChanged += (_, e) =>
        {
            // La última pestaña de un archivo se cierra: el servidor de lenguaje lo suelta.
            foreach (var doc in e.OldItems?.OfType<EditorDocument>() ?? [])
                if (!doc.IsDiff && !vm.Documents.Any(d => !d.IsDiff && d.FullPath == doc.FullPath)) _ = _lsp.CloseAsync(doc.FullPath);
        };
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(WorkspaceViewModel.ActiveDocument)) ShowDocument(vm.ActiveDocument);
        };

        _logSession = new TerminalSession("Registro de la IA", vm.Root, _log, isReadOnly: true);
        _agentsSession = new TerminalSession("Agentes", vm.Root, new AgentsView(_monitor), isReadOnly: true);
        var processes = (FrameworkElement)FindResource("ProcessesPanel");
        processes.DataContext = vm;
        _processesSession = new TerminalSession("Procesos", vm.Root, processes, isReadOnly: true);
        LogHost.ItemsSource = _sessions;
        ToolsHost.Attach(vm, this);
        BackgroundProcesses.Changed += OnBackgroundChanged;
        SlashCommands.Changed += OnSlashCommandsChanged;
        AgentsButton.DataContext = _monitor;
        _monitor.Changed += () =>
        {
            if (LogHost.SelectedItem != _agentsSession) _agentsSession.HasNews = true;
        };
        vm.TurnStarted += (provider, text) =>
        {
            _monitor.StartTurn(provider, text);
            _log.AddTurnHeader($"{provider} · {DateTime.Now:HH:mm}");
        };
        vm.TurnEnded += stopped => _monitor.EndTurn(stopped);
        vm.SaidLive += _monitor.UserSaidLive;
        vm.TurnEvent += OnTurnEvent;
        vm.Messages.CollectionChanged += (_, _) =>
            Dispatcher.BeginInvoke(ChatScroll.ScrollToEnd, System.Windows.Threading.DispatcherPriority.Background);

        Loaded += async (_, _) => await vm.LoadProvidersAsync();
        Activated += (_, _) => vm.ReloadChangedFiles();
        Closing += (_, _) =>
        {
            // Sin ventana no sigue trabajando ni esperando permisos: lo que esperaba en la cola no se manda.
            vm.Queue.Clear();
            if (vm.IsBusy) vm.StopCommand.Execute(null);
            vm.SaveConversation();
        };
        Closed += async (_, _) =>
        {
            BackgroundProcesses.Changed -= OnBackgroundChanged;
            SlashCommands.Changed -= OnSlashCommandsChanged;
            BooBrowsers.Unregister(Browser);
            await _lsp.DisposeAsync();
        };
        ShowDocument(vm.ActiveDocument);
    }

    private void Say(string text)
    {
        StatusText.Text = text;
        InstallServer.Visibility = Visibility.Collapsed;
    }

    // =================================================================== editor

    /// <summary>Pone la pestaña activa en el editor (o en la vista de diff).</summary>
    private void ShowDocument(EditorDocument? doc)
    {
        if (_shown is not null) _shown.PropertyChanged -= OnShownChanged;
        _shown = doc;
        Editor.Visibility = doc is { IsDiff: false } ? Visibility.Visible : Visibility.Collapsed;
        DiffView.Visibility = DiffHeader.Visibility = doc is { IsDiff: true } ? Visibility.Visible : Visibility.Collapsed;
        if (doc is null) return;
        HideTools();
        HideBrowser();
        if (doc.IsDiff)
        {
            if (doc.Diff is { Count: > 0 } lines) DiffView.ScrollIntoView(lines[Math.Min(doc.FirstChange, lines.Count - 1)]);
            return;
        }

        doc.PropertyChanged += OnShownChanged;
        Editor.Document = doc.Document!;
        Editor.SyntaxHighlighting = doc.Highlighting;
        _marks.SetBaseline(doc.Baseline);
        var lang = LanguageInfo.For(doc.FullPath);
        _completion.SetDocument(doc.FullPath, lang);
        if (lang is null || _lsp.IsOpen(doc.FullPath)) return;
        if (_lsp.IsInstalled(lang)) _ = _lsp.OpenAsync(doc.FullPath, lang, () => doc.Document!.Text);
        else if (LanguageServers.For(lang.Id) is { } server && _saidNoServer.Add(server.Name))
        {
            Say($"Sin {server.Name} para {lang.Name}: se completan las palabras del archivo y del proyecto.");
            InstallServer.Tag = server;
            InstallServer.Visibility = Visibility.Visible;
        }
    }

    /// <summary>Instala el servidor que falta en una terminal, como los agentes; al cerrarla, el archivo vuelve a buscarlo.</summary>
    private async void InstallServer_Click(object sender, RoutedEventArgs e)
    {
        if (InstallServer.Tag is not LanguageServer server) return;
        Say($"Instalando {server.Name} en la terminal…");
        try
        {
            await AgentInstaller.RunInTerminalAsync("Instalar " + server.Name, LanguageServers.InstallScript(server));
        }
        catch (Exception ex)
        {
            Say("No se pudo abrir la terminal: " + ex.Message);
            return;
        }
        Say("");
        _saidNoServer.Remove(server.Name);
        ShowDocument(_shown);
    }

    private void OnShownChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EditorDocument.Baseline) && sender is EditorDocument doc) _marks.SetBaseline(doc.Baseline);
    }

    private void Files_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Files.SelectedItem is FileNode node) _vm.OpenFileCommand.Execute(node);
    }

    private void SearchResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SearchResults.SelectedItem is FileSearchHit hit) _vm.OpenFileCommand.Execute(hit.Node);
    }

    /// <summary>Abre el archivo y lleva el cursor a esa línea (la última si se pasa de largo).</summary>
    public void OpenFileAt(string path, int line)
    {
        if (!File.Exists(path)) return;
        var doc = _vm.OpenPath(path);
        _vm.ActiveDocument = doc;
        ShowDocument(doc);
        var lines = doc.Document!.Text.Count(c => c == '\n') + 1;
        Dispatcher.BeginInvoke(() => Editor.ScrollToLine(Math.Clamp(line, 1, lines)), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // =================================================================== navegador y herramientas

    private void Browser_Click(object sender, RoutedEventArgs e) => OpenBrowser();

    /// <summary>Muestra el navegador del proyecto, con esa dirección si se da.</summary>
    public async void OpenBrowser(string? url = null)
    {
        HideTools();
        Browser.Visibility = Visibility.Visible;
        await Browser.ShownAsync();
        if (url is not null) Browser.Navigate(url);
    }

    public void HideBrowser()
    {
        if (Browser.Visibility != Visibility.Visible) return;
        Browser.Visibility = Visibility.Collapsed;
        Browser.Hidden();
    }

    public void HideTools() => ToolsHost.Visibility = Visibility.Collapsed;

    private void Tools_Click(object sender, RoutedEventArgs e)
    {
        HideBrowser();
        ToolsHost.Visibility = Visibility.Visible;
    }

    private void CliAgents_Click(object sender, RoutedEventArgs e)
    {
        new Views.CliAgentsWindow(_vm.Settings) { Owner = this }.ShowDialog();
        _ = _vm.LoadProvidersAsync();                  // lo que se instaló o se configuró aparece en el menú
    }

    /// <summary>Los límites de la suscripción de Claude, leídos con su propio <c>/usage</c>.</summary>
    private async void Usage_Click(object sender, RoutedEventArgs e)
    {
        Say("Consultando el uso de Claude…");
        var limits = await ClaudeUsage.FetchAsync();
        Say(limits is null ? "No se pudo leer el uso de Claude (¿has iniciado sesión?)."
            : string.Join(" · ", limits.Select(l => $"{l.Label}: {l.Percent} %" + (l.Resets is { } r ? $" (se renueva {r})" : ""))));
    }

    // =================================================================== procesos en segundo plano

    private async void Processes_Click(object sender, RoutedEventArgs e)
    {
        ShowLog(_processesSession, select: true);
        await _vm.RefreshBackgroundAsync();
    }

    private async void RefreshProcesses_Click(object sender, RoutedEventArgs e) => await _vm.RefreshBackgroundAsync();

    /// <summary>Un trabajo empezó o terminó: la lista se pone al día.</summary>
    private void OnBackgroundChanged() => Dispatcher.InvokeAsync(_vm.RefreshBackgroundAsync);

    /// <summary>Claude trajo otra lista de comandos (desde su hilo).</summary>
    private void OnSlashCommandsChanged() => Dispatcher.InvokeAsync(_vm.SlashCommandsChanged);

    /// <summary>Una herramienta de tipo chat: su encargo va al chat del proyecto.</summary>
    public void RunTool(string title, string prompt, bool readOnly)
    {
        HideTools();
        _ = _vm.RunToolAsync(title, prompt, readOnly);
    }

    // =================================================================== chat

    private void OnTurnEvent(AgentEvent e)
    {
        _monitor.Handle(e);
        switch (e)
        {
            case CommandStartedEvent c:
                ShowLog(_logSession, select: false);
                _log.AddCommand(c.Command, c.Description, c.Background);
                if (c.Background && _vm.Settings.Current.BrowserAutoOpen)
                {
                    OpenBrowser();
                    _ = Browser.OpenStartedAsync();
                }
                break;
            case CommandOutputEvent o:
                _log.AddOutput(o.Output, o.IsError);
                break;
            default:
                return;
        }
        if (LogHost.SelectedItem != _logSession) _logSession.HasNews = true;
    }

    private void ShowLog(TerminalSession session, bool select)
    {
        if (!_sessions.Contains(session)) _sessions.Add(session);
        LogHost.Visibility = Visibility.Visible;
        if (select || LogHost.SelectedItem is null) LogHost.SelectedItem = session;
        session.HasNews = false;
    }

    private void AgentsButton_Click(object sender, RoutedEventArgs e) => ShowLog(_agentsSession, select: true);

    private void CloseLog_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is TerminalSession session) _sessions.Remove(session);
        if (_sessions.Count == 0) LogHost.Visibility = Visibility.Collapsed;
    }

    private void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            e.Handled = true;
            _vm.SendCommand.Execute(null);
        }
        else if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
        {
            e.Handled = true;
            _vm.Images.Add(Attachments.SaveClipboardImage(image));
        }
    }

    private void Attach_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Adjuntar imágenes",
            Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp",
            Multiselect = true,
        };
        if (dialog.ShowDialog() != true) return;
        foreach (var file in dialog.FileNames.Where(Attachments.IsImage))
        {
            try { _vm.Images.Add(Attachments.Import(file)); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException) { Say(ex.Message); }
        }
    }

    private void Slash_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if ((sender as ListBox)?.SelectedItem is not SlashCommand command) return;
        _vm.Input = command.Display;
        InputBox.Focus();
        InputBox.CaretIndex = InputBox.Text.Length;
    }

    private void History_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as ListBox)?.SelectedItem is HistoryItem item) _vm.OpenConversationCommand.Execute(item);
    }

    /// <summary>La respuesta de <c>/usage</c> se pinta con sus medidores, no como texto.</summary>
    private void Usage_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FlowDocumentScrollViewer viewer || viewer.DataContext is not ChatMessage { Role: ChatRole.Assistant } m
            || !UsageReport.Looks(m.Text)) return;
        var document = new FlowDocument { PagePadding = new Thickness(0) };
        document.Blocks.AddRange(UsageReport.Build(m.Text, 13).ToList());
        viewer.Document = document;
        viewer.Visibility = Visibility.Visible;
        if (viewer.Parent is Panel { Children: [UIElement body, ..] }) body.Visibility = Visibility.Collapsed;
    }
}
