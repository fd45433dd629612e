using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
namespace Boo.Ai;
/// <summary>Ventana de uso de Claude Code.</summary>
public sealed record UsageLimit(string Label, int Percent, string? Resets);
public static partial class ClaudeUsage
{
    /// <summary>
    /// $ in multiline mode stops before \n only, so the \s* before it absorbs a trailing \r from
    /// CRLF output. Example line: "Current session: 12% used · resets 5pm".
    /// </summary>
    [GeneratedRegex(@"^\s*(Current [^:]+):\s*(\d+)%\s*used(?:\s*·\s*resets\s+(.+?))?\s*$",
        RegexOptions.Multiline)]
    private static partial Regex LimitLine();
    /// <summary>Consulta el uso con el comando /usage de la CLI. Devuelve null si
    /// no se pudo leer.</summary>
    public static async Task<IReadOnlyList<UsageLimit>?> FetchAsync(
        CancellationToken ct = default)
    {
        string? claude = ClaudeCodeProvider.Locate();
        if (claude is null) return null;
        try
        {
            // 30 s de techo.
            string dir = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Boo", "usage-probe");
            // The probe runs in its own folder, which is created first.
            Directory.CreateDirectory(dir); // un cwd inexistente acaba en Win32Exception
            var output = new StringBuilder();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A caller cancel and the 30 s limit both raise OperationCanceledException, which the
            // catch below turns into null.
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            await ProcessRunner.RunAsync(claude, ["-p"], dir, "/usage",
                line => output.AppendLine(line), timeout.Token);
            var limits = Parse(output.ToString());
            // Output with no recognisable limit lines yields null, never an empty list.
            return limits.Count > 0 ? limits : null;
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException
            or Win32Exception or InvalidOperationException) { return null; }
    }
    /// <summary>Lee las líneas de uso de la salida del comando /usage.</summary>
    public static List<UsageLimit> Parse(string text) => LimitLine().Matches(text).Select(m =>
        new UsageLimit(Label(m.Groups[1].Value),
            int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
            m.Groups[3].Success ? Resets(m.Groups[3].Value) : null)).ToList();
    /// <summary>"Current session" → Sesión, "Current week (Sonnet only)" →
    /// Sonnet only, "Current week (all models)" → Semana.</summary>
    private static string Label(string raw)
    {
        string label = raw.Trim();
        if (label.StartsWith("Current session", StringComparison.OrdinalIgnoreCase))
            return "Sesión";
        var scope = Regex.Match(label, @"\(([^)]+)\)");
        if (label.StartsWith("Current week", StringComparison.OrdinalIgnoreCase))
            return scope.Success && !scope.Groups[1].Value.Equals("all models",
                StringComparison.OrdinalIgnoreCase) ? scope.Groups[1].Value : "Semana";
        // Fallback for other windows: "Current month" becomes "month".
        return label.Replace("Current ", "", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>"Jul 23, 10:30am (Europe/Madrid)" → "el 23 jul a las 10:30".</summary>
    private static string Resets(string raw)
    {
        // Only a parenthesised zone at the very end is removed. The time is shown as written,
        // without conversion.
        string when = Regex.Replace(raw, @"\s*\([^)]*\)\s*$", "").Trim(); // zona horaria
        var en = CultureInfo.GetCultureInfo("en-US");
        // No year in any format, so the current year is assumed. "Jul 23" matches only "MMM d",
        // which gives "el 23 jul".
        if (DateTime.TryParseExact(when, ["MMM d, h:mmtt", "MMM d, htt", "MMM d"], en,
            DateTimeStyles.AllowWhiteSpaces, out var date))
        {
            // Drops a trailing period some cultures add to abbreviated month names.
            string day = date.ToString("d MMM", CultureInfo.GetCultureInfo("es-ES")).TrimEnd('.');
            // Sin hora en el texto: solo el día.
            return when.Contains(':') || when.Contains("am", StringComparison.OrdinalIgnoreCase)
                || when.Contains("pm", StringComparison.OrdinalIgnoreCase)
                    ? $"el {day} a las {date:HH:mm}" : $"el {day}";
        }
        // Hora sola en el texto.
        if (DateTime.TryParseExact(when, ["h:mmtt", "htt"], en,
            DateTimeStyles.AllowWhiteSpaces, out var time))
            return $"a las {time:HH:mm}";
        // Unparseable text is shown as is, without the zone.
        return when;
    }
}
