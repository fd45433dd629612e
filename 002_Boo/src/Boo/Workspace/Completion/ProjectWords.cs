using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Boo.Workspace.Completion;

/// <summary>
/// Las palabras (identificadores) del proyecto (o de los proyectos de un espacio), por familia de lenguaje: lo que el autocompletado
/// ofrece sin servidor de lenguaje. Se leen una vez, en segundo plano, la primera vez que se piden.
/// </summary>
public sealed partial class ProjectWords(IReadOnlyList<string> roots)
{
    private const int MaxFiles = 3000;
    private const long MaxBytes = 1_000_000;

    private readonly ConcurrentDictionary<string, Task<IReadOnlyList<string>>> _byFamily = new();

    [GeneratedRegex(@"[A-Za-z_$@][A-Za-z0-9_$]*")]
    private static partial Regex Identifier();

    /// <summary>Los identificadores de un texto, en orden de aparición y sin repetir.</summary>
    public static IEnumerable<string> FromText(string text) =>
        Identifier().Matches(text).Select(m => m.Value).Where(w => w.Length > 1).Distinct(StringComparer.Ordinal);

    /// <summary>Las palabras de los archivos de la familia de <paramref name="lang"/>; vacío mientras se leen.</summary>
    public IReadOnlyList<string> Get(LanguageInfo lang)
    {
        var task = _byFamily.GetOrAdd(lang.Family, _ => Task.Run(() => Read(lang)));
        return task.IsCompletedSuccessfully ? task.Result : [];
    }

    private IReadOnlyList<string> Read(LanguageInfo lang)
    {
        var extensions = LanguageInfo.All.Where(l => l.Family == lang.Family).SelectMany(l => l.Extensions)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var keywords = lang.Keywords.ToHashSet(StringComparer.Ordinal);
        var words = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in roots.SelectMany(ProjectFiles.Enumerate).Where(f => extensions.Contains(Path.GetExtension(f))).Take(MaxFiles))
        {
            try
            {
                if (new FileInfo(file).Length > MaxBytes) continue;
                words.UnionWith(FromText(File.ReadAllText(file)).Where(w => w.Length > 2 && !keywords.Contains(w)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return [.. words.Order(StringComparer.Ordinal)];
    }
}
