using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Boo.ViewModels;

[SuppressMessage(
    "Maintainability",
    "CA1515:Considerar hacer que los tipos internos sean públicos y accesibles de forma externa",
    Justification = "Consumido por Sidebar.xaml (clases partial `public partial class` generadas por XDG).")]
/// <summary>
/// Entrada del sidebar (proyecto reciente o filtro por proyecto).
/// Se mantiene como ViewModel para poderse bindear directamente en WPF.
/// </summary>
public sealed partial class ProjectItem : ObservableObject
{
    public required string Name { get; init; }
    public bool IsAll { get; init; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CountText))]
    private int count;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UnreadText))]
    private int unread;

    /// <summary>Texto formateado para el número total de explicaciones.</summary>
    public string CountText => Count == 1 ? "1 explicación" : $"{Count} explicaciones";

    /// <summary>Texto formateado para el subtítulo de explicaciones sin leer.</summary>
    public string UnreadText => Unread == 1 ? "1 nueva" : $"{Unread} nuevas";
}
