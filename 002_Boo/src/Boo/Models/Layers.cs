using System.Windows.Media;

namespace Boo.Models;

/// <summary>
/// Las capas donde puede caer una explicación (o step) dentro del grafo del viaje. Una tarjeta
/// sin indicar no se rechaza: va a «sin-indicar».
/// </summary>
public static class Layers
{
    /// <summary>
    /// Get falls back to the last entry, so "sin-indicar" must stay last.
    /// </summary>
    public static readonly IReadOnlyList<CategoryInfo> All =
    [
        new("frontend", "Frontend", Color.FromRgb(0x33, 0xD6, 0xF5)),
        new("backend", "Backend", Color.FromRgb(0xFF, 0x8C, 0x42)),
        new("fullstack", "Fullstack", Color.FromRgb(0xC3, 0xEA, 0x3C)),
        new("infraestructura", "Infraestructura", Color.FromRgb(0xFF, 0x7A, 0xA8)),
        new("sin-indicar", "Sin capa", Color.FromRgb(0x8D, 0x9A, 0xB2)),
    ];

    /// <summary>Para manuales de instrucciones: las claves válidas separadas por barra.</summary>
    public const string KeysForPrompt = "frontend | backend | fullstack | infraestructura";

    public static CategoryInfo Get(string key) =>
        All.FirstOrDefault(c => c.Key == key) ?? All[^1];

    /// <summary>Acepta variantes comunes de escribir la capa; null o desconocido → <c>sin-indicar</c>.</summary>
    public static string Normalize(string? raw)
    {
        // E.g. "Full Stack" becomes "fullstack" and matches directly; " Back_End " becomes
        // "back-end" and is mapped to "backend" below.
        string k = Categories.RemoveAccents((raw ?? "").Trim().ToLowerInvariant())
            .Replace(" ", "")
            .Replace("_", "-");

        // Canonical keys, including "sin-indicar", pass through unchanged before alias mapping.
        if (All.Any(c => c.Key == k)) return k;

        return k switch
        {
            "front" or "vista" or "front-end" or "ui" or "cliente" or "client" or "web" or "view" => "frontend",
            "back" or "back-end" or "servidor" or "servicio" or "api" or "server" or "service" => "backend",
            "full" or "full-stack" or "ambos" or "both" or "todo" => "fullstack",
            "infra" or "infrastructure" or "devops" or "deploy" or "despliegue"
                or "ci" or "cd" or "bd" or "db" or "database" => "infraestructura",
            _ => "sin-indicar",
        };
    }
}
