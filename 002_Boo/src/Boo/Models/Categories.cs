/*
 * Keeps the fixed list of categories, each with a label and colour, and maps free text from agents
 * onto one of their keys. Normalize lowercases, strips accents and accepts simple plurals before
 * the lookup, and anything unmatched becomes "otro"; Get falls back the same way, to the last
 * entry.
 */
using System.Globalization;
using System.Text;
using System.Windows.Media;

namespace Boo.Models;

/// <summary>Una categoría (o capa) con su nombre visible y su color vivo.</summary>
public sealed record CategoryInfo(string Key, string Label, Color Color);

/// <summary>Las categorías de una explicación. Una desconocida va a «otro».</summary>
public static class Categories
{
    /// <summary>
    /// Get falls back to All[^1], so "otro" has to stay last.
    /// </summary>
    public static readonly IReadOnlyList<CategoryInfo> All =
    [
        new("arquitectura", "Arquitectura", Color.FromRgb(0x5B, 0x8D, 0xFF)),
        new("codigo", "Código", Color.FromRgb(0x3D, 0xD6, 0x8C)),
        new("datos", "Datos", Color.FromRgb(0x2E, 0xD3, 0xB7)),
        new("dependencia", "Dependencia", Color.FromRgb(0xF5, 0xC2, 0x42)),
        new("seguridad", "Seguridad", Color.FromRgb(0xFF, 0x5C, 0x5C)),
        new("rendimiento", "Rendimiento", Color.FromRgb(0x9B, 0xE0, 0x4A)),
        new("refactor", "Refactor", Color.FromRgb(0xE8, 0x6C, 0xC4)),
        new("configuracion", "Configuración", Color.FromRgb(0xA3, 0xAD, 0xBD)),
        new("otro", "Otro", Color.FromRgb(0xB5, 0xAE, 0xA2)),
    ];

    public static CategoryInfo Get(string key) =>
        All.FirstOrDefault(c => c.Key == key) ?? All[^1];

    /// <summary>Acepta mayúsculas, acentos y plurales («Código», «Dependencias»); lo desconocido es <c>otro</c>.</summary>
    public static string Normalize(string? raw)
    {
        string k = RemoveAccents((raw ?? "").Trim().ToLowerInvariant());
        // Tries the exact key, the key with trailing s removed and key plus "es": "Dependencias"
        // becomes "dependencia", and "Configuraciones" matches "configuracion" + "es".
        return All.FirstOrDefault(c => c.Key == k || c.Key == k.TrimEnd('s') || c.Key + "es" == k)?.Key ?? "otro";
    }

    public static string RemoveAccents(string text)
    {
        var sb = new StringBuilder(text.Length);
        // FormD splits "ó" into "o" plus a combining mark, and the mark is dropped; FormC then
        // recomposes what remains.
        foreach (char c in text.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
