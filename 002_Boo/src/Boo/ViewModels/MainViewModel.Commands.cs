/*
 * Implements the window's actions as RelayCommand methods, each gated by a Can predicate. Those
 * predicates are re-evaluated whenever Selected or QuestionText changes, through
 * NotifyCanExecuteChangedFor on those fields. Asking, deleting and marking as read all go through
 * the explanation store. The workspace, connect and setup commands open dialogs or windows that
 * share the same settings and store.
 */
using System.Windows;
using Boo.Models;
using Boo.Views;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace Boo.ViewModels;

public sealed partial class MainViewModel
{
    private bool CanAsk() => Selected is not null && !string.IsNullOrWhiteSpace(QuestionText);

    [RelayCommand(CanExecute = nameof(CanAsk))]
    private async Task AskQuestion()
    {
        // Selected cannot be null here because CanAsk gates the command. The box is cleared only
        // after AskAsync finishes, so if it throws, the typed question stays.
        await _store.AskAsync(Selected!, QuestionText.Trim());
        QuestionText = "";
    }

    private bool HasCode() => !string.IsNullOrEmpty(Selected?.CodeSnippet);

    [RelayCommand(CanExecute = nameof(HasCode))]
    private void CopyCode()
    {
        // Clipboard access can throw, so any failure is shown in a message box instead of
        // propagating out of the command.
        try { Clipboard.SetText(Selected!.CodeSnippet!); }
        catch (Exception e)
        {
            MessageBox.Show("No se pudo copiar: " + e.Message, "Boo");
        }
    }

    private bool HasSelection() => Selected is not null;

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task Delete()
    {
        // The selection is captured before the prompt because Selected is cleared before the store
        // deletes the item.
        var explanation = Selected;
        if (MessageBox.Show("¿Borrar la explicación \"" + explanation!.Title + "\"?",
                "Boo", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        // Clearing the selection first means nothing stays selected once the item leaves the
        // collection.
        Selected = null;
        await _store.DeleteAsync(explanation);
    }

    [RelayCommand]
    private void MarkAllRead()
    {
        // Only unread items change. One RefreshProjects call and one save follow the loop instead
        // of one per item.
        foreach (Explanation e in _store.Items.Where(e => !e.IsRead))
            e.IsRead = true;
        RefreshProjects();
        _store.SaveAsync();
    }

    [RelayCommand]
    private void ConnectProject() => ProjectConnectFlow.Run(_settings);

    /// <summary>
    /// Asks for a project folder and opens its workspace window.
    /// </summary>
    [RelayCommand]
    private void OpenWorkspace()
    {
        // The dialog starts in the parent of the last project folder, so C:\src\Boo opens at
        // C:\src. A drive root has no parent and is used as it is. A folder that no longer exists
        // leaves the start location to the dialog.
        OpenFolderDialog dialog = new()
        {
            Title = "Elige la carpeta del proyecto en el que quieres trabajar",
            InitialDirectory = _settings.Current.LastProjectFolder is { } folder
            && Directory.Exists(folder)
                ? Path.GetDirectoryName(folder) ?? folder
            : null,
        };
        // ShowDialog returns a nullable bool, so a cancelled or closed dialog gives false or null
        // and nothing opens.
        if (dialog.ShowDialog() != true) return;

        OpenWorkspaceAt(dialog.FolderName);
    }

    [RelayCommand]
    private void OpenSetup()
    {
        var vm = new SetupViewModel(_settings, _store);
        new SetupWindow(vm) { Owner = Application.Current.MainWindow }.ShowDialog();
    }
}
