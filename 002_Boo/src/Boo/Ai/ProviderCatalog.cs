using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Boo.Services;

namespace Boo.Ai;

/// <summary>Lo que se descubre al empezar, para el menú del chat.
/// Sin localizar el CLI o sin modelo que chatee, no aparece.</summary>
public static class ProviderCatalog
{
    // Comprueba que ollama atiende.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };
    private const string OllamaUrl = "http://localhost:11434";

    /// <summary>
    /// Options come in a fixed order: Claude, Codex, terminal agents, Ollama models, then API
    /// endpoints. Each entry holds a factory, so a provider is only built when chosen. Port is read
    /// at that moment, not at discovery.
    /// </summary>
    public static async Task<List<ProviderOption>> DiscoverAsync(SettingsStore settings, ExplanationStore store)
    {
        var options = new List<ProviderOption>();

        // Locate runs off the caller's thread.
        string? claude = await Task.Run(ClaudeCodeProvider.Locate);
        if (claude != null)
            options.Add(new("Claude Code", "Agente",
                "Edita el código él mismo con tu sesión de Claude. Explica en Boo si el proyecto está conectado.",
                () => new ClaudeCodeProvider(claude, settings.Current.Port)));

        string? codex = await Task.Run(CodexProvider.Locate);
        if (codex != null)
            options.Add(new("Codex", "Agente · experimental",
                "Codex CLI con tu sesión de OpenAI.",
                () => new CodexProvider(codex, settings.Current.Port)));

        // Los agentes que el usuario ha añadido en Ajustes y los predefinidos que no repiten
        // comando. Solo aparecen si el ejecutable existe.
        var configured = settings.Current.CliAgents.Where(a => a.Command.Length > 0).ToList();
        // A configured agent hides a preset with the same command, compared case-insensitively.
        var extra = CliAgentPresets.All.Where(p => p.Command.Length > 0 &&
            !configured.Any(c => string.Equals(c.Command, p.Command, StringComparison.OrdinalIgnoreCase)));
        foreach (CliAgent agent in configured.Concat(extra))
        {
            // Codex se descubre aparte; dos entradas para el mismo no aportan nada.
            if (string.Equals(Path.GetFileNameWithoutExtension(agent.Command.Trim()), "codex", StringComparison.OrdinalIgnoreCase))
                continue;
            string? exe = await Task.Run(() => GenericCliProvider.Resolve(agent.Command));
            if (exe != null)
                options.Add(new(agent.Name, "Agente (terminal)",
                    agent.Command + " en tu PC. Boo te enseña lo que responde y los archivos que cambia.",
                    () => new GenericCliProvider(agent, exe)));
        }

        // Each model costs one sequential /api/show request, each under the 3 s timeout.
        foreach (string model in await OllamaChatModelsAsync())
            options.Add(new("Ollama · " + model, "Modelo local",
                "Modelo en tu PC. Boo le da herramientas para leer y editar archivos; no ejecuta comandos.",
                () => new OpenAiCompatibleProvider("Ollama · " + model,
                    OllamaUrl + "/v1", null, model, store, () => settings.Current)));

        // Endpoints lacking a base URL or model are skipped.
        foreach (ApiEndpoint e in settings.Current.ApiEndpoints.Where(e => e.BaseUrl.Length > 0 && e.Model.Length > 0))
            options.Add(new(e.Name + " · " + e.Model, "API",
                "Modelo por API. Boo le da herramientas para leer y editar archivos; no ejecuta comandos.",
                () => new OpenAiCompatibleProvider(e.Name + " · " + e.Model, e.BaseUrl, e.ApiKey, e.Model, store, () => settings.Current)));

        return options;
    }

    /// <summary>Modelos que chatean de verdad; la lista de ollama trae también embeddings.
    /// Si no hay ollama corriendo, la lista sale vacía.</summary>
    private static async Task<List<string>> OllamaChatModelsAsync()
    {
        try
        {
            // No Ollama, or no answer within 3 s (TaskCanceledException), ends in the catch below
            // with an empty list.
            string json = await Http.GetStringAsync(OllamaUrl + "/api/tags");
            using var tags = JsonDocument.Parse(json);
            var result = new List<string>();
            var models = tags.RootElement.GetProperty("models");
            foreach (JsonElement model in models.EnumerateArray())
            {
                string name = model.GetProperty("name").GetString()!;
                if (await IsChatModelAsync(name)) result.Add(name);
            }
            return result;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or JsonException or KeyNotFoundException)
        {
            return []; // ollama no está; no aparece nada
        }
    }

    /// <summary>Se le pregunta al modelo qué sabe hacer; si no lo dice, decide el nombre.</summary>
    private static async Task<bool> IsChatModelAsync(string model)
    {
        try
        {
            using var content = new StringContent(
                JsonSerializer.Serialize(new { model }), Encoding.UTF8, "application/json");
            using HttpResponseMessage resp = await Http.PostAsync(OllamaUrl + "/api/show", content);
            using var info = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // When capabilities are present they alone decide, whatever the name says.
            if (info.RootElement.TryGetProperty("capabilities", out JsonElement caps))
                return caps.EnumerateArray().Any(c => c.GetString() == "completion");
        }
        catch { /* ollama moderno siempre lo dice; de no ser así, nombre */ }
        // Fallback by name, for example "nomic-embed-text" and "bge-m3" are excluded and "llama3"
        // is kept. Any failure of /api/show lands here too.
        return !model.Contains("embed", StringComparison.OrdinalIgnoreCase)
            && !model.Contains("minilm", StringComparison.OrdinalIgnoreCase)
            && !model.StartsWith("bge", StringComparison.OrdinalIgnoreCase);
    }
}
