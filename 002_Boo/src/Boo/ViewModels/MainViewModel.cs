/*
 * Main window view model. It wraps the store's explanations in a filtered view, offers filter
 * choices and a sidebar project list, and tracks the selected explanation. The constructor's order
 * matters: the filters and the all item must exist before RefreshProjects and the restored project
 * selection. _initialized is set last, so change hooks neither leave home nor save settings for
 * values being restored. Store events keep the sidebar counts and the live selection current.
 * Notification clicks are sent through the UI dispatcher.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using Boo.Models;
using Boo.Services;
using Boo.Workspace;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Boo.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly ExplanationStore _store;
    private readonly SettingsStore _settings;
    /// <summary>
    /// Sidebar entry meaning every project. It sits at index 0 of Projects and is never removed by
    /// RefreshProjects.
    /// </summary>
    private readonly ProjectItem _all = new() { Name = "Todas las explicaciones", IsAll = true };
    /// <summary>
    /// Stays false until the constructor finishes. The OnSelectedProjectChanged hook checks it
    /// before leaving home or saving the project choice.
    /// </summary>
    private readonly bool _initialized;

    public ObservableCollection<ProjectItem> Projects { get; } = [];

    public MainViewModel(ExplanationStore store, SettingsStore settings)
    {
        _store = store;
        _settings = settings;

        // GetDefaultView returns the collection's shared default view, so this filter also applies
        // to other bindings to Items that use that view.
        Explanations = CollectionViewSource.GetDefaultView(_store.Items);
        Explanations.Filter = Filter;

        // Each filter list starts with a null-key entry meaning all, which Filter treats as no
        // restriction.
        List<CategoryFilter> cat = [new(null, "Todas")];
        cat.AddRange(Categories.All.Select(c => new CategoryFilter(c.Key, c.Label)));
        CategoryFilters = [.. cat];
        List<CategoryFilter> layers = [new(null, "Todas las capas")];
        // The layer keyed sin-indicar gets no entry of its own, so its items appear only under the
        // all-layers choice.
        layers.AddRange(Layers.All.Where(l => l.Key != "sin-indicar")
            .Select(l => new CategoryFilter(l.Key, l.Label)));
        LayerFilters = [.. layers];
        SelectedLayer = LayerFilters[0];

        SearchText = "";
        QuestionText = "";
        ServerStatus = "Arrancando servidor…";
        FollowLive = true;
        SystemNotifications = settings.Current.SystemNotifications;
        // The handler runs through the application dispatcher so selection changes happen on the
        // UI thread; if there is no application, nothing runs.
        SystemNotifier.Activated += id =>
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(
                () => ShowExplanationFromNotification(id));
        SelectedCategory = CategoryFilters[0];

        // The all item must be present before RefreshProjects, which inserts real projects from
        // index 1.
        Projects.Add(_all);
        SelectedProject = _all;
        // These subscriptions keep the counts current for additions, removals and updates from any
        // source.
        _store.Items.CollectionChanged += (_, _) => RefreshProjects();
        _store.ExplanationAdded += OnExplanationAdded;
        _store.ExplanationUpdated += _ => RefreshProjects();
        RefreshProjects();

        // Restores the last viewed project, or else the last opened folder's name, so C:\src\Boo
        // gives "Boo". If no sidebar entry matches, the all item is used.
        string? last = settings.Current.LastViewedProject
            ?? (settings.Current.LastProjectFolder is { } folder
                ? Path.GetFileName(folder)
                : null);
        SelectedProject = Projects.FirstOrDefault(
            p => !p.IsAll && string.Equals(p.Name, last, StringComparison.OrdinalIgnoreCase)) ?? _all;
        // Selects the first item of the filtered view, or nothing if the view is empty.
        SelectLatest();

        Start = new StartViewModel(settings,
            OpenWorkspaceAt,
            () => ProjectConnectFlow.Run(_settings));

        // Start is already assigned, so the OnIsHomeChanged hook can refresh its recent list.
        IsHome = true;
        _initialized = true;
    }

    /// <summary>La pantalla de inicio.</summary>
    public StartViewModel Start { get; }

    /// <summary>No hay proyecto que llevar todavía, o decidiste no ir a él ahora.
    /// Es ciclo de vista — no se guarda como preferencia.</summary>
    [ObservableProperty]
    private bool _isHome;

    [RelayCommand]
    private void ShowHome() => IsHome = true;

    [RelayCommand]
    private void ShowExplanations() => IsHome = false;

    /// <summary>La misma ventana si la hay, nunca dos a la vez para el mismo sitio.</summary>
    public void OpenWorkspaceAt(string folder)
    {
        // The path is normalised to a full path without a trailing separator, so "C:\p\" and
        // "C:\p" match an open window's root, ignoring case.
        folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);

        if (Application.Current.Windows.OfType<WorkspaceWindow>().FirstOrDefault(
                w => w.DataContext is WorkspaceViewModel ws
                    && string.Equals(Path.GetFullPath(ws.Root).TrimEnd(Path.DirectorySeparatorChar),
                        folder, StringComparison.OrdinalIgnoreCase)) is { } open)
        {
            if (open.WindowState == WindowState.Minimized)
                open.WindowState = WindowState.Normal;
            open.Activate();
            return;
        }

        // The last folder is saved only when a new window opens, not when an existing one is
        // brought forward.
        var settings = _settings.Current;
        settings.LastProjectFolder = folder;
        _settings.Save(settings);

        new WorkspaceWindow(new WorkspaceViewModel(folder, _settings, _store)).Show();
    }

    /// <summary>
    /// The first five items of the filtered view in its current order. The list is rebuilt on every
    /// read, so code that changes the view raises PropertyChanged for Recent.
    /// </summary>
    public IReadOnlyList<Explanation> Recent => Explanations.Cast<Explanation>().Take(5).ToList();

    public string RecentTitle => SelectedProject is { IsAll: false } project
        ? "Lo último en " + project.Name
        : "Lo último en todos los proyectos";

    /// <summary>Al abrir un proyecto, enseña lo último — no la lista entera.</summary>
    private void SelectLatest()
    {
        // Null when the filters leave nothing to show.
        Selected = Explanations.Cast<Explanation>().FirstOrDefault();
        OnPropertyChanged(nameof(Recent));
    }

    public ICollectionView Explanations { get; }
    public IReadOnlyList<CategoryFilter> CategoryFilters { get; }
    public IReadOnlyList<CategoryFilter> LayerFilters { get; }

    [ObservableProperty]
    private CategoryFilter _selectedLayer = null!;

    /// <summary>
    /// The URL is recomputed from the current port setting on every read.
    /// </summary>
    public string McpUrl => AgentInstructions.McpUrl(_settings.Current.Port);

    public string WindowTitle => UnreadCount > 0 ? $"({UnreadCount}) Boo" : "Boo";

    [ObservableProperty]
    private ProjectItem _selectedProject = null!;

    [ObservableProperty]
    private CategoryFilter _selectedCategory = null!;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private bool _followLive = true;

    [ObservableProperty]
    private bool _systemNotifications;

    private void ShowExplanationFromNotification(string id)
    {
        // Restores the main window if it was minimised and brings it forward before switching to
        // the explanation.
        if (Application.Current?.MainWindow is { } window)
        {
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Show();
            window.Activate();
        }

        // Sale del inicio para ver esta explicación.
        IsHome = false;

        // Si es de otro proyecto, se cambia a ese proyecto.
        if (_store.Items.FirstOrDefault(x => x.Id == id) is not { } target) return;
        // The all view needs no switch. If the target's project has no sidebar entry, the all item
        // is chosen.
        if (SelectedProject is { IsAll: false } p
            && !string.Equals(p.Name, target.Project, StringComparison.OrdinalIgnoreCase))
            SelectedProject = Projects.FirstOrDefault(
                    x => !x.IsAll && string.Equals(x.Name, target.Project, StringComparison.OrdinalIgnoreCase))
                ?? _all;
        // The explanation is selected even if the category, layer or search filters hide it from
        // the list.
        Selected = target;
    }

    [ObservableProperty]
    private bool _serverRunning;

    [ObservableProperty]
    private string _serverStatus = "";

    /// <summary>
    /// Each change also refreshes WindowTitle, so 3 unread gives "(3) Boo" and 0 gives "Boo".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WindowTitle))]
    private int _unreadCount;

    /// <summary>
    /// Every change re-checks the three commands that depend on a selection.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AskQuestionCommand), nameof(CopyCodeCommand), nameof(DeleteCommand))]
    private Explanation? _selected;
}
