using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Boo.Workspace.Completion;
using Boo.Workspace.Lsp;

namespace Boo.Workspace;

/// <summary>
/// La ventana del centro de operaciones de un proyecto, una por carpeta: el árbol, las pestañas con
/// el editor (marcas de cambios y autocompletado), y los sitios del chat, las herramientas, el
/// navegador y el registro de los agentes.
/// </summary>
public partial class WorkspaceWindow : Window
{
    private readonly WorkspaceViewModel _vm;
    private readonly LspManager _lsp;
    private readonly ChangeMarks _marks;
    private readonly CompletionController _completion;
    private readonly HashSet<string> _saidNoServer = [];
    private EditorDocument? _shown;

    public WorkspaceWindow(WorkspaceViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        _lsp = new LspManager(vm.Root);
        _lsp.ServerFailed += (server, error) => Dispatcher.InvokeAsync(() => Say($"No se pudo arrancar {server.Name}: {error}"));
        _marks = new ChangeMarks(Editor);
        _completion = new CompletionController(Editor, _lsp, new ProjectWords(vm.Root));
        Editor.TextChanged += (_, _) =>
        {
            if (_shown is { } doc) _lsp.Changed(doc.FullPath);
        };
        Browser.Attach(vm, this);
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(WorkspaceViewModel.ActiveDocument)) ShowDocument(vm.ActiveDocument);
        };
        Activated += (_, _) => vm.ReloadChangedFiles();
        Closed += async (_, _) => await _lsp.DisposeAsync();
        ShowDocument(vm.ActiveDocument);
    }

    private void Say(string text) => StatusText.Text = text;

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
            Say($"Sin {server.Name} para {lang.Name}: se completan las palabras del archivo y del proyecto.");
    }

    private void OnShownChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(EditorDocument.Baseline) && sender is EditorDocument doc) _marks.SetBaseline(doc.Baseline);
    }

    private void Files_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Files.SelectedItem is FileNode node) _vm.OpenFileCommand.Execute(node);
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
}
