namespace Boo.Services;

/// <summary>
/// El registro de la app: una línea por suceso en <c>%LOCALAPPDATA%\Boo\boo.log</c>.
/// Nunca lanza: si no se puede escribir, se pierde la línea y ya.
/// </summary>
public static class BooLog
{
    private static readonly object Gate = new();

    private static string File => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Boo", "boo.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string what, Exception ex) => Write("ERROR", $"{what}: {ex}");

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(File)!);
                System.IO.File.AppendAllText(File, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Sin registro no se para nada.
        }
    }
}
