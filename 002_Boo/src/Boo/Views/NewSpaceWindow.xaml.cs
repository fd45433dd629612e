/*
 * A dialog that groups at least two existing project folders into a new space folder created by
 * ProjectSpace.Create. _folders is bound to FolderList, and every change to it goes through
 * AddFolder or Remove followed by Refresh. Refresh recomputes suggestions, fills in a default name
 * until the user edits it, and updates the path preview. _settingName marks the name writes made
 * by Refresh, so Fields_Changed counts only user edits as touching the name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Boo.Services;
using Boo.Workspace;
using Microsoft.Win32;

namespace Boo.Views;

/// <summary>
/// Crea un espacio de proyectos: proyectos que se conocen, se citan y se
/// coordinan. No mueve carpetas.
/// </summary>
public partial class NewSpaceWindow : Window
{
    /// <summary>
    /// It stays empty unless ProjectSpace.Create returned.
    /// </summary>
    public string CreatedFolder { get; private set; } = "";

    private readonly SettingsStore _settings;
    /// <summary>
    /// Holds full paths without a trailing separator, unique ignoring case, in the order they were
    /// added.
    /// </summary>
    private readonly ObservableCollection<string> _folders = new();
    private readonly ObservableCollection<string> _suggestions = new();
    /// <summary>
    /// Once set, Refresh no longer replaces the name with ProjectSpace.DefaultName.
    /// </summary>
    private bool _nameTouched;
    /// <summary>
    /// It is true only while Refresh writes NameBox, so the resulting change event is not taken as
    /// a user edit.
    /// </summary>
    private bool _settingName;

    public NewSpaceWindow(SettingsStore settings, IEnumerable<string>? folders = null, string? intro = null)
    {
        InitializeComponent();
        _settings = settings;

        // A null argument means the window starts with no folders.
        foreach (var folder in folders ?? [])
            AddFolder(folder);

        FolderList.ItemsSource = _folders;
        SuggestList.ItemsSource = _suggestions;
        if (intro is not null)
        {
            IntroText.Text = intro;
            IntroBox.Visibility = Visibility.Visible;
        }

        // Junto a los proyectos que se citan; si no, donde se trabaja.
        LocationBox.Text = _folders.Count > 0 && Path.GetDirectoryName(_folders[0]) is { } parent
            ? parent
            : settings.Current.LastProjectFolder is { } last && Path.GetDirectoryName(last) is { } lastParent
                ? lastParent
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Projects");
        // This runs after LocationBox is set, because the preview it builds combines that location
        // with the name.
        Refresh();
        Loaded += (_, _) => NameBox.Focus();
    }

    /// <summary>Añade un proyecto sin repetirlo; mantiene el orden en que llegan.</summary>
    private void AddFolder(string folder)
    {
        // Paths are normalised so "C:\A\B\" and "C:\A\B" count as one folder; relative paths
        // resolve against the current directory.
        folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        // The duplicate check ignores case.
        if (_folders.Any(f => string.Equals(f, folder, StringComparison.OrdinalIgnoreCase)))
            return;
        _folders.Add(folder);
    }

    private void Refresh()
    {
        _suggestions.Clear();
        foreach (var suggestion in ProjectSpace.Suggestions(_folders))
            _suggestions.Add(suggestion);
        SuggestBox.Visibility = _suggestions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // It leaves a name the user typed alone; with no folders the default name is empty.
        if (!_nameTouched)
        {
            _settingName = true;
            NameBox.Text = _folders.Count > 0 ? ProjectSpace.DefaultName(_folders) : "";
            _settingName = false;
        }
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        var name = NameBox.Text.Trim();
        // An empty name shows nothing; otherwise either the name error or the full description.
        var error = name.Length == 0 ? null : ProjectCreator.ValidateName(NameBox.Text);
        PathPreview.Text = error ?? (name.Length == 0 ? ""
            : $"Se creará la carpeta {Path.Combine(LocationBox.Text.Trim(), name)} con la lista de proyectos, el mapa del sistema " +
              "(CLAUDE.md, AGENTS.md) y la conexión con Boo. Los proyectos no se mueven ni se tocan.");
        PathPreview.SetResourceReference(TextBlock.ForegroundProperty, error is null ? "TextDim" : "Err");
    }

    private void Fields_Changed(object sender, RoutedEventArgs e)
    {
        // Change events that arrive before PathPreview exists are ignored.
        if (PathPreview is null) return;
        if (sender == NameBox && !_settingName) _nameTouched = true;
        UpdatePreview();
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Añadir proyecto al espacio",
            InitialDirectory = Directory.Exists(LocationBox.Text) ? LocationBox.Text : null,
            Multiselect = true,
        };
        if (dialog.ShowDialog(this) != true) return;
        foreach (var folder in dialog.FolderNames)
            AddFolder(folder);
        Refresh();
    }

    private void RemoveFolder_Click(object sender, RoutedEventArgs e)
    {
        // Each row's DataContext is one of the stored strings, so Remove matches it exactly.
        if ((sender as FrameworkElement)?.DataContext is not string folder) return;
        _folders.Remove(folder);
        Refresh();
    }

    private void Suggestion_Click(object sender, RoutedEventArgs e)
    {
        // A suggestion goes through AddFolder, so it is normalised and never duplicated.
        if ((sender as FrameworkElement)?.DataContext is not string folder) return;
        AddFolder(folder);
        Refresh();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "¿Dónde se crea el espacio?",
            InitialDirectory = Directory.Exists(LocationBox.Text) ? LocationBox.Text : null,
        };
        if (dialog.ShowDialog(this) == true) LocationBox.Text = dialog.FolderName;
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        Status.Text = "";
        // Fewer than two folders is refused before the name is validated.
        if (_folders.Count < 2)
        {
            Status.Text = "Un espacio junta al menos dos proyectos.";
            return;
        }
        var name = NameBox.Text;
        var bad = ProjectCreator.ValidateName(name);
        if (bad is not null) { Status.Text = bad; NameBox.Focus(); return; }

        var parent = LocationBox.Text.Trim();
        // Unlike the location check in NewProjectWindow, this requires the location to exist and
        // not just be non-empty.
        if (!Directory.Exists(parent)) { Status.Text = "La carpeta de «Dónde» no existe."; return; }

        try
        {
            // It passes a copy of the list.
            CreatedFolder = ProjectSpace.Create(name.Trim(), parent, _folders.ToList(), _settings.Current);
            DialogResult = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only I/O, access and invalid-operation errors are shown in Status; any other
            // exception is not caught here.
            Status.Text = ex.Message;
        }
    }
}
