using System.IO;
using System.Text.Json;
using Boo.Workspace;

namespace Boo.Ai;
/// <summary>
/// Antes de que el agente toque un archivo, la CLI de Claude Code guarda una
/// copia íntegra de ese archivo y la registra como "file-history-snapshot" en
/// el log JSONL de la sesión. De ahí se lee la versión anterior para el diff.
/// </summary>
public static class ClaudeFileHistory
{
    /// <summary>
    /// Resolved on every use, so a change of user profile during the session is picked up without a
    /// restart.
    /// </summary>
    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    /// <summary>Carpeta de proyecto que usa la CLI de Claude Code: la ruta
    /// absoluta del repo con cada carácter no alfanumérico convertido en "-",
    /// dentro de ~/.claude/projects.</summary>
    private static string ProjectDir(string root) => Path.Combine(Home, ".claude", "projects",
        new string(Path.GetFullPath(root).TrimEnd('\\').Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()));
    /// <summary>
    /// Contenido del archivo según el backup de la versión más alta que registre
    /// el log de <paramref name="preferredSession"/>, si esa sesión lo tocó; si no,
    /// el del log más reciente del repo que lo toque. "" si el archivo lo creó el
    /// agente; null si no hay historial legible.
    /// </summary>
    public static string? Before(string root, string fullPath, string? preferredSession)
    {
        try
        {
            // The folder name comes only from the absolute root path. Two roots that differ only
            // in non-alphanumeric characters map to the same folder.
            string project = ProjectDir(root);
            if (!Directory.Exists(project)) return null;
            // Backslashes, to match the normalised names compared case-insensitively in Latest.
            string rel = Path.GetRelativePath(root, fullPath).Replace('/', '\\');
            var logs = Directory.GetFiles(project, "*.jsonl")
                .OrderByDescending(File.GetLastWriteTimeUtc).ToList();
            if (preferredSession is not null)
            {
                int i = logs.FindIndex(s => Path.GetFileNameWithoutExtension(s) == preferredSession);
                // i == 0 is already first and -1 means no such log. Otherwise the preferred log is
                // moved ahead while the rest keep newest-first order.
                if (i > 0) { string s = logs[i]; logs.RemoveAt(i); logs.Insert(0, s); }
            }
            foreach (string log in logs)
            {
                var found = Latest(log, rel);
                if (found is null) continue;
                // The first log that mentions the file decides the result. Older logs are never
                // consulted, even if this one has no usable backup.
                if (found.Value.Backup is null) return ""; // archivo creado por el agente
                string backup = Path.Combine(Home, ".claude", "file-history", found.Value.Session,
                    found.Value.Backup);
                // A backup file missing on disk ends the search with null rather than trying older
                // logs.
                return File.Exists(backup) ? Checkpoint.Decode(File.ReadAllBytes(backup)) : null;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return null;
    }
    /// <summary>Nombre del backup y sesión de la versión real más alta que
    /// registre <paramref name="rel"/> en este log; null si el log no lo toca.
    /// Las líneas de otros tipos se descartan de un vistazo, sin parsear.</summary>
    private static (string? Backup, string Session)? Latest(string log, string rel)
    {
        string session = Path.GetFileNameWithoutExtension(log);
        (string? Backup, int Version)? best = null;
        using var reader = new StreamReader(new FileStream(log, FileMode.Open,
            FileAccess.Read, FileShare.ReadWrite));
        for (string? line; (line = reader.ReadLine()) is not null;)
        {
            // The prefix test only matches lines where "type" is the first key with no whitespace.
            // Snapshot lines written any other way are skipped.
            if (!line.StartsWith("{\"type\":\"file-history-snapshot\"", StringComparison.Ordinal)) continue;
            using var doc = JsonDocument.Parse(line);
            if (!doc.RootElement.TryGetProperty("snapshot", out var snap)
                || !snap.TryGetProperty("trackedFileBackups", out var tracked)
                || tracked.ValueKind != JsonValueKind.Object) continue;
            foreach (var entry in tracked.EnumerateObject())
            {
                if (!string.Equals(entry.Name.Replace('/', '\\'), rel, StringComparison.OrdinalIgnoreCase))
                    continue;
                // A missing or non-integer version counts as 0.
                int v = entry.Value.TryGetProperty("version", out var ver) && ver.TryGetInt32(out int n) ? n : 0;
                string? name = entry.Value.TryGetProperty("backupFileName", out var b)
                    && b.ValueKind == JsonValueKind.String ? b.GetString() : null;
                // >= lets a later line with the same version replace an earlier one, so the last
                // record written wins ties.
                if (best is null || v >= best.Value.Version) best = (name, v);
            }
        }
        // A hit with a null Backup means the entry had no backupFileName; Before turns that into
        // "".
        return best is { } hit ? (hit.Backup, session) : null;
    }
}
