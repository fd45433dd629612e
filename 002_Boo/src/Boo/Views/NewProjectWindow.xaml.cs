/*
 * A dialog that collects a project name, a parent folder, a template and git/Boo options, then
 * builds the project with ProjectCreator.CreateAsync. Progress lines appear in Status. On success
 * it sets CreatedFolder and closes with DialogResult true. Template list items are built once in
 * the constructor, and ShowTemplates refills the visible list from them whenever the search text
 * or the expand toggle changes. Field edits run UpdatePreview, which shows either the target path
 * or the name error. A CancellationTokenSource exists only while a creation is running, and Cancel
 * uses that to choose between cancelling and closing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Boo.Services;

namespace Boo.Views;

public partial class NewProjectWindow : Window
{
    /// <summary>
    /// Its Current settings are passed to CreateAsync.
    /// </summary>
    private readonly SettingsStore _settings;
    /// <summary>
    /// This is non-null only between the start of a creation in Create_Click and its finally block.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The list holds every template's item, built once, so ShowTemplates re-adds the same
    /// instances and can keep the selection by reference.
    /// </summary>
    private readonly List<ListBoxItem> _items = [];
    /// <summary>
    /// This is how many templates show when the list is collapsed and the search box is empty.
    /// </summary>
    private const int FirstShown = 6;
    private bool _expanded;

    /// <summary>
    /// It stays empty unless a creation finished without error.
    /// </summary>
    public string CreatedFolder { get; private set; } = "";

    public NewProjectWindow(SettingsStore settings)
    {
        InitializeComponent();
        _settings = settings;
        var last = settings.Current.LastProjectFolder;
        // The default location is the parent of the last project folder if that folder still
        // exists, so "C:\Work\Foo" gives "C:\Work". Otherwise it is Documents\Projects.
        LocationBox.Text = last is not null && Directory.Exists(last)
            && Path.GetDirectoryName(last) is { } parent
            ? parent : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Projects");

        foreach (var t in ProjectCreator.Templates)
        {
            // A template that ProjectCreator reports as unavailable gets a disabled item, so it
            // can be seen but not selected, and the tooltip names what it needs.
            var item = new ListBoxItem { Content = t, ContentTemplate = Templates.ItemTemplate, IsEnabled = ProjectCreator.IsAvailable(t) };
            if (!item.IsEnabled)
                item.ToolTip = t.Requires == "npm" ? "Necesita Node.js (npm)" : $"Necesita {t.Requires}";
            _items.Add(item);
        }
        ShowTemplates();   // ya deja elegida la primera plantilla que se puede usar

        // Without git on PATH the git option is switched off and locked.
        var hasGit = Ai.ProcessRunner.FindOnPath("git") is not null;
        GitCheck.IsEnabled = hasGit;
        if (!hasGit)
        {
            GitCheck.IsChecked = false;
            GitCheck.ToolTip = "No está git instalado";
        }
        // ScrollToTop, no BringIntoView: este sube lo que la cabecera tapa
        // (título, «Nombre», «Plantillas») y deja esos rótulos huérfanos.
        Loaded += (_, _) => { Scroller.ScrollToTop(); NameBox.Focus(); };
        // This fills the path preview for the starting name and location.
        UpdatePreview();
    }

    /// <summary>
    /// It is null when nothing is selected.
    /// </summary>
    private ProjectTemplate? Selected => (Templates.SelectedItem as ListBoxItem)?.Content as ProjectTemplate;

    private void ShowTemplates()
    {
        // The selection is captured before Items.Clear, which drops it.
        var keep = Templates.SelectedItem;
        var query = TemplateSearch.Text.Trim();
        // A search filters all templates, ignoring the collapsed state. With no query the list is
        // either all items or the first FirstShown.
        var shown = query.Length > 0 ? _items.Where(i => ((ProjectTemplate)i.Content!).Matches(query)).ToList()
            : _expanded ? _items : _items.Take(FirstShown).ToList();
        Templates.Items.Clear();
        foreach (var item in shown) Templates.Items.Add(item);
        // The previous item is kept if it is still listed. Otherwise the first enabled item is
        // chosen, or nothing if none is enabled.
        Templates.SelectedItem = keep != null && shown.Contains<object>(keep) ? keep : shown.FirstOrDefault(i => i.IsEnabled);
        NoTemplates.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Can be zero or negative when there are few templates; with 9 templates it is 3, giving
        // "Ver más (3)". The button is hidden while searching.
        var hidden = _items.Count - FirstShown;
        MoreTemplates.Visibility = query.Length == 0 && hidden > 0 ? Visibility.Visible : Visibility.Collapsed;
        MoreTemplates.Content = _expanded ? "Ver menos" : $"Ver más ({hidden})";
    }

    private void TemplateSearch_TextChanged(object sender, TextChangedEventArgs e) => ShowTemplates();

    private void MoreTemplates_Click(object sender, RoutedEventArgs e) { _expanded = !_expanded; ShowTemplates(); }

    private void Fields_Changed(object sender, RoutedEventArgs e) => UpdatePreview();

    private void UpdatePreview()
    {
        // Change events that arrive before PathPreview exists are ignored.
        if (PathPreview is null) return;
        var name = NameBox.Text.Trim();
        // An empty name shows nothing rather than an error.
        var error = name.Length == 0 ? null : ProjectCreator.ValidateName(NameBox.Text);
        PathPreview.Text = error ?? (name.Length == 0 ? "" : "Se creará en " + System.IO.Path.Combine(LocationBox.Text.Trim(), name));
        // A resource reference is used, so the colour follows the current theme.
        PathPreview.SetResourceReference(TextBlock.ForegroundProperty, error is null ? "TextDim" : "Err");
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "¿Dónde se crea el proyecto?",
            InitialDirectory = Directory.Exists(LocationBox.Text) ? LocationBox.Text : null,
        };
        if (dialog.ShowDialog(this) == true) LocationBox.Text = dialog.FolderName;
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text;
        // Checks run in order (name, template, location). The first failure writes Status and
        // stops before anything is created.
        var bad = ProjectCreator.ValidateName(name);
        if (bad is not null) { Status.Text = bad; NameBox.Focus(); return; }
        if (Selected is not { } template) { Status.Text = "Elige una plantilla."; return; }
        var parent = LocationBox.Text.Trim();
        if (parent.Length == 0) { Status.Text = "Elige dónde se crea."; return; }

        SetBusy(true);
        _cts = new CancellationTokenSource();
        try
        {
            // Each progress line is passed through the Dispatcher so Status is set on the UI
            // thread. Blank lines are skipped, so the last real message stays.
            CreatedFolder = await ProjectCreator.CreateAsync(
                template, name.Trim(), parent,
                GitCheck.IsChecked == true, BooCheck.IsChecked == true,
                _settings.Current,
                line => Dispatcher.InvokeAsync(() => { if (line.Trim().Length > 0) Status.Text = line.Trim(); }),
                _cts.Token);
            // Setting DialogResult closes the dialog.
            DialogResult = true;
        }
        catch (OperationCanceledException) { Status.Text = "Cancelado."; }
        catch (Exception ex)
        {
            Status.Text = ex.Message;
            MessageBox.Show(this, ex.Message, "No se pudo crear el proyecto", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { SetBusy(false); _cts?.Dispose(); _cts = null; }
    }

    /// <summary>
    /// It locks the inputs during a creation. The cancel handler stays usable.
    /// </summary>
    private void SetBusy(bool busy)
    {
        CreateButton.IsEnabled = !busy;
        NameBox.IsEnabled = LocationBox.IsEnabled = Templates.IsEnabled = GitCheck.IsEnabled = BooCheck.IsEnabled = !busy;
        CreateButton.Content = busy ? "Creando…" : "Crear proyecto";
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // While a creation runs, this cancels it and the dialog stays open with "Cancelado."
        // Otherwise it closes the dialog.
        if (_cts is not null) _cts.Cancel();
        else { DialogResult = false; }
    }
}
