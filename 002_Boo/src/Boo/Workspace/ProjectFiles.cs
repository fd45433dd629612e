namespace Boo.Workspace;

/// <summary>
/// Los archivos de un proyecto, sin las carpetas que no son código del usuario
/// (dependencias, compilados, metadatos de herramientas). Mismo criterio en el árbol,
/// los checkpoints y las herramientas.
/// </summary>
public static class ProjectFiles
{
    public static readonly IReadOnlySet<string> IgnoredDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".vs", ".idea", "bin", "obj", "node_modules", ".venv", "venv", "__pycache__",
        "dist", "target", ".next", ".angular", "TestResults",
    };

    /// <summary>Todos los archivos bajo <paramref name="root"/>, sin entrar en las carpetas ignoradas ni en enlaces.</summary>
    public static IEnumerable<string> Enumerate(string root)
    {
        var pending = new Stack<string>([root]);
        while (pending.TryPop(out var dir))
        {
            string[] files, dirs;
            try
            {
                files = Directory.GetFiles(dir);
                dirs = Directory.GetDirectories(dir);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A folder that can't be listed is skipped together with everything under it.
                continue;
            }

            foreach (var file in files) yield return file;
            // Reversed so the stack pops subfolders in the order they were listed. Each folder's
            // files come before its subfolders.
            foreach (var sub in dirs.Reverse())
            {
                // Ignored names are skipped at any depth, ignoring case. Links and junctions are
                // never followed, which also keeps cycles out. The root itself is always entered.
                if (!IgnoredDirs.Contains(Path.GetFileName(sub))
                    && !new DirectoryInfo(sub).Attributes.HasFlag(FileAttributes.ReparsePoint))
                    pending.Push(sub);
            }
        }
    }

    /// <summary>Un NUL en los primeros 8 KB: binario, no texto.</summary>
    public static bool LooksBinary(byte[] bytes) =>
        bytes.AsSpan(0, Math.Min(bytes.Length, 8000)).IndexOf((byte)0) >= 0;
}
