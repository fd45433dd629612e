namespace Boo.Workspace;

using System.IO;
using Boo.Services;

/// <summary>
/// Un espacio de trabajo: una carpeta con varios proyectos que forman un mismo sistema —
/// API + front + …— que Boo abre juntos. Los guarda <c>boo-espacio.json</c>.
/// Trabaja desde la carpeta contenedora y puede leer y editar en todos a la vez;
/// <c>CLAUDE.md</c>/<c>AGENTS.md</c> llevan el mapa de qué proyecto está cada cosa.
/// </summary>
public static class ProjectSpace
{
    public const string FileName = "boo-espacio.json";

    /// <summary>
    /// Web defaults write camelCase names and read them back case-insensitively. The relaxed
    /// encoder keeps accented project names literal in the file instead of escaping them.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Lo que guarda <c>boo-espacio.json</c>: el nombre y las carpetas, relativas a la del espacio.</summary>
    public sealed class SpaceFile
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// A file without "folders" reads as an empty list rather than null, so Folders never has
        /// to null-check the entries.
        /// </summary>
        public List<string> Folders { get; set; } = [];
    }

    /// <summary>
    /// A folder counts as a space just by holding the file; its contents are not read here.
    /// </summary>
    public static bool IsSpace(string root) => File.Exists(Path.Combine(root, FileName));

    /// <summary>Rutas absolutas de los proyectos del espacio (relativas a su carpeta), solo los que existen.</summary>
    public static List<string> Folders(string root)
    {
        try
        {
            // A file holding the JSON literal null deserializes to null and falls through to an
            // empty list below.
            var space = System.Text.Json.JsonSerializer.Deserialize<SpaceFile>(File.ReadAllText(Path.Combine(root, FileName)), Json);
            // Entries are resolved against root, so "../tienda-api" works. Trailing separators are
            // trimmed so "x\" and "x" collapse into one. Missing folders are dropped, and
            // duplicates differing only in case keep the first.
            return (space?.Folders ?? new List<string>())
                .Select(f => Path.GetFullPath(Path.Combine(root, f)).TrimEnd(Path.DirectorySeparatorChar))
                .Where(Directory.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { return new List<string>(); }
    }

    /// <summary>Cambia la lista de proyectos del espacio y reescribe las anotaciones en los agentes.</summary>
    public static void SaveFolders(string root, IEnumerable<string> folders)
    {
        // The stored name is always the folder's own name. Folders are saved relative with forward
        // slashes: root C:\src\tienda-Espacio and C:\src\tienda-api give "../tienda-api".
        var space = new SpaceFile
        {
            Name = new DirectoryInfo(root).Name,
            Folders = folders.Select(f => Path.GetRelativePath(root, f).Replace('\\', '/')).ToList(),
        };
        // The space file is overwritten whole before the agent files are touched.
        File.WriteAllText(Path.Combine(root, FileName), System.Text.Json.JsonSerializer.Serialize(space, Json));
        // folders is enumerated a second time here, so a lazy sequence is evaluated again.
        WriteMap(root, folders.ToList());
    }

    /// <summary>
    /// Crea la carpeta del espacio, junta los proyectos y los conecta, cada uno como suyo.
    /// Devuelve la ruta de la carpeta del espacio.
    /// </summary>
    public static string Create(string name, string location, IReadOnlyList<string> folders, AppSettings settings)
    {
        var root = Path.Combine(location, name);
        // An existing empty folder is reused. A non-empty one is refused so files already there
        // are never overwritten.
        if (Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any())
            throw new InvalidOperationException($"Ya existe la carpeta {root} y no está vacía. Elige otro nombre.");
        Directory.CreateDirectory(root);

        // The space file and the agent files exist before ProjectConnector.Connect runs.
        SaveFolders(root, folders);
        ProjectConnector.Connect(root, settings);
        return root;
    }

    /// <summary>
    /// La guía que ve el agente: qué proyectos hay, qué es cada uno y cómo trabajar en el
    /// sistema. Va en los CLAUDE.md y AGENTS.md generados, entre marcas para poder renovarla.
    /// </summary>
    const string MapStart = "<!-- espacio:start -->";
    const string MapEnd = "<!-- espacio:end -->";

    static void WriteMap(string root, IReadOnlyList<string> folders)
    {
        var name = new DirectoryInfo(root).Name;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"# {name}");
        sb.AppendLine();
        sb.AppendLine("Espacio de Boo: varios proyectos que forman un mismo sistema. Trabajas desde esta carpeta y puedes leer y editar en todos.");
        sb.AppendLine();
        sb.AppendLine("| Proyecto | Carpeta | Qué es |");
        sb.AppendLine("|---|---|---|");
        foreach (var f in folders)
        {
            var rel = Path.GetRelativePath(root, f).Replace('\\', '/');
            // Describe replaces "|" in its text, so the description cannot split this table row.
            sb.AppendLine($"| {Path.GetFileName(f)} | `{rel}` | {Describe(f)} |");
        }
        sb.AppendLine();
        sb.AppendLine("## Cómo trabajar aquí");
        sb.AppendLine("- Antes de cambiar algo, mira en qué proyecto vive. Si un cambio cruza varios (p. ej. API + front), hazlo en todos y dilo.");
        sb.AppendLine("- Cada proyecto es su propio repositorio git: no hagas commits ni push sin que te lo pidan.");
        sb.AppendLine($"- Si un proyecto tiene su CLAUDE.md / AGENTS.md, sigue también sus normas; pero para Boo usa siempre `project` = `{name}`.");

        // The trailing newline is dropped so the block closes directly against MapEnd.
        var map = sb.ToString().TrimEnd();
        // El mapa va al principio de CLAUDE.md, AGENTS.md y GEMINI.md, o sustituye al que ya había entre las marcas.
        foreach (var file in new[] { "CLAUDE.md", "AGENTS.md", "GEMINI.md" })
        {
            var path = Path.Combine(root, file);
            var content = File.Exists(path) ? File.ReadAllText(path) : "";
            var s = content.IndexOf(MapStart, StringComparison.Ordinal);
            var e = content.IndexOf(MapEnd, StringComparison.Ordinal);
            // Lines inside the block use "\n" whatever the platform.
            var block = $"{MapStart}\n{map}\n{MapEnd}";
            // The block is replaced in place only when both marks exist and the end comes after
            // the start. Otherwise a new block goes on top and the old text follows after a blank
            // line.
            content = s >= 0 && e > s
                ? content[..s] + block + content[(e + MapEnd.Length)..]
                : block + "\n\n" + content.TrimStart();
            // Every agent file always ends with exactly one newline.
            File.WriteAllText(path, content.TrimEnd() + "\n");
        }
    }

    /// <summary>Lectura rápida de un proyecto: qué es y de qué va. Fichero de proyecto, README, etc.</summary>
    public static string Describe(string folder)
    {
        try
        {
            // Only the folder's top level is examined; OfType drops any null names.
            var files = Directory.GetFiles(folder).Select(Path.GetFileName).OfType<string>().ToList();
            var dirs = Directory.GetDirectories(folder).Select(Path.GetFileName).OfType<string>().ToList();
            var tags = new List<string>();

            if (files.Any(f => f.EndsWith(".sln", StringComparison.OrdinalIgnoreCase)
                            || f.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase)
                            || f.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))) tags.Add(".NET");
            if (files.Contains("package.json"))
            {
                var pkg = File.ReadAllText(Path.Combine(folder, "package.json"));
                // This is a plain text search, and the first match wins in this order: a package
                // listing both react and vue is tagged React.
                tags.Add(pkg.Contains("\"react\"") ? "React" : pkg.Contains("\"@angular/core\"") ? "Angular"
                       : pkg.Contains("\"vue\"") ? "Vue" : "Node");
            }
            if (files.Any(f => f is "pyproject.toml" or "requirements.txt")) tags.Add("Python");
            if (files.Contains("go.mod")) tags.Add("Go");
            if (files.Contains("Cargo.toml")) tags.Add("Rust");
            if (files.Any(f => f is "pom.xml" or "build.gradle")) tags.Add("Java");
            if (dirs.Any(d => d.EndsWith(".Blazor", StringComparison.OrdinalIgnoreCase))) tags.Add("Blazor");
            if (files.Any(f => f.StartsWith("Dockerfile", StringComparison.OrdinalIgnoreCase))
                || files.Contains("docker-compose.yml")) tags.Add("Docker");
            if (dirs.Contains("k8s")) tags.Add("Kubernetes");

            var name = Path.GetFileName(folder);
            // "Gateway" wins over the service check. The regex needs "MS" at the end after a
            // lowercase letter or separator: "ordersMS" and "orders-MS" match, but "ORDERSMS" and
            // a bare "MS" don't.
            var role = name.Contains("Gateway", StringComparison.OrdinalIgnoreCase) ? "gateway"
                     : System.Text.RegularExpressions.Regex.IsMatch(name, "(?:[a-z]|[_.-])MS$")
                       || name.Contains("Service", StringComparison.OrdinalIgnoreCase) ? "microservicio"
                     : null;

            var readme = ReadmeLine(folder);
            // Example head: "microservicio, .NET · Docker"; an empty part is left out.
            var head = string.Join(", ", new[] { role, tags.Count > 0 ? string.Join(" · ", tags) : null }.OfType<string>());
            var line = string.Join(" — ", new[] { head.Length > 0 ? head : null, readme }.OfType<string>());
            // "—" means nothing could be said about the folder; it is also returned when the
            // folder can't be read.
            return line.Length > 0 ? line.Replace("|", "/") : "—";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return "—"; }
    }

    /// <summary>La primera línea del README que diga algo útil (no plantillas como GitLab).</summary>
    static string? ReadmeLine(string folder)
    {
        // The first README* at the top level, in whatever order the file system lists them.
        var readme = Directory.GetFiles(folder, "README*").FirstOrDefault();
        if (readme is null) return null;
        // The template check reads the first 80 lines; the sentence search below reads the first
        // 60.
        var head = File.ReadLines(readme).Take(80).ToList();
        // Las plantillas generadas (GitLab, etc.) no dicen nada del proyecto.
        if (head.Any(l => l.Contains("make it your own", StringComparison.OrdinalIgnoreCase)
                       || l.Contains("Suggestions for a good README", StringComparison.OrdinalIgnoreCase)))
            return null;
        // No vale el primer renglón: suele ser un título («# Proyecto») o una insignia
        // («![Pipeline]», «[![Coverage]]») que no dice nada. Sigue leyendo hasta dar con una
        // frase de verdad — si no, el mapa sale lleno de proyectos mudos.
        var inFence = false;
        foreach (var raw in File.ReadLines(readme).Take(60))
        {
            var line = raw.Trim();
            // The fence line itself is skipped, and everything inside ``` blocks is ignored.
            if (line.StartsWith("```")) { inFence = !inFence; continue; }

            if (inFence || line.Length < 12) continue;
            // These lines start with markdown markup: images, headings, links, tables, quotes,
            // lists, rules or HTML.
            if (line[0] is '!' or '#' or '[' or '|' or '>' or '-' or '*' or '=' or '<') continue;
            if (line.Contains("GitLab", StringComparison.OrdinalIgnoreCase)
             || line.Contains("getting started", StringComparison.OrdinalIgnoreCase)
             || line.Contains("get started", StringComparison.OrdinalIgnoreCase)) continue;

            // Hasta la primera frase, y como mucho 140 caracteres.
            var cut = line.IndexOf(". ", StringComparison.Ordinal);
            // A period at index 20 or earlier is ignored and the whole line kept, so a very short
            // first "sentence" isn't cut alone.
            var sentence = cut > 20 ? line[..(cut + 1)] : line;
            // 137 characters plus the ellipsis keeps the text under the 140 cap.
            return sentence.Length > 140 ? sentence[..137] + "…" : sentence;
        }
        return null;
    }

    /// <summary>
    /// El prefijo común de las carpetas elegidas: "tienda-api" + "tienda-web"
    /// + "tienda-admin" → "tienda". Es el nombre natural del espacio y lo que
    /// buscamos por detrás para sugerir los proyectos hermanos.
    /// </summary>
    public static string CommonPrefix(IReadOnlyList<string> folders)
    {
        // Only the last path segments are compared, case-insensitively; the result keeps the
        // casing of the first name.
        var names = folders.Select(Path.GetFileName).OfType<string>().ToList();
        if (names.Count == 0) return "";
        var prefix = names[0];
        foreach (var n in names.Skip(1))
        {
            int i = 0;
            while (i < prefix.Length && i < n.Length
                && char.ToLowerInvariant(prefix[i]) == char.ToLowerInvariant(n[i])) i++;
            prefix = prefix[..i];
        }
        // Sin separadores colgando al final: "tienda-" queda en "tienda".
        return prefix.TrimEnd('_', '-', '.', ' ');
    }

    /// <summary>Nombre por defecto del espacio, a partir de las carpetas elegidas.</summary>
    public static string DefaultName(IReadOnlyList<string> folders)
    {
        var prefix = CommonPrefix(folders);
        // A prefix under two characters is useless as a name: "api" + "web" share nothing, giving
        // "api-Espacio".
        if (prefix.Length < 2) prefix = folders.Count > 0 ? Path.GetFileName(folders[0]) ?? "Sistema" : "Sistema";
        return prefix + "-Espacio";
    }

    /// <summary>
    /// Los hermanos del primer proyecto: carpetas en su misma raíz que siguen el mismo prefijo.
    /// Se saltan las que ya son un espacio y las copias de seguridad.
    /// </summary>
    public static List<string> Suggestions(IReadOnlyList<string> folders)
    {
        if (folders.Count == 0) return new();
        // Only siblings of the first folder are searched; chosen folders under other parents add
        // nothing here.
        var parent = Path.GetDirectoryName(folders[0]);
        if (parent is null) return new();
        var prefix = CommonPrefix(folders);
        if (prefix.Length < 2) prefix = Path.GetFileName(folders[0]) ?? "";
        // A one-letter prefix would match almost every sibling, so no suggestions are made.
        if (prefix.Length < 2) return new();

        try
        {
            return Directory.GetDirectories(parent)
                .Where(d => Path.GetFileName(d).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Where(d => !folders.Any(f => string.Equals(Path.GetFullPath(f).TrimEnd('\\'), d.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
                .Where(d => !IsSpace(d))
                .Where(d => !Path.GetFileName(d).Contains("backup", StringComparison.OrdinalIgnoreCase))
                .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                .Take(12)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new(); }
    }

    /// <summary>Prompt de relevamiento cuando se analiza una carpeta-espacio.</summary>
    public static string ReportNote(string root, IReadOnlyList<string> folders)
    {
        // No folders gives empty text, so nothing is added to the prompt.
        if (folders.Count == 0) return "";
        var names = string.Join(", ", folders.Select(f => Path.GetRelativePath(root, f).Replace('\\', '/')));
        return $"Este proyecto es un espacio con varios proyectos que forman un sistema: {names}. " +
               "Analízalos todos (la carpeta actual solo tiene el mapa en CLAUDE.md) y di en qué proyecto está cada cosa.\n\n";
    }
}
