using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Boo.Themes;

namespace Boo.Controls;

public sealed record ThemeOption(string Key, string Name, string Description);

public partial class ThemeChooser : UserControl
{
    public static readonly IReadOnlyList<ThemeOption> All =
    [
        new ThemeOption("tradicional", "Tradicional", "La noche azul de Boo, la de siempre."),
        new ThemeOption("oscuro", "Oscuro", "Grises neutros, sin tinte. Como muchos IDE."),
        new ThemeOption("claro", "Claro", "Papel cálido y tinta, para trabajar de día."),
    ];

    public ThemeChooser()
    {
        InitializeComponent();
        Options.ItemsSource = All;
        // First throws if the current theme key matches none of the options.
        Options.SelectedItem = All.First(o => o.Key == ThemeManager.Current);   // show the current theme, even before loaded
    }

    /// <summary>Focuses the selected row (not the ListBox), so the keyboard arrows move through the rows from there.</summary>
    public void FocusSelected()
    {
        // This forces the row containers to be generated so ContainerFromItem can find the
        // selected row.
        Options.UpdateLayout();
        (Options.ItemContainerGenerator.ContainerFromItem(Options.SelectedItem) as ListBoxItem)?.Focus();
    }

    // Preview on selection change: once loaded, every newly selected row applies its theme.
    void Options_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The constructor's own selection raises this before the control is loaded, and IsLoaded
        // keeps that from re-applying the theme.
        if (Options.SelectedItem is ThemeOption o && IsLoaded) ThemeManager.Choose(o.Key);
    }
}
