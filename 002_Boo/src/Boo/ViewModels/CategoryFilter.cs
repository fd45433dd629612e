using System.Diagnostics.CodeAnalysis;

namespace Boo.ViewModels;

[SuppressMessage(
    "Maintainability",
    "CA1515:Considerar hacer que los tipos internos sean públicos y accesibles de forma externa",
    Justification = "Tipo interno consumido por Sidebar.xaml vía binding.")]
/// <summary>
/// Entrada de filtro por categoría en el sidebar.
/// `Key` = valor de `category` en frontmatter; `null` es el especial "todas".
/// `Label` = nombre visible (con primera letra en mayúscula para las categorías reales).
/// </summary>
public sealed record CategoryFilter(string Key, string Label);
