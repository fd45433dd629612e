using System.Text.Json;
using System.Text.Json.Nodes;

namespace Boo.Services;

/// <summary>
/// Conecta una carpeta de trabajo con Boo para que las IAs (Claude Code / Codex / Gemini CLI) la
/// entiendan y puedan manejar Boo:
/// CLAUDE.md, AGENTS.md y GEMINI.md con instrucciones (los lee cada modelo), y <c>.mcp.json</c> +
/// <c>.gemini/settings.json</c> con el servidor MCP.
/// </summary>
public static class ProjectConnector
{
    /// <summary>
    /// These markers surround the managed block in the .md files. Only the text from the first
    /// Start to the first End is ever rewritten, and RefreshExisting uses Start to tell which files
    /// already carry the block.
    /// </summary>
    const string Start = "<!-- boo:start -->";
    const string End = "<!-- boo:end -->";

    /// <summary>Escribe/actualiza todo y devuelve lo que ha hecho (y si no algo ha salido mal).</summary>
    public static IReadOnlyList<string> Connect(string folder, AppSettings settings)
    {
        var instructions = AgentInstructions.ForProject(new DirectoryInfo(folder).Name, settings);
        var mcpUrl = AgentInstructions.McpUrl(settings.Port);
        List<string> log = [];

        log.Add(UpsertBlock(Path.Combine(folder, "CLAUDE.md"), instructions));
        log.Add(UpsertBlock(Path.Combine(folder, "AGENTS.md"), instructions));
        log.Add(UpsertMcpJson(Path.Combine(folder, ".mcp.json"), mcpUrl));
        log.Add(UpsertClaudeLocalSettings(Path.Combine(folder, ".claude", "settings.local.json")));
        log.Add(UpsertBlock(Path.Combine(folder, "GEMINI.md"), instructions));
        log.Add(UpsertGeminiSettings(Path.Combine(folder, ".gemini", "settings.json"), mcpUrl));
        return log;
    }

    /// <summary>
    /// Carpetas que Boo conoce ya: las abiertas en las pestañas guardadas y el último proyecto.
    /// </summary>
    public static IEnumerable<string> KnownRoots(AppSettings settings)
    {
        // LastProjectFolder may be null. Paths are made absolute, stripped of a trailing separator
        // and compared case-insensitively, so "C:\A\" and "c:\a" give one entry.
        return Workspace.WorkspaceSessionStore.KnownRoots()
            .Append(settings.LastProjectFolder)
            .OfType<string>()
            .Where(Directory.Exists)
            .Select(p => Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar))
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Carpetas que Boo conoce ya y que tienen inyectado el bloque de instrucciones, al
    /// arrancar o al abrir un proyecto, para cubrir los ya creados sin tener que abrirlos.
    /// </summary>
    /// <returns>Los que se han actualizado.</returns>
    public static int RefreshKnownProjects(AppSettings settings)
    {
        int refreshed = 0;
        foreach (var folder in KnownRoots(settings))
        {
            // A folder counts once, however many of its .md files changed.
            if (RefreshExisting(folder, settings) > 0)
                refreshed++;
        }
        return refreshed;
    }

    /// <summary>
    /// Reescribe el bloque de instrucciones de los .md que la carpeta ya tenga, para que estén
    /// al día cuando cambia la personalidad del asistente: el bloque se sustituye entero, lo que
    /// tuviera alrededor se queda donde está. No añade .mcp.json ni el acceso local del agente,
    /// que son las piezas de la conexión y se hacen al abrir el proyecto.
    /// </summary>
    public static int RefreshExisting(string folder, AppSettings settings)
    {
        var instructions = AgentInstructions.ForProject(new DirectoryInfo(folder).Name, settings);
        int count = 0;
        foreach (string file in new[] { "CLAUDE.md", "AGENTS.md", "GEMINI.md" })
        {
            string path = Path.Combine(folder, file);
            try
            {
                if (!File.Exists(path))
                    continue;
                string before = File.ReadAllText(path);
                if (!before.Contains(Start, StringComparison.Ordinal))
                    continue;
                UpsertBlock(path, instructions);
                // Counts only real changes. A block that is already up to date is rewritten
                // identically and not counted.
                if (File.ReadAllText(path) != before)
                    count++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Un fichero en uso o sin permisos no tumba las demás carpetas.
            }
        }
        return count;
    }

