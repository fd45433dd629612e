using System.Windows;

namespace Boo.Views;

/// <summary>
/// El tema es la cara del programa y se elige mirándolo, no respondiendo a
/// una pregunta sobre ajustes.
/// </summary>
public partial class ThemePickerWindow : Window
{
    public ThemePickerWindow()
    {
        InitializeComponent();
        // No el primero de la rejilla: se pone la marca que hay.
        Loaded += (_, _) => Chooser.FocusSelected();
    }

    private void Start_Click(object sender, RoutedEventArgs e) => Close();

    // No hay nada que cancelar: da igual de dónde se salga.
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Saves on every way out, button or window chrome, so the theme on screen is the one kept.
        Themes.ThemeManager.Persist();
        base.OnClosing(e);
    }
}
