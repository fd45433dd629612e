using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Boo.Services;

namespace Boo.Ai;

/// <summary>
/// The commands the slash palette and the "/" autocomplete offer.
///
/// Two sources. The interface's own — starting a new chat, or opening the history —
/// live here and never change. Claude Code's come from <c>system/init</c>, the only place
/// they are declared: before that list is known, offering "/rename" would send a message
/// Claude Code does not understand.
///
/// The list is saved to disk. Exiting Claude Code before it has opened a conversation
/// once left the menu empty — and a seventh startup condition is the wrong response to an
/// empty list; it keeps what it already knew.
/// </summary>
public static class SlashCommands
{
    /// <summary>Volvió <c>init</c> con una lista distinta de la que había.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Takes the commands and skills declared by <c>system/init</c>. Each page of
    /// conversations Claude Code loads arrives as another <c>system/init</c>; treating
    /// every one of them as new re-rendered the whole menu and repositioned its scrollbar
    /// under the cursor, so a list with the same commands is ignored.
    /// </summary>
    public static void UpdateClaude(IEnumerable<string> commands, IEnumerable<string> skills)
    {
        // Distinct keeps the first occurrence in its original position, so the order of
        // declaration survives.
        var next = new Cache(commands.Distinct().ToList(), skills.Distinct().ToList());
        // Only the command names decide, and in order: a reordered list counts as new, while a
        // change in skills alone leaves everything as it was.
        if (next.Commands.SequenceEqual(_claude.Commands))
        {
            return;
        }

        // The in-memory list changes before the write is attempted, so a failed write still
        // updates the menu for this session.
        _claude = next;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
            File.WriteAllText(CacheFile, JsonSerializer.Serialize(next));
        }
        catch (IOException)
        {
            // Sin caché el menú se recuerda hasta cerrar Boo; no merece avisar.
        }
        // Raised whether or not the file could be written, on the thread that called UpdateClaude.
        Changed?.Invoke();
    }

    public static IReadOnlyList<SlashCommand> For(bool claudeCode)
    {
        var result = new List<SlashCommand>(Boo);
        if (!claudeCode)
        {
            return result;
        }

        var skills = new HashSet<string>(_claude.Skills, StringComparer.OrdinalIgnoreCase);
        // Hidden is case-insensitive and includes "clear", so Boo's own /clear is never listed
        // twice.
        foreach (var name in _claude.Commands.Where(n => !n.StartsWith("__", StringComparison.Ordinal) && !Hidden.Contains(n)))
        {
            // A name containing ':' is treated as a skill even when the skills list does not name
            // it.
            bool skill = skills.Contains(name) || name.Contains(':');
            result.Add(new SlashCommand(name,
                Known.TryGetValue(name, out var description) ? description : skill ? "Skill de Claude Code" : "Comando de Claude Code",
                skill ? "skill" : "Claude Code"));
        }
        // Groups: Boo's own 0, described commands 1, other commands 2, skills 3. Within a group,
        // names are sorted ignoring case.
        return result.OrderBy(c => c.Kind == "Boo" ? 0 : Known.ContainsKey(c.Name) ? 1 : c.Kind == "skill" ? 3 : 2)
                     .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                     .ToList();
    }

    /// <summary>
    /// Stored beside the other per-user files; a missing or unreadable cache is not an
    /// error — the built-in few remain.
    /// </summary>
    static Cache Load()
    {
        try
        {
            // A file holding JSON null deserializes to null and falls through to the defaults, the
            // same as a missing file.
            if (File.Exists(CacheFile) && JsonSerializer.Deserialize<Cache>(File.ReadAllText(CacheFile)) is { } cache)
            {
                return cache;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // Una caché ilegible no impide arrancar.
        }
        // Every default has an entry in Known, so before the first init the menu shows only
        // described commands.
        return new Cache([.. new[] { "compact", "context", "usage", "init", "code-review", "security-review", "simplify", "model" }], []);
    }

    /// <summary>Lo que el menú de Boo ofrece aunque Claude Code no haya abierto nada.</summary>
    public static readonly IReadOnlyList<SlashCommand> Boo =
    [
        new("nuevo", "Empieza un chat nuevo (el actual queda en el historial)", "Boo"),
        new("clear", "Igual que /nuevo", "Boo"),
        new("historial", "Abre las conversaciones anteriores", "Boo"),
    ];

    /// <summary>
    /// Claude Code's own, with a Spanish description. <c>init</c> declares only their
    /// names; <c>compact</c> and <c>context</c> at least answer a
    /// real question — whether a conversation has run out of room — which no other
    /// element of the interface does, and <c>usage</c> what was spent this week. The
    /// rest — <c>login</c>, <c>goal</c>… — mean little without the console behind them.
    /// </summary>
    static readonly Dictionary<string, string> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["compact"] = "Resume la conversación para liberar contexto",
        ["context"] = "Cuánto contexto lleva la conversación",
        ["cost"] = "Uso de tu suscripción",
        ["usage"] = "Uso de tu suscripción y límites",
        ["init"] = "Crea un CLAUDE.md que describe el proyecto",
        ["code-review"] = "Revisa los cambios en busca de errores",
        ["security-review"] = "Revisión de seguridad de los cambios",
        ["simplify"] = "Propone simplificaciones del código cambiado",
        ["verify"] = "Comprueba que un cambio funciona de verdad",
        ["debug"] = "Ayuda a encontrar la causa de un error",
        ["run"] = "Arranca la app del proyecto para probar un cambio",
        ["model"] = "Modelo que está usando Claude",
        ["effort"] = "Nivel de esfuerzo de razonamiento",
        ["insights"] = "Resumen de cómo usas Claude Code",
        ["recap"] = "Resumen de lo hecho en la conversación",
        ["goal"] = "Fija un objetivo para la sesión",
        ["doctor"] = "Diagnóstico de la instalación de Claude Code",
        ["batch"] = "Lanza varios cambios en paralelo",
    };

    /// <summary>
    /// The console's own: editing the terminal, reloads it cannot perform, or output
    /// styles. Indistinguishable from <see cref="Known"/> by their name alone; that is
    /// exactly why this list exists. An unlisted command still appears, under
    /// "Claude Code". The runtime's <c>__</c> commands are left out as well: Claude Code
    /// declares no description for them.
    /// </summary>
    static readonly HashSet<string> Hidden = new(StringComparer.OrdinalIgnoreCase)
    {
        "config", "color", "focus", "heapdump", "agents", "mcp", "rename", "import",
        "reload-plugins", "reload-skills", "auto-mode-setup", "team-onboarding",
        "design-consent", "design-revoke", "list-agents", "workflow-launch-exec",
        "extra-usage", "usage-credits", "output-style", "ultrareview", "loop", "schedule",
        "autocompact", "fast", "clear", "fewer-permission-prompts", "update-config",
        "skill-doctor", "keybindings-help",
    };

    static readonly string CacheFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Boo", "slash-commands.json");

    /// <summary>
    /// Static initializers run in textual order. CacheFile must stay above this line, or Load would
    /// run before the path is set.
    /// </summary>
    static Cache _claude = Load();

    /// <summary>
    /// Record equality compares these lists by reference, which is why UpdateClaude uses
    /// SequenceEqual.
    /// </summary>
    sealed record Cache(List<string> Commands, List<string> Skills);
}
