/*
 * Supplies the predicate the Explanations view runs for each item, and keeps the sidebar project
 * list and the unread counters in step with the store. Filter combines the selected project,
 * category, layer and search text. RefreshProjects regroups the items by project, removes entries
 * that are gone, inserts new ones in sorted position and updates the counts. Project names are
 * compared ignoring case throughout, so names that differ only in case share one entry.
 */
using System.Diagnostics.CodeAnalysis;
using Boo.Services;
using System.Windows;
using Boo.Workspace;
using Boo.Models;
using Boo.Views;

namespace Boo.ViewModels;

/// <summary>
/// Helper methods for MainViewModel - Business logic and calculations
/// </summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// A null filter key means no restriction. The search text is trimmed and matched ignoring case
    /// against the text fields and file paths, so a search for "boo" matches the title "BooStore".
    /// </summary>
    private bool Filter(object o)
    {
        if (o is not Explanation e) return false;
        if (SelectedProject is { IsAll: false } p
            && !string.Equals(p.Name, e.Project, StringComparison.OrdinalIgnoreCase)) return false;
        if (SelectedCategory?.Key is { } cat && e.Category != cat) return false;
        if (SelectedLayer?.Key is { } layer && e.Layer != layer) return false;
        if (string.IsNullOrWhiteSpace(SearchText)) return true;

        var q = SearchText.Trim();
        return Contains(e.Title, q) || Contains(e.Decision, q)
            || Contains(e.Reasoning, q) || Contains(e.Context, q)
            || Contains(e.CodeSnippet, q) || e.Files.Any(f => Contains(f, q));
    }

    /// <summary>
    /// A null field counts as no match instead of throwing.
    /// </summary>
    internal static bool Contains(string? s, string q) =>
        s?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>La barra lateral tiene que seguir a la colección: recuentos
    /// nuevos y proyectos nuevos, aparecidos por cualquier vía (agente, borrado…).</summary>
    private void RefreshProjects()
    {
        var groups = _store.Items.GroupBy(e => e.Project, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (Count: g.Count(), Unread: g.Count(x => !x.IsRead)),
                StringComparer.OrdinalIgnoreCase);

        // ToList takes a snapshot so Projects can be changed inside the loop. If the selected
        // project disappears, the selection moves to the all item before the entry is removed.
        foreach (ProjectItem gone in Projects.Where(p => !p.IsAll && !groups.ContainsKey(p.Name)).ToList())
        {
            if (SelectedProject == gone) SelectedProject = _all;
            Projects.Remove(gone);
        }

        // Groups are visited in sorted order, so each new entry lands in the right place relative
        // to the entries already there.
        foreach (var (name, (count, unread)) in groups.OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            var item = Projects.FirstOrDefault(p => !p.IsAll && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

            if (item is null)
            {
                item = new ProjectItem { Name = name };
                // The scan starts at 1 because index 0 holds the all item. Inserting "Beta" into
                // [all, Alpha, Gamma] stops at 2.
                int pos = 1;
                while (pos < Projects.Count
                    && string.Compare(Projects[pos].Name, name, StringComparison.OrdinalIgnoreCase) < 0)
                    pos++;
                Projects.Insert(pos, item);
            }

            item.Count = count;
            item.Unread = unread;
        }
        // Recent is re-announced because added, deleted or updated items can change the top five.
        OnPropertyChanged(nameof(Recent));
        _all.Count = _store.Items.Count;
        // Setting UnreadCount also updates WindowTitle.
        _all.Unread = UnreadCount = _store.Items.Count(e => !e.IsRead);
    }
}
