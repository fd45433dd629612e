using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Boo.Services;
using Boo.Workspace;
using Microsoft.Win32;
using Boo.Views;
using System.ComponentModel;

namespace Boo.ViewModels;

/// <summary>
/// Una fila de proyecto o de espacio de proyectos en la pantalla de entrada.
/// </summary>
public sealed record RecentProjectItem(
    string Name,
    string Path,
    string Folder,
    string When,
    bool IsBooConnected,
    bool IsSpace = false);

/// <summary>
/// Backing of the start window (with no folder open, or for «Abrir otro espacio»):
/// niceties and NOT work.  We leave the workspace crying in the blank canvas: here
/// is what we can do, and that's it.
///
/// The start is not a hub that dies: when Boo opens a folder, the SAME window goes
/// to the shell (it swaps the content) and when you go back — or the user changes
/// the space — it shows up again with the updated list.  That's why the catalog is
/// refreshed here.
/// </summary>
public sealed partial class StartViewModel : ObservableObject
{
    private readonly SettingsStore _settings;
    private readonly Action<string> _openProject;
    private readonly Action _connectProject;

    /// <summary>Spaces + projects seen (never repeated, newest first).</summary>
    public ObservableCollection<RecentProjectItem> Recent { get; } = new();

    /// <summary>Novedades de cada versión de Boo, las más nuevas primero.</summary>
    public ObservableCollection<ReleaseNote> News { get; } = new();

    private List<RecentProjectItem> _all = new();

    public StartViewModel(SettingsStore settings, Action<string> openProject, Action connectProject)
    {
        _settings = settings;
        _openProject = openProject;
        _connectProject = connectProject;
        Filter = ""; // the filter must not be null before the list is painted
        RefreshRecent();
        LoadNews();
    }

    /// <summary>Versión actual, como aparece en la cabecera de la pantalla de inicio.</summary>
    public string VersionText => $"Estás en la {NewsFeed.Current}";

    /// <summary>To filter the lists client-side (search as you type).</summary>
    [ObservableProperty] private string filter;

    /// <summary>Whether any project was seen at all (if not, we show a hint).</summary>
    [ObservableProperty] private bool hasRecent;

    /// <summary>Saludo según la hora del día.</summary>
    public string Greeting => DateTime.Now.Hour switch
    {
        < 6 => "Buenas noches",
        < 14 => "Buenos días",
        < 21 => "Buenas tardes",
        _ => "Buenas noches",
    };

    partial void OnFilterChanged(string value) => ApplyFilter();

    /// <summary>Re-reads the WorkspaceSession catalog (+ last folder opened).</summary>
    public void RefreshRecent()
    {
        var raw = WorkspaceSessionStore.Recent().Select(r => (Path: r.Root, When: r.When)).ToList();
        var last = _settings.Current.LastProjectFolder;
        if (last is not null && Directory.Exists(last)
            && !raw.Any(r => string.Equals(Norm(r.Path), Norm(last), StringComparison.OrdinalIgnoreCase)))
            raw.Add((last, Directory.GetLastWriteTime(last)));

        _all = raw.GroupBy(r => Norm(r.Path), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(r => r.When).First())
            .OrderByDescending(r => r.When)
            .Select(r => new RecentProjectItem(
                new DirectoryInfo(r.Path).Name, r.Path,
                Path.GetDirectoryName(Norm(r.Path)) ?? "", Ago(r.When),
                File.Exists(Path.Combine(r.Path, ".mcp.json"))
                    && File.ReadAllText(Path.Combine(r.Path, ".mcp.json")).Contains("\"boo\""),
                IsSpace: ProjectSpace.IsSpace(r.Path)))
            .ToList();
        ApplyFilter();
        OnPropertyChanged(nameof(Greeting)); // recalculate the greeting every time the start is shown
    }

    /// <summary>
    /// Muestra las novedades de las versiones posteriores a la última vista.  En
    /// la primera ejecución (<c>LastSeenVersion</c> en blanco) se marca como
    /// visto sin mostrar nada: el panel es para cuando ya hay algo nuevo.
    /// </summary>
    private void LoadNews()
    {
        foreach (var version in NewsFeed.WithNew(_settings.Current.LastSeenVersion))
            News.Add(version);

        var s = _settings.Current;
        if (s.LastSeenVersion != NewsFeed.Current.ToString())
        {
            s.LastSeenVersion = NewsFeed.Current.ToString();
            _settings.Save(s);
        }
    }

    private void ApplyFilter()
    {
        var q = Filter.Trim();
        Recent.Clear();
        foreach (var r in _all.Where(r => q.Length == 0
            || r.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
            || r.Path.Contains(q, StringComparison.OrdinalIgnoreCase)))
            Recent.Add(r);
        HasRecent = _all.Count > 0;
    }

    private static string Norm(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);

    private static string Ago(DateTime when)
    {
        var d = DateTime.Now - when;
        if (d.TotalMinutes < 1) return "ahora mismo";
        if (d.TotalHours < 1) return $"hace {(int)d.TotalMinutes} min";
        if (when.Date == DateTime.Today) return $"hoy, {when:HH:mm}";
        if (when.Date == DateTime.Today.AddDays(-1)) return $"ayer, {when:HH:mm}";
        if (d.TotalDays < 7) return $"hace {(int)d.TotalDays} días";
        return when.ToString("d MMM yyyy", CultureInfo.GetCultureInfo("es-ES"));
    }

    [RelayCommand]
    private void OpenRecent(RecentProjectItem item)
    {
        if (item is null) return;
        if (!Directory.Exists(item.Path))
        {
            // The folder was deleted or moved: we tell the user instead of opening it.
            System.Windows.MessageBox.Show("La carpeta ya no existe:\n" + item.Path, "Boo",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        _openProject(item.Path);
    }

    [RelayCommand]
    private void RevealRecent(RecentProjectItem item)
    {
        if (item is null || !Directory.Exists(item.Path)) return;
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{item.Path}\"") { UseShellExecute = true });
        }
        catch (Win32Exception) { }
    }

    [RelayCommand]
    private void OpenFolder()
    {
        var dlg = new OpenFolderDialog
        {
            Title = "Abrir una carpeta de proyecto",
            // Point it at the parent of the last folder opened.
            InitialDirectory = _settings.Current.LastProjectFolder is string last && Directory.Exists(last)
                ? Path.GetDirectoryName(last) : null,
        };
        if (dlg.ShowDialog() == true) _openProject(dlg.FolderName);
    }

    [RelayCommand]
    private void NewProject()
    {
        var win = new NewProjectWindow(_settings) { Owner = System.Windows.Application.Current.MainWindow };
        if (win.ShowDialog() != true) return;
        if (win.CreatedFolder is { } folder)
        {
            _openProject(folder);
            RefreshRecent();
        }
    }

    [RelayCommand]
    private void NewSpace()
    {
        var win = new NewSpaceWindow(_settings, null, null) { Owner = System.Windows.Application.Current.MainWindow };
        if (win.ShowDialog() != true) return;
        if (win.CreatedFolder is { } folder)
        {
            _openProject(folder);
            RefreshRecent();
        }
    }

    [RelayCommand]
    private void ConnectProject() => _connectProject();

    [RelayCommand]
    private void OpenUrl(string? url)
    {
        if (string.IsNullOrEmpty(url)) return;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Win32Exception) { /* without a browser there is nothing to do: that's it, it doesn't blow up. */ }
    }
}
