using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Boo.Workspace;

/// <summary>Una ficha de la terminal del pie: un terminal de verdad (Windows Terminal embebido), o la bitácora de
/// «lo que pasa» en la de solo lectura. Como las de la barra lateral y el visor, son fichas hermanas con botón de cerrar
/// (las puedes cerrar todas); se abren por comando (triple clic) o con el +.</summary>
public sealed partial class TerminalSession : ObservableObject
{
    /// <summary>
    /// Title, folder and control are fixed for the tab's life; only IsActive and HasNews change and
    /// notify.
    /// </summary>
    public TerminalSession(string title, string folder, FrameworkElement control, bool isReadOnly = false)
    {
        Title = title;
        Folder = folder;
        Control = control;
        IsReadOnly = isReadOnly;
    }

    public string Title { get; }
    public string Folder { get; }
    public FrameworkElement Control { get; }
    public bool IsReadOnly { get; }
    /// <summary>
    /// The toolkit generates IsActive and HasNews from these fields, so the class must stay
    /// partial.
    /// </summary>
    [ObservableProperty] private bool isActive;
    [ObservableProperty] private bool hasNews;
}
