using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Boo.Converters;

/// <summary>
/// Rutas de imagen → BitmapImage decodificado a tamaño de columna, cargado en memoria y congelado.
/// Devuelve null si la ruta no existe o la imagen no se puede leer.
/// </summary>
public sealed class ThumbnailConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string path || !File.Exists(path)) return null;

        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(path);
            // OnLoad reads the whole file during EndInit so the file is not held open afterwards.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            // A file rewritten at the same path is decoded again instead of reusing a cached
            // image.
            bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            // ConverterParameter sets the decode width in pixels; missing or non-numeric falls
            // back to 320.
            bmp.DecodePixelWidth = int.TryParse(parameter as string, out int w) ? w : 320;
            bmp.EndInit();
            // Frozen bitmaps can be used from other threads.
            bmp.Freeze();
            return bmp;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
