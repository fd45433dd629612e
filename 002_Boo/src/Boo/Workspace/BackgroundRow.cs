using System.IO;
using System.Windows.Media;
using Boo.Ai;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Boo.Workspace;

/// <summary>Un proceso en segundo plano del panel <c>ProcessesPanel</c>.</summary>
public sealed partial class BackgroundRow : ObservableObject
{
    /// <summary>
    /// The process this row was built from; ExeName reads its name on every access.
    /// </summary>
    private readonly BackgroundItem _item;

    /// <summary>El proyecto del que cuelga; null si no se sabe.</summary>
    public string? Project { get; set; }

    /// <summary>El color del proyecto; null si no se ha podido asignar.</summary>
    public Brush? ProjectBrush { get; set; }

    /// <summary>El nombre con el proyecto delante, salvo que el nombre ya sea el del proyecto.</summary>
    public string? Title => Project is not null && !ShowsProjectAsName
        ? Project + " · " + Name
        : Name;

    /// <summary>Si el nombre del comando coincide con el del proyecto.</summary>
    public bool ShowsProjectAsName => string.Equals(Project, Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>El nombre del ejecutable sin la extensión.</summary>
    public string Name { get; }

    /// <summary>El nombre del ejecutable tal como viene.</summary>
    public string ExeName => _item.Name;

    /// <summary>El <see cref="Name"/>, o null si ya lo dice el proyecto.</summary>
    public string? NameShown => ShowsProjectAsName ? null : Name;

    /// <summary>La línea de órdenes con que se arrancó.</summary>
    public string CommandLine { get; }

    /// <summary>La línea de órdenes, o null si no dice más que el nombre.</summary>
    public string? CommandShown
        => string.Equals(CommandLine.Trim(), Name, StringComparison.OrdinalIgnoreCase) ? null : CommandLine;

    /// <summary>Por qué está vivo: lo arrancó la IA, o ya andaba fuera de Boo.</summary>
    public string Origin => ByAgent ? "lo arrancó la IA" : "en marcha fuera de Boo";

    /// <summary>Las direcciones localhost de los puertos en que escucha.</summary>
    public IReadOnlyList<string> Urls { get; }
    /// <summary>
    /// False when the process listens on no port; the browser panel only probes rows where this is
    /// true.
    /// </summary>
    public bool HasUrls => Urls.Count > 0;

    /// <summary>La URL de la documentación interactiva (OpenAPI/Swagger), si se ha encontrado.</summary>
    [ObservableProperty] private string? _swaggerUrl;

    /// <summary>La URL para abrir la app en el navegador, si la hay.</summary>
    [ObservableProperty] private string? _webUrl;

    public BackgroundRow(BackgroundItem item)
    {
        _item = item;
        Pid = item.Pid;
        Started = item.Started;
        ProjectRoot = item.ProjectRoot;
        ByAgent = item.ByAgent;
        // Only the last extension is dropped, so "node.exe" gives "node". ShowsProjectAsName and
        // CommandShown compare against this, not against ExeName.
        Name = Path.GetFileNameWithoutExtension(item.Name);
        CommandLine = item.CommandLine;
        Urls = item.Ports.Select(p => $"localhost:{p}").ToList();
    }

    /// <summary>El pid del proceso.</summary>
    public int Pid { get; }

    /// <summary>Cuándo arrancó; se muestra como antigüedad.</summary>
    public DateTime Started { get; }

    /// <summary>La carpeta del proyecto del que cuelga; null si no se sabe.</summary>
    public string? ProjectRoot { get; }

    /// <summary>Si lo arrancó la IA o ya andaba cuando Boo abrió el proyecto.</summary>
    public bool ByAgent { get; }

    /// <summary>La antigüedad: «hace 3 h».</summary>
    public string Since
    {
        get
        {
            // Compared against local time, so Started is expected in local time. Values are
            // truncated: 90 minutes shows "hace 1 h" and 47 hours shows "hace 1 d".
            var span = DateTime.Now - Started;
            return span.TotalMinutes < 1 ? "hace un momento"
                : span.TotalHours < 1 ? $"hace {(int)span.TotalMinutes} min"
                : span.TotalDays < 1 ? $"hace {(int)span.TotalHours} h"
                : $"hace {(int)span.TotalDays} d";
        }
    }
}
