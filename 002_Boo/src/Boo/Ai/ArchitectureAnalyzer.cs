/*
 * Runs the Claude Code command-line agent read-only over a project folder and turns its streamed
 * JSON output into progress messages. It then pulls a mermaid diagram, a summary and a component
 * list out of the final answer and saves them. AnalyzeAsync builds the arguments, sends the prompt
 * through ProcessRunner and keeps the text of the "result" event. Parse splits that text, and the
 * parsed record is saved as JSON under the local application data folder. Load reads the file back
 * through the same CacheFile path, so both depend on that path derivation staying stable.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Boo.Ai;

public sealed record ArchitectureComponent(string Name, string Description);

public sealed record ArchitectureResult(string Summary, string Mermaid, IReadOnlyList<ArchitectureComponent> Components, DateTime CreatedAt);

/// <summary>Asks Claude Code in plan mode (read-only) about the project and parses a mermaid diagram plus a summary and the main components.</summary>
public static partial class ArchitectureAnalyzer
{
    /// <summary>
    /// The markers RESUMEN:, the mermaid fence and COMPONENTES: asked for here are the exact
    /// strings Parse searches for, so rewording them breaks parsing.
    /// </summary>
    private const string Prompt = """
        Analiza la arquitectura de este proyecto. Es solo para entenderlo: no cambies ningún archivo.
        Mira la estructura de carpetas, los archivos de proyecto (sln, csproj, package.json, Cargo.toml, pom.xml, pyproject…),
        la configuración (appsettings, docker, k8s, CI) y el código de entrada, lo justo para entender las piezas y cómo se comunican.

        Responde SOLO con estas tres partes, en español y en este orden:

        RESUMEN: dos o tres frases sobre qué es el proyecto y cómo está montado.

        ```mermaid
        flowchart TD
          (el diagrama de la arquitectura)
        ```

        COMPONENTES:
        - Nombre: qué hace (carpeta o archivo principal)

        Normas del diagrama:
        - flowchart TD; agrupa con subgraph por capa (por ejemplo Frontend, Backend, Datos, Infraestructura, Externos).
        - Nodos: las aplicaciones, proyectos o módulos principales, las bases de datos (forma [(Base de datos)]),
          los servicios externos y lo que despliega o ejecuta. Entre 6 y 25 nodos.
        - Flechas con una etiqueta corta de cómo se comunican: A -->|HTTP| B, A -->|EF Core| DB.
        - IDs sin espacios ni acentos; los textos entre comillas: api["API pedidos"].
        - No uses estilos, colores ni clases (Boo pone los suyos).
        """;

    private static string CacheDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Boo", "architecture");

    internal static string CacheFile(string root)
    {
        // The full path is stripped of trailing backslashes and lowercased before hashing, so
        // "C:\Repo\" and "c:\repo" share one cache file; only the first 12 hex characters (48
        // bits) of the hash are used.
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(root).TrimEnd('\\').ToLowerInvariant())));
        return Path.Combine(CacheDir, new DirectoryInfo(root).Name + "-" + key[..12] + ".json");
    }

    /// <summary>The last analysis saved for this folder, or null.</summary>
    public static ArchitectureResult? Load(string root)
    {
        try
        {
            string file = CacheFile(root);
            // A missing file, an IOException or a JsonException all give null; other exception
            // types still propagate to the caller.
            return File.Exists(file) ? JsonSerializer.Deserialize<ArchitectureResult>(File.ReadAllText(file)) : null;
        }
        catch (IOException) { return null; }
        catch (JsonException) { return null; }
    }

    /// <summary>Runs Claude Code (plan mode, read-only) over <paramref name="root"/> and returns the parsed + cached result. <paramref name="extras"/> are folders outside the project — each is passed with --add-dir and noted in the prompt.</summary>
    public static async Task<ArchitectureResult> AnalyzeAsync(string root, string? model, string? effort, Action<string> progress, CancellationToken ct, IReadOnlyList<string>? extras = null)
    {
        extras ??= [];
        string exe = ClaudeCodeProvider.Locate() ?? throw new InvalidOperationException("Hace falta Claude Code para analizar el proyecto (instálalo desde «Agentes…»).");
        // Plan permission mode keeps the agent from changing files, and stream-json makes each
        // event arrive as one JSON line for the callback below.
        List<string> args = ["-p", "--permission-mode", "plan", "--strict-mcp-config", "--output-format", "stream-json", "--verbose"];
        if (!string.IsNullOrEmpty(model)) { args.Add("--model"); args.Add(model); }
        if (!string.IsNullOrEmpty(effort)) { args.Add("--effort"); args.Add(effort); }
        foreach (string extra in extras) { args.Add("--add-dir"); args.Add(extra); }

        string? result = null;
        // ReportNote is prepended to the prompt so the agent is told about the extra folders
        // passed with --add-dir.
        await ProcessRunner.RunAsync(exe, args, root, Boo.Workspace.ProjectSpace.ReportNote(root, extras) + Prompt, line =>
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(line);
                JsonElement ev = doc.RootElement;
                switch (ClaudeCodeProvider.Str(ev, "type"))
                {
                    // Only tool_use blocks become progress messages; text blocks are ignored. A
                    // block without "input" passes a default JsonElement to ToolText.
                    case "assistant" when ev.TryGetProperty("message", out JsonElement msg) && msg.TryGetProperty("content", out JsonElement content):
                        foreach (JsonElement block in content.EnumerateArray())
                            if (ClaudeCodeProvider.Str(block, "type") == "tool_use")
                                progress(ToolText(ClaudeCodeProvider.Str(block, "name"), block.TryGetProperty("input", out JsonElement input) ? input : default, root));
                        break;
                    case "result":
                        // If more than one result event arrives, the last one wins.
                        result = ClaudeCodeProvider.Str(ev, "result");
                        break;
                }
            }
            catch (JsonException) { }
        }, ct);

        // An empty answer throws before anything is written, so the previous cache file stays in
        // place.
        if (string.IsNullOrWhiteSpace(result)) throw new InvalidOperationException("Claude Code no devolvió nada. ¿Has iniciado sesión?");
        ArchitectureResult parsed = Parse(result);
        // The cache is written only after Parse succeeds, so an answer without a diagram never
        // overwrites a good earlier result.
        Directory.CreateDirectory(CacheDir);
        await File.WriteAllTextAsync(CacheFile(root), JsonSerializer.Serialize(parsed), ct);
        return parsed;
    }

    internal static string ToolText(string tool, JsonElement input, string root)
    {
        // P turns a path from the tool input into one relative to root for display.
        string P(string name) => ProcessRunner.Rel(ClaudeCodeProvider.Str(input, name), root);
        return tool switch
        {
            "Read" => $"Leyendo {P("file_path")}…",
            "Glob" => $"Buscando archivos {ClaudeCodeProvider.Str(input, "pattern")}…",
            "Grep" => $"Buscando «{ClaudeCodeProvider.Str(input, "pattern")}»…",
            "Bash" or "PowerShell" => "Mirando el proyecto…",
            _ => "Analizando…",
        };
    }

    /// <summary>
    /// Singleline lets the lazy group span newlines, and the lazy match stops at the first closing
    /// fence, so only the first mermaid block is taken.
    /// </summary>
    [GeneratedRegex(@"```mermaid\s*\n(.*?)```", RegexOptions.Singleline)] private static partial Regex MermaidBlock();

    /// <summary>Pulls the mermaid block, the summary and the component list out of the model's text.</summary>
    public static ArchitectureResult Parse(string text)
    {
        string mermaid = MermaidBlock().Match(text) is { Success: true } m ? m.Groups[1].Value.Trim() : "";
        if (mermaid.Length == 0) throw new InvalidOperationException("La respuesta no traía diagrama. Prueba a regenerarlo.");

        // The summary ends at the first blank line, fence, COMPONENTES: or end of text; for
        // example "RESUMEN: App web.\n\n```mermaid" yields "App web.". This match is
        // case-sensitive, unlike the search for COMPONENTES: below.
        string summary = Regex.Match(text, @"RESUMEN:\s*(.+?)(?=\n\s*\n|```|COMPONENTES:|$)", RegexOptions.Singleline) is { Success: true } s ? s.Groups[1].Value.Trim() : "";

        List<ArchitectureComponent> components = [];
        int idx = text.IndexOf("COMPONENTES:", StringComparison.OrdinalIgnoreCase);
        if (idx >= 0)
            foreach (string raw in text[idx..].Split('\n').Skip(1))
            {
                string l = raw.Trim();
                // Because && binds tighter than ||, any non-bullet line before the first bullet is
                // skipped. After that, blank lines are skipped and the first other non-bullet line
                // ends the list.
                if (!l.StartsWith("- ") && !l.StartsWith("* ")) { if (components.Count > 0 && l.Length == 0 || components.Count == 0) continue; break; }
                l = l[2..].Replace("**", "").Trim();
                int colon = l.IndexOf(':');
                // For "- **API**: serves orders" the bold marks are removed, giving the name "API"
                // and the description "serves orders". With no colon, or a colon in the first
                // position, the whole line becomes the name with an empty description.
                components.Add(colon > 0 ? new ArchitectureComponent(l[..colon].Trim(), l[(colon + 1)..].Trim()) : new ArchitectureComponent(l, ""));
            }

        // CreatedAt is local time, not UTC.
        return new ArchitectureResult(summary, mermaid, components, DateTime.Now);
    }
}
