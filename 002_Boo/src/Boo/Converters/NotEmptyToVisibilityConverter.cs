using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Boo.Converters;

/// <summary>
/// Visibilidad según valor: string no vacío, id distinto de 0, bool true/false, colección con elementos.
/// <para>Invert: si el valor está "vacío" (por el criterio de arriba) pasa a ser visible, y al revés.
/// null se trata como "vacío"; cualquier otro tipo, como "no vacío".</para>
/// </summary>
public sealed class NotEmptyToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only int is treated as an id: a zero long or double falls to the default arm and counts
        // as not empty.
        bool vacio = value switch
        {
            null => true,
            string s => string.IsNullOrWhiteSpace(s),
            int i => i == 0,
            bool b => !b,
            ICollection c => c.Count == 0,
            _ => false,
        };

        // XOR flips the outcome when Invert is set: empty gives Collapsed normally, Visible when
        // inverted.
        return (vacio ^ Invert) ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
