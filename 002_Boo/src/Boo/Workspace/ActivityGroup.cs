using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Boo.Workspace;

/// <summary>Un bloque de actividad en el log lateral: varias acciones seguidas plegadas
/// en una sola fila con su resumen, que se despliega.</summary>
public sealed partial class ActivityGroup : ObservableObject
{
    /// <summary>
    /// Every group is created with one item, so Summary and IsSingle start from at least one entry.
    /// </summary>
    public ActivityGroup(string first) => Add(first);

    /// <summary>Un bloque de archivos cambiados a partir de su texto: una fila por
    /// archivo, y el texto entero guardado en <see cref="SavedInfo"/>.</summary>
    public static ActivityGroup FromChangedFiles(string infoText)
    {
        // infoText must start with ChangedFilesPrefix. A shorter string throws when sliced.
        var list = infoText[ChangedFilesPrefix.Length..];
        var parts = list.Split("), ");
        // Splitting on "), " removes the closing parenthesis from every part except the last, so
        // it is added back. For example, "a.cs (+2), b.cs (-1)" becomes "a.cs (+2)" and "b.cs
        // (-1)".
        var rows = parts.Select((f, i) => i < parts.Length - 1 ? f + ")" : f).Where(f => f.Length > 0).ToList();
        // An empty list leaves no rows after filtering. The whole list is then used as the single
        // row, so rows[0] always exists.
        if (rows.Count == 0) rows.Add(list);

        var g = new ActivityGroup(rows[0]) { SavedInfo = infoText };
        foreach (var r in rows.Skip(1)) g.Add(r);
        return g;
    }

    /// <summary>Si es un bloque de archivos cambiados, su texto original; si no, null.</summary>
    public string? SavedInfo { get; private init; }
    public bool IsFiles => SavedInfo is not null;

    /// <summary>El prefijo con el que empieza el texto de un bloque de archivos cambiados.</summary>
    public const string ChangedFilesPrefix = "Archivos cambiados: ";

    public ObservableCollection<string> Items { get; } = new();

    [ObservableProperty] private bool _isExpanded;

    public bool IsSingle => Items.Count == 1;

    public void Add(string text)
    {
        Items.Add(text);
        // Summary, IsSingle and HasFailures are computed, so each Add has to raise their change
        // notifications itself.
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(IsSingle));
        OnPropertyChanged(nameof(HasFailures));
    }

    /// <summary>Si entre lo plegado hubo alguna orden que falló.</summary>
    public bool HasFailures => Items.Any(i => i.TrimStart().StartsWith("↳", StringComparison.Ordinal));

    public string Summary
    {
        get
        {
            // When n is 1 the singular form is used; otherwise "{n}" is replaced. For example,
            // Plural(3, "1 búsqueda", "{n} búsquedas") gives "3 búsquedas". Callers only pass n >
            // 0.
            string Plural(int n, string one, string many) => n == 1 ? one : many.Replace("{n}", n.ToString());

            // Un bloque de archivos cambiados solo cuenta los archivos.
            if (SavedInfo is not null)
                return Items.Count == 1 ? "1 archivo cambiado: " + Items[0] : $"{Items.Count} archivos cambiados";

            if (Items.Count == 1) return Items[0];

            var l = new List<string>();
            var reads = Count("Leyó ");
            // "Buscó en la web" also starts with "Buscó", so it is subtracted here to avoid
            // counting it twice.
            var searches = Count("Buscó") - Count("Buscó en la web"); // ese ya cuenta como consulta web
            var edits = Count("Editó ", "Escribió ");
            var runs = Count("Ejecutó");
            var webs = Count("Consultó ", "Buscó en la web");
            var asks = Count("Claude quiere", "Claude te");
            // Las líneas de fallo (↳) se cuentan aparte.
            var fails = Items.Count(i => i.TrimStart().StartsWith("↳", StringComparison.Ordinal));
            if (reads > 0) l.Add(Plural(reads, "leyó 1 archivo", "leyó {n} archivos"));
            if (searches > 0) l.Add(Plural(searches, "1 búsqueda", "{n} búsquedas"));
            if (edits > 0) l.Add(Plural(edits, "editó 1 archivo", "editó {n} archivos"));
            if (runs > 0) l.Add(Plural(runs, "ejecutó 1 comando", "ejecutó {n} comandos"));
            if (webs > 0) l.Add(Plural(webs, "1 consulta web", "{n} consultas web"));
            if (asks > 0) l.Add(Plural(asks, "1 permiso", "{n} permisos"));
            // Whatever matches no category ends up here, so the parts always add up to
            // Items.Count.
            var other = Items.Count - reads - searches - edits - runs - webs - asks - fails;
            if (other > 0) l.Add(Plural(other, "1 acción más", "{n} acciones más"));
            if (fails > 0) l.Add(Plural(fails, "1 falló", "{n} fallaron"));
            var s = string.Join(" · ", l);
            // Only the first letter is capitalised. For example, "leyó 2 archivos · 1 falló"
            // becomes "Leyó 2 archivos · 1 falló".
            return s.Length == 0 ? $"{Items.Count} acciones" : char.ToUpper(s[0]) + s[1..];
        }
    }

    [RelayCommand]
    private void Toggle() => IsExpanded = !IsExpanded;

    private int Count(params string[] prefixes)
        => Items.Count(i => prefixes.Any(p => i.StartsWith(p, StringComparison.Ordinal)));
}
