/*
 * Creates a new folder under temp/boo-tests, named by the first eight hex digits of a GUID.
 */
namespace Boo.Tests;

/// <summary>Carpetas temporales para las pruebas.</summary>
internal static class Temp
{
    public static string Folder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "boo-tests", Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
