using System.Globalization;
using System.Windows.Data;
using Boo.Themes;

namespace Boo.Converters;

/// <summary>El pincel del tema para la clave de una categoría o de una capa (<see cref="ThemeManager.DataBrush"/>).</summary>
public sealed class DataBrushConverter : IValueConverter
{
    public bool IsLayer { get; set; }

    public bool Background { get; set; }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        ThemeManager.DataBrush(IsLayer, value as string ?? "", Background);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
