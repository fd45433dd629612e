namespace Boo.Services;

/// <summary>Las novedades de una versión de Boo.</summary>
public sealed record ReleaseNote(Version Version, DateOnly Date, IReadOnlyList<string> Items)
{
    public string Title => $"Versión {Version}";
    public string When => Date.ToString("d MMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("es-ES"));
}

/// <summary>Las novedades que viajan con la app, la versión más nueva primero: la primera es la actual.</summary>
public static class NewsFeed
{
    public static readonly IReadOnlyList<ReleaseNote> All =
    [
        new(new Version(1, 0), new DateOnly(2026, 12, 10),
        [
            "Los agentes te explican sus decisiones por MCP o por la API HTTP, y tú les preguntas desde la explicación.",
            "Espacios de trabajo por proyecto: editor, chat con Claude Code, Codex, otros CLI, Ollama o una API, y revisión de sus cambios.",
            "Herramientas del proyecto: informes, arquitectura, estadísticas, TODOs y navegador.",
            "Tres temas: Tradicional, Oscuro y Claro.",
        ]),
    ];

    public static Version Current => All[0].Version;

    /// <summary>Las versiones posteriores a la última vista. Sin ninguna vista (primera vez), nada.</summary>
    public static IEnumerable<ReleaseNote> WithNew(string? lastSeen) =>
        Version.TryParse(lastSeen, out var seen) ? All.Where(n => n.Version > seen) : [];
}