    static string UpsertGeminiSettings(string path, string url)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (!TryLoad(path, out var root, out string? error))
            return ".gemini/settings.json NO modificado: " + error;

        var servers = root["mcpServers"] as JsonObject;
        if (servers is null)
            root["mcpServers"] = servers = new JsonObject();
        // Only the "boo" entry is replaced; other servers in the file are kept.
        servers["boo"] = new JsonObject { ["httpUrl"] = url };
        Write(path, root);
        return "Registrado el servidor MCP para Gemini CLI en .gemini/settings.json";
    }

    static string UpsertBlock(string path, string block)
    {
        string name = Path.GetFileName(path);
        if (!File.Exists(path))
        {
            File.WriteAllText(path, $"{Start}\n{block.Trim()}\n{End}\n");
            return "Creado " + name;
        }

        string text = File.ReadAllText(path);
        // Reuses the file's own line ending. Any CRLF in the file makes the whole inserted block
        // CRLF, so it doesn't mix endings with the surrounding text.
        string nl = text.Contains("\r\n") ? "\r\n" : "\n";
        string wrapped = $"{Start}{nl}{block.Trim().ReplaceLineEndings(nl)}{nl}{End}";

        int open = text.IndexOf(Start, StringComparison.Ordinal);
        int close = text.IndexOf(End, StringComparison.Ordinal);
        // Both markers must be present, with End after Start. Otherwise the block is appended at
        // the end instead of replaced.
        if (open >= 0 && close > open)
        {
            File.WriteAllText(path, text[..open] + wrapped + text[(close + End.Length)..]);
            return "Actualizado el bloque Boo en " + name;
        }

        // An empty file gets no separator. A file ending in a newline gets one more, leaving a
        // blank line, and any other file gets two. For example, "abc" becomes "abc\n\n<!--
        // boo:start -->…".
        string separator = text.Length == 0 ? "" : text.EndsWith('\n') ? nl : nl + nl;
        File.AppendAllText(path, separator + wrapped + nl);
        return "Añadido el bloque Boo al final de " + name;
    }

    static string UpsertMcpJson(string path, string url)
    {
        if (!TryLoad(path, out var root, out string? error))
            return ".mcp.json NO modificado: " + error;

        var servers = root["mcpServers"] as JsonObject;
        if (servers is null)
            root["mcpServers"] = servers = new JsonObject();
        servers["boo"] = new JsonObject { ["type"] = "http", ["url"] = url };
        Write(path, root);
        return "Registrado el servidor MCP en .mcp.json";
    }

    static string UpsertClaudeLocalSettings(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (!TryLoad(path, out var root, out string? error))
            return ".claude/settings.local.json NO modificado: " + error;

        var list = root["enabledMcpjsonServers"] as JsonArray;
        if (list is null)
            root["enabledMcpjsonServers"] = list = new JsonArray();
        // Adds "boo" only once, so repeated connects don't duplicate it.
        if (!list.Any(n => n?.GetValue<string>() == "boo"))
            list.Add("boo");
        Write(path, root);
        return "Aprobado el servidor en .claude/settings.local.json";
    }

    /// <summary>
    /// A missing file counts as success with an empty object, so the caller creates the file.
    /// Comments and trailing commas are accepted on read, but Write emits plain indented JSON, so
    /// comments do not survive a rewrite. On failure the caller leaves the file untouched and
    /// reports the error.
    /// </summary>
    static bool TryLoad(string path, out JsonObject root, out string? error)
    {
        root = [];
        error = null;
        if (!File.Exists(path))
            return true;
        try
        {
            if (JsonNode.Parse(File.ReadAllText(path), null, new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                }) is JsonObject obj)
            {
                root = obj;
                return true;
            }
            error = "el JSON no es un objeto";
            return false;
        }
        catch (JsonException ex)
        {
            error = "JSON inválido (" + ex.Message + ")";
            return false;
        }
    }

    static void Write(string path, JsonObject root) =>
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n");
}
