using System.IO;
using Clipboard = System.Windows.Clipboard;
using System.Windows.Media.Imaging;
using Boo.Ai;

namespace Boo.Services;

/// <summary>Ficheros que se le mandan a la IA. Claude Code no acepta imágenes por la CLI, así que se copian aquí
/// y se le pasan por ruta para que las abra y las mire.</summary>
public static class Attachments
{
    /// <summary>Junto al resto de los datos del usuario, no en %TEMP%.</summary>
    public static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.Name, "attachments");
    /// <summary>
    /// 20 &lt;&lt; 20 is 20 × 1,048,576 = 20,971,520 bytes. The L keeps the shift in long, and the
    /// message shifts back by 20 to print 20.
    /// </summary>
    public const long MaxBytes = 20L << 20;

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp" };

    public static bool IsImage(string path) => ImageExtensions.Contains(Path.GetExtension(path));

    /// <summary>Copia un fichero a la carpeta de adjuntos (con marca de tiempo, no chocan si se llaman igual) y devuelve la ruta copiada.</summary>
    public static string Import(string path)
    {
        Directory.CreateDirectory(Dir);
        var info = new FileInfo(path);
        if (info.Length > MaxBytes) { throw new InvalidOperationException($"{info.Name} pesa más de {MaxBytes >> 20} MB."); }
        // Slicing to 24 keeps the 15-character timestamp, a dash and the first 8 GUID hex digits.
        // The extension is appended after the slice, so it is never cut.
        var dest = Path.Combine(Dir, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..24] + info.Extension.ToLowerInvariant());
        // Without overwrite, File.Copy throws if the name already exists. The GUID digits keep two
        // imports in the same second apart.
        File.Copy(path, dest);
        return dest;
    }

    /// <summary>Una captura del portapapeles, guardada como PNG.</summary>
    public static string SaveClipboardImage(BitmapSource image)
    {
        Directory.CreateDirectory(Dir);
        // The timestamp (15) plus "-captura-" (9) is 24 characters, so [..32] keeps 8 GUID hex
        // digits.
        var path = Path.Combine(Dir, $"{DateTime.Now:yyyyMMdd-HHmmss}-captura-{Guid.NewGuid():N}"[..32] + ".png");
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var file = File.Create(path);
        encoder.Save(file);
        return path;
    }

    /// <summary>El tipo de archivo para adjuntarlo a un mensaje (ver <see cref="ToDataUri"/>).</summary>
    public static string MimeType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        _ => "image/png",
    };

    /// <summary>La imagen convertida en el texto <c>data:image/png;base64,…</c> para mandársela a un modelo del API.</summary>
    public static string ToDataUri(string path) =>
        $"data:{MimeType(path)};base64,{Convert.ToBase64String(File.ReadAllBytes(path))}";

    /// <summary>Lo que se añade al mensaje del usuario cuando hay imágenes: le dice a la IA que las abra y las mire.</summary>
    public static string PromptNote(IReadOnlyList<string> images) =>
        "\n\nHe adjuntado " + (images.Count == 1 ? "esta imagen" : $"estas {images.Count} imágenes") +
        "; ábrela" + (images.Count == 1 ? "" : "s") + " y míra" + (images.Count == 1 ? "la" : "las") +
        " antes de responder:\n" + string.Join("\n", images.Select(p => "- " + p));
}
