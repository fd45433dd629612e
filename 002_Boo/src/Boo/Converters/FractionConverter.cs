using System.Globalization;
using System.Windows.Data;

namespace Boo.Converters;

/// <summary>
/// Convierte una fracción en píxeles: values[0] = fracción en %, values[1] = ancho o alto del contenedor.
/// fracción ≤ 0 → 0; si no, mínimo 3 px.
/// </summary>
public sealed class FractionConverter : IMultiValueConverter
{
    public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Missing or non-convertible values count as 0; invariant culture makes string input parse
        // the same regardless of UI culture.
        double fraccion = values.Length > 0 && values[0] is IConvertible f0 ? System.Convert.ToDouble(f0, CultureInfo.InvariantCulture) : 0;
        double total = values.Length > 1 && values[1] is IConvertible f1 ? System.Convert.ToDouble(f1, CultureInfo.InvariantCulture) : 0;

        if (fraccion <= 0) return 0d;
        // E.g. 25% of 200 → 50; 0.5% of 200 → 1, raised to 3; 150% clamps to 200.
        return Math.Max(3, Math.Clamp(fraccion, 0, 100) * total / 100.0);
    }

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
