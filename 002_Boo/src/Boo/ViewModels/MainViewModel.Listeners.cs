/*
 * Connects the view model to outside events. Each explanation the store adds is forwarded to
 * ExplanationArrived subscribers. It also shows a system notification when notifications are on
 * and the main window is not active, and it is selected when following live and its project is
 * visible. Two setters update the server status line.
 */
using System.CodeDom.Compiler;
using System.Windows;
using Boo.Models;
using Boo.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Boo.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Raised for every new explanation the store receives.
    /// </summary>
    public event Action<Explanation>? ExplanationArrived;

    private void OnExplanationAdded(Explanation e)
    {
        ExplanationArrived?.Invoke(e);

        // A missing application or main window does not match the pattern either, so the
        // notification is still shown.
        if (SystemNotifications && Application.Current?.MainWindow is not { IsActive: true })
            SystemNotifier.ShowExplanation(e);

        if (!FollowLive) return;
        // With the all item selected, every arrival is selected.
        if (SelectedProject is { IsAll: false } project
            && !string.Equals(project.Name, e.Project, StringComparison.OrdinalIgnoreCase)) return;
        Selected = e;
    }

    public void SetServerRunning()
    {
        ServerRunning = true;
        ServerStatus = "Escuchando · " + McpUrl;
    }

    public void SetServerError(string message)
    {
        ServerRunning = false;
        ServerStatus = "Servidor parado: " + message;
    }
}
