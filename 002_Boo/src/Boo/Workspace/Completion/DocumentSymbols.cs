using System.Text.RegularExpressions;

namespace Boo.Workspace.Completion;

/// <summary>
/// Las variables y parámetros declarados en un archivo, partidos en los que se ven desde el cursor
/// (declarados antes, en un bloque que lo contiene) y los que no (de otros bloques). En los lenguajes
/// sin llaves todo cuenta como visible.
/// </summary>
public sealed partial class DocumentSymbols
{
    public IReadOnlyList<string> Visible { get; private init; } = [];
    public IReadOnlySet<string> Hidden { get; private init; } = new HashSet<string>();

    // «tipo nombre =|;|,|)» y «var|let|const nombre»: declaraciones locales y parámetros.
    [GeneratedRegex(@"\b(?:(?:var|let|const|val|auto)\s+|[A-Za-z_][\w.]*(?:<[^<>;{}()]*>)?(?:\[\])?\??\s+)([A-Za-z_]\w*)\s*(?==|;|,|\)|:|\bin\b)")]
    private static partial Regex Declaration();

    // Python y parecidos: «nombre =», «for nombre in», «def f(a, b)».
    [GeneratedRegex(@"(?m)^\s*([A-Za-z_]\w*)\s*=(?!=)|\bfor\s+([A-Za-z_]\w*)\s+in\b|\bdef\s+\w+\(([^)]*)\)")]
    private static partial Regex Assignment();

    public static DocumentSymbols At(string text, LanguageInfo lang, int offset)
    {
        // In languages without braces there are no blocks, so everything is visible and Hidden
        // stays empty.
        if (lang.Family is "python" or "ruby" or "shell")
        {
            var names = Assignment().Matches(text)
                .SelectMany(m => m.Groups[3].Success
                    ? m.Groups[3].Value.Split(',').Select(p => p.Split('=', ':')[0].Trim().TrimStart('*'))
                    : [m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value])
                .Where(n => n.Length > 0 && n != "self");
            return new() { Visible = [.. names.Distinct(StringComparer.Ordinal)] };
        }

        var blocks = Blocks(text);
        var visible = new List<string>();
        var hidden = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match m in Declaration().Matches(text))
        {
            var name = m.Groups[1].Value;
            if (lang.Keywords.Contains(name)) continue;
            var (start, end) = Innermost(blocks, m.Index);
            var brace = text.IndexOf('{', m.Index);
            // Between the name and the next "{", more ")" than "(" and no ";" or "}" means the
            // name is a parameter. Every "{" yields exactly one block, so this lookup always finds
            // one.
            if (brace >= 0 && text.AsSpan(m.Index, brace - m.Index) is var head && head.Count(')') > head.Count('(') && head.IndexOfAny(';', '}') < 0)
                (start, end) = blocks.Last(b => b.Start == brace);   // un parámetro (su paréntesis cierra antes de la llave): vale en el cuerpo que abre después
            // Visible only when declared before the cursor and the cursor lies inside the scope
            // block.
            if (m.Index < offset && start <= offset && offset <= end) visible.Add(name);
            else hidden.Add(name);
        }
        // A name declared both in scope and elsewhere counts as visible.
        hidden.ExceptWith(visible);
        return new() { Visible = [.. visible.Distinct(StringComparer.Ordinal)], Hidden = hidden };
    }

    // Los bloques { … } del texto (de la llave que abre a la que cierra); el archivo entero es el más externo.
    private static List<(int Start, int End)> Blocks(string text)
    {
        // The whole file is always a block, so Innermost always has a candidate.
        var blocks = new List<(int Start, int End)> { (0, text.Length) };
        var open = new Stack<int>();
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '{') open.Push(i);
            else if (text[i] == '}' && open.TryPop(out var start)) blocks.Add((start, i));
        }
        while (open.TryPop(out var start)) blocks.Add((start, text.Length));   // sin cerrar todavía: hasta el final
        return blocks;
    }

    private static (int Start, int End) Innermost(List<(int Start, int End)> blocks, int at) =>
        blocks.Where(b => b.Start <= at && at <= b.End).MinBy(b => b.End - b.Start);
}
