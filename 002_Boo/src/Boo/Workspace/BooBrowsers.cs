using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Boo.Workspace;

/// <summary>Las vistas del navegador abiertas en este workspace, por instancia (cada pestaña
/// de la app trae la suya). Weak-ref: una vista cerrada se va; sin esto, dos navegadores
/// abiertos en el mismo proyecto se pisaban el álbum. Las registra <c>BrowserView</c> en
/// carga/descarga.</summary>
public static class BooBrowsers
{
    /// <summary>
    /// Weak references keep a view that is never unregistered from staying alive. Dead entries are
    /// skipped on every read and removed only by Unregister.
    /// </summary>
    private static readonly List<WeakReference<BrowserView>> Views = [];
    private static WeakReference<BrowserView>? _last;

    public static void Register(BrowserView view)
    {
        lock (Views) Views.Add(new WeakReference<BrowserView>(view));
    }

    public static void Unregister(BrowserView view)
    {
        // This also sweeps out every collected entry, not only this view's.
        lock (Views) Views.RemoveAll(w => !w.TryGetTarget(out var v) || v == view);
    }

    public static void MarkUsed(BrowserView view) => _last = new WeakReference<BrowserView>(view);

    /// <summary>La vista que muestra ESTE proyecto (case-insensitive, como en Windows).</summary>
    public static BrowserView? ForRoot(string root)
    {
        // Both sides go through GetFullPath and lose a trailing backslash, so "C:\app\" and
        // "C:\app" match.
        lock (Views)
            return Views.Select(w => (BrowserView?)(w.TryGetTarget(out var v) ? v : null))
                .OfType<BrowserView>()
                .FirstOrDefault(v => string.Equals(
                    Path.GetFullPath(v.Root).TrimEnd('\\'), Path.GetFullPath(root).TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>La vista a la que cuelga un comando: la del proyecto indicado; si no se
    /// indicó, la más reciente viva; si no consta, la única si solo hay una; si no, la que
    /// tiene página.</summary>
    public static BrowserView? Find(string? project)
    {
        List<BrowserView> live;
        lock (Views)
            // Copia ANTES del lambda: aplanar el LINQ dentro des-hacía el lock (el Tick de
            // los hosts de navegador la recorre en el hilo de UI mientras un hilo de pipe
            // abre una pestaña → colección modificada, mensaje falso de "navegador cerrado").
            live = Views.Select(w => (BrowserView?)(w.TryGetTarget(out var v) ? v : null)).OfType<BrowserView>().ToList();
        if (!string.IsNullOrWhiteSpace(project))
        {
            // The project may arrive as a folder name or as a full path. The given path is not
            // passed through GetFullPath, so a relative path can only match by folder name.
            var byRoot = live.FirstOrDefault(v => string.Equals(
                new DirectoryInfo(v.Root).Name, project.Trim(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFullPath(v.Root).TrimEnd('\\'), project.Trim().TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
            if (byRoot is not null) return byRoot;
        }
        // The last-used view wins only while it is still alive and registered.
        if (_last?.TryGetTarget(out var last) == true && live.Contains(last)) return last;
        // With several live views and no usable last one, the first view showing a page is
        // returned; null if none shows one.
        return live.Count == 1 ? live[0]
            : live.FirstOrDefault(v => v.HasPage);
    }
}

/// <summary>Una sugerencia del dropdown del navegador integrado: bookmark, entrada del
/// historial o un "Buscar X" en navy al fondo.</summary>
public sealed record BrowserSuggestion(string Url, string Title, string Detail);
