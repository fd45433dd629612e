using System.Text.RegularExpressions;
using System.Windows.Media;
using Boo.Workspace.Completion;
using ICSharpCode.AvalonEdit.Highlighting;

namespace Boo.Workspace;

/// <summary>
/// El coloreado del editor, en colores pensados para el fondo oscuro: comentarios, textos,
/// etiquetas y palabras clave según el lenguaje del archivo, y números. Sin familia conocida, texto plano (null).
/// </summary>
public static class DarkHighlighting
{
    private static readonly HighlightingColor Comment = new() { Foreground = Color.FromRgb(0x6A, 0x99, 0x55), Italic = true };
    private static readonly HighlightingColor Literal = new() { Foreground = Color.FromRgb(0xCE, 0x91, 0x78) };
    private static readonly HighlightingColor Number = new() { Foreground = Color.FromRgb(0xB5, 0xCE, 0xA8) };
    private static readonly HighlightingColor Tag = new() { Foreground = Color.FromRgb(0x56, 0x9C, 0xD6) };
    private static readonly HighlightingColor Keyword = new() { Foreground = Color.FromRgb(0xC5, 0x86, 0xC0), Bold = true };

    /// <summary>
    /// Double- or single-quoted, with backslash escapes, and never across a line break.
    /// </summary>
    private const string Strings = @"""(?:\\.|[^""\\\n])*""|'(?:\\.|[^'\\\n])*'";
    /// <summary>
    /// Integers and decimals such as 3.14. A digit inside an identifier like x2 has no word
    /// boundary before it, so it isn't coloured.
    /// </summary>
    private const string Numbers = @"\b\d+(?:\.\d+)?\b";

    public static IHighlightingDefinition? ForFile(string path)
    {
        // Lower-cased, so ".CS" matches ".cs".
        var ext = Path.GetExtension(path).ToLowerInvariant();
        (string Comment, string? Tag)? family = ext switch
        {
            ".cs" or ".csx" or ".java" or ".kt" or ".js" or ".jsx" or ".mjs" or ".cjs" or ".ts" or ".tsx" or ".c" or ".h"
                or ".cpp" or ".hpp" or ".cc" or ".go" or ".rs" or ".swift" or ".php" or ".dart" or ".css" or ".scss"
                or ".less" or ".json" or ".jsonc" => (@"//.*|/\*[\s\S]*?\*/", null),
            ".py" or ".sh" or ".ps1" or ".psm1" or ".rb" or ".yml" or ".yaml" or ".toml" or ".ini" or ".env" => ("#.*", null),
            ".sql" or ".lua" => ("--.*", null),
            ".html" or ".htm" or ".xml" or ".xaml" or ".csproj" or ".props" or ".targets" or ".config" or ".vue"
                or ".svelte" or ".razor" or ".cshtml" or ".resx" => (@"<!--[\s\S]*?-->|@\*[\s\S]*?\*@", @"</?[\w:.-]+|/?>"),
            _ => null,
        };
        // An unknown extension gives null, which the editor shows as plain text.
        if (family is not { } f) return null;

        var definition = new Definition(ext.TrimStart('.'));
        // Rules are added in this order: comment, string, tag, keyword, number. Keep it when
        // adding rules.
        definition.MainRuleSet.Rules.Add(Rule(f.Comment, Comment));
        definition.MainRuleSet.Rules.Add(Rule(Strings, Literal));
        if (f.Tag is { } tag) definition.MainRuleSet.Rules.Add(Rule(tag, Tag));
        if (LanguageInfo.For(path) is { Keywords.Count: > 0 } lang)
            definition.MainRuleSet.Rules.Add(Rule($@"\b(?:{string.Join('|', lang.Keywords.Select(Regex.Escape))})\b", Keyword));
        definition.MainRuleSet.Rules.Add(Rule(Numbers, Number));
        return definition;
    }

    private static HighlightingRule Rule(string pattern, HighlightingColor color) =>
        new() { Regex = new Regex(pattern, RegexOptions.Compiled), Color = color };

    private sealed class Definition(string name) : IHighlightingDefinition
    {
        public string Name { get; } = name;
        public HighlightingRuleSet MainRuleSet { get; } = new();
    }
}
