using System.IO;
using System.Text.RegularExpressions;

namespace Boo.Workspace;

/// <summary>
/// Una marca TODO/FIXME encontrada en el código.
/// </summary>
public sealed record TodoHit(string FullPath, string RelPath, int Line, string Tag, string Text, string FullText)
{
    public string FileName => Path.GetFileName(RelPath);
    /// <summary>
    /// Ends with a separator, so it can be put straight in front of FileName. Files at the root get
    /// an empty string.
    /// </summary>
    public string Folder => Path.GetDirectoryName(RelPath) is { Length: > 0 } d ? d + Path.DirectorySeparatorChar : "";
    public string LineText => $"  ·  línea {Line}";
    public string Location => $"{RelPath}:{Line}";
    public bool IsFixme => Tag is "FIXME" or "XXX";
}

/// <summary>
/// Busca los comentarios TODO / FIXME / HACK / XXX dentro del código del proyecto.
/// Solo cuentan cuando están en un comentario (tras //, #, /*, <!--, @*, -- o  *), no en texto suelto.
/// </summary>
public static partial class CodeTodoScanner
{
    [GeneratedRegex(@"(?://+|#+|/\*+|^\s*\*+|<!--|@\*|^\s*--)\s*\[?\s*(TODO|FIXME|HACK|XXX)\b\s*(?:\([^)]*\))?\]?\s*[:\-–—]?\s*(.*)")]
    private static partial Regex TodoPattern();

    /// <summary>
    /// Longer lines are skipped before the regex runs.
    /// </summary>
    private const int MaxLineLength = 400;

    /// <summary>Extensiones de código que escaneamos, con su nombre legible.</summary>
    public static readonly Dictionary<string, string> Languages = new(StringComparer.OrdinalIgnoreCase)
    {
        [".cs"] = "C#", [".razor"] = "Razor", [".cshtml"] = "Razor", [".xaml"] = "XAML",
        [".ts"] = "TypeScript", [".tsx"] = "TypeScript", [".js"] = "JavaScript", [".jsx"] = "JavaScript", [".mjs"] = "JavaScript",
        [".py"] = "Python", [".java"] = "Java", [".kt"] = "Kotlin", [".rs"] = "Rust", [".go"] = "Go",
        [".c"] = "C", [".h"] = "C/C++ (cabeceras)", [".cpp"] = "C++", [".hpp"] = "C++", [".cc"] = "C++",
        [".php"] = "PHP", [".rb"] = "Ruby", [".swift"] = "Swift", [".sql"] = "SQL",
        [".html"] = "HTML", [".css"] = "CSS", [".scss"] = "SCSS",
        [".json"] = "JSON", [".xml"] = "XML", [".yml"] = "YAML", [".yaml"] = "YAML", [".md"] = "Markdown",
        [".ps1"] = "PowerShell", [".sh"] = "Shell",
        [".csproj"] = "Proyectos .NET", [".slnx"] = "Soluciones .NET", [".sln"] = "Soluciones .NET",
        [".vue"] = "Vue", [".svelte"] = "Svelte", [".dart"] = "Dart", [".lua"] = "Lua", [".toml"] = "TOML",
    };

    /// <summary>
    /// ¿Esta ruta pasa por una carpeta oculta de <paramref name="root"/> (.git, .vs, .obj…)?
    /// El propio root puede estar dentro de una carpeta oculta sin afectar: miramos solo
    /// los tramos a partir de él.
    /// </summary>
    public static bool InHiddenFolder(string root, string file)
    {
        var relative = Path.GetRelativePath(root, file);
        var parts = relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Only the directory segments are checked. A file outside root gives a path starting with
        // "..", which counts as hidden.
        for (var i = 0; i < parts.Length - 1; i++) // el último es el fichero en sí
            if (parts[i].StartsWith('.')) return true;
        return false;
    }

    /// <summary>Quita el cierre del comentario (*/, -->, *@) que queda al final del texto.</summary>
    private static string Clean(string text)
    {
        text = text.Trim();
        foreach (var end in new[] { "*/", "-->", "*@" })
            if (text.EndsWith(end, StringComparison.Ordinal))
                text = text[..^end.Length].TrimEnd();
        return text;
    }

    /// <summary>Límite por proyecto: un repo puede llevar miles de marcas.</summary>
    public const int MaxTodos = 300;

    /// <summary>
    /// Las marcas de los archivos de código bajo <paramref name="roots"/>, fuera de las carpetas
    /// ocultas: como mucho <see cref="MaxTodos"/>, y cuántas hay en total.
    /// </summary>
    public static (List<TodoHit> Hits, int Total) Scan(IEnumerable<string> roots)
    {
        var hits = new List<TodoHit>();
        var total = 0;
        foreach (var root in roots)
        {
            foreach (var file in ProjectFiles.Enumerate(root))
            {
                // The extension lookup ignores case. This check comes on top of the folders
                // Enumerate already skips.
                if (InHiddenFolder(root, file) || !Languages.ContainsKey(Path.GetExtension(file))) continue;
                string[] lines;
                try { lines = File.ReadAllLines(file); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

                for (var i = 0; i < lines.Length; i++)
                {
                    if (lines[i].Length > MaxLineLength || TodoPattern().Match(lines[i]) is not { Success: true } m) continue;
                    // Counting continues past the limit so the caller can report the real total
                    // alongside the first 300.
                    if (++total > MaxTodos) continue;
                    // Lines are 1-based. Text is what follows the tag; FullText is the whole line.
                    // Both have the comment closer removed.
                    hits.Add(new TodoHit(file, Path.GetRelativePath(root, file), i + 1,
                        m.Groups[1].Value, Clean(m.Groups[2].Value), Clean(lines[i])));
                }
            }
        }
        return (hits, total);
    }
}
