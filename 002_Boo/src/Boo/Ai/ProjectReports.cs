using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using Boo.Workspace;

namespace Boo.Ai;

/// <summary>La última foto de un proyecto, por herramienta. Vive en
/// %LocalAppData%, no en el proyecto: no llena el repo de archivos del
/// usuario.</summary>
public static class ProjectReports
{
    /// <summary>
    /// The key is the normalised full path hashed, so "C:\Proj\" and "c:\proj" share one folder.
    /// Twelve hex characters keep 48 bits of the hash, and the folder name in front keeps the
    /// directory readable.
    /// </summary>
    private static string CacheDir(string root)
    {
        string key = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(Path.GetFullPath(root).TrimEnd('\\').ToLowerInvariant())))[..12];
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Boo", "reports", new DirectoryInfo(root).Name + "-" + key);
    }

    private static string CacheFile(string root, string tool) => Path.Combine(CacheDir(root), tool + ".json");

    /// <summary>Lo que haya, sin mirar si está al día.</summary>
    public static ProjectReport? Load(string root, string tool)
    {
        try
        {
            string file = CacheFile(root, tool);
            return File.Exists(file)
                ? JsonSerializer.Deserialize<ProjectReport>(File.ReadAllText(file))
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // Only I/O and JSON failures are swallowed; a corrupt or unreadable cache counts as no
            // report.
            return null;
        }
    }

    /// <summary>Ejecuta la herramienta y guarda el resultado. No mira la caché.</summary>
    public static async Task<ProjectReport> RunAsync(string root, string tool, string prompt,
        string model, string effort, Action<string> progress, CancellationToken ct, IReadOnlyList<string>? extras = null)
    {
        extras ??= [];
        string exe = ClaudeCodeProvider.Locate()
                     ?? throw new InvalidOperationException("Hace falta Claude Code para esta herramienta (instálalo desde «Agentes…»).");
        // Plan mode keeps the CLI from editing files, and the prompt repeats that. stream-json
        // yields one JSON event per line, parsed below.
        var args = new List<string>
        {
            "-p", "--permission-mode", "plan", "--strict-mcp-config",
            "--output-format", "stream-json", "--verbose",
        };
        if (!string.IsNullOrEmpty(model)) { args.Add("--model"); args.Add(model); }
        if (!string.IsNullOrEmpty(effort)) { args.Add("--effort"); args.Add(effort); }
        // Each extra folder needs its own --add-dir pair.
        foreach (string extra in extras) { args.Add("--add-dir"); args.Add(extra); }
        string analysis = ProjectSpace.ReportNote(root, extras) + prompt +
                          "\n\nEs solo para leerlo en Boo: no cambies ningún archivo. " +
                          "Responde en español, en Markdown (títulos ##, listas, `código` y rutas " +
                          "`carpeta/archivo:línea`), sin preámbulos ni despedidas.";
        string? result = null;
        await ProcessRunner.RunAsync(exe, args, root, analysis, line =>
        {
            // Lines that are not JSON are skipped, not fatal.
            try
            {
                using JsonDocument doc = JsonDocument.Parse(line);
                JsonElement r = doc.RootElement;
                switch (ClaudeCodeProvider.Str(r, "type"))
                {
                    case "assistant":
                        if (r.TryGetProperty("message", out JsonElement m) &&
                            m.TryGetProperty("content", out JsonElement content))
                        {
                            foreach (JsonElement block in content.EnumerateArray())
                                if (ClaudeCodeProvider.Str(block, "type") == "tool_use")
                                    progress(ArchitectureAnalyzer.ToolText(ClaudeCodeProvider.Str(block, "name"),
                                        block.TryGetProperty("input", out JsonElement input) ? input : default, root));
                        }
                        break;
                    case "result":
                        // If several result events arrive, the last one wins.
                        result = ClaudeCodeProvider.Str(r, "result");
                        break;
                }
            }
            catch (JsonException) { }
        }, ct);
        // Throwing here leaves any earlier cached report untouched.
        if (string.IsNullOrWhiteSpace(result))
            throw new InvalidOperationException("Claude Code no devolvió nada. ¿Has iniciado sesión?");
        var report = new ProjectReport(tool, result.Trim(), DateTime.Now, model);
        // The cache is only written after a non-empty result, so a failed run never overwrites it.
        Directory.CreateDirectory(CacheDir(root));
        await File.WriteAllTextAsync(CacheFile(root, tool), JsonSerializer.Serialize(report), ct);
        return report;
    }
}
