using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Boo.Workspace;

/// <summary>Un archivo cambiado en la sesión, con su estilo en el panel: la ruta corta,
/// a qué proyecto pertenece y el color de su etiqueta.</summary>
public sealed partial class ChangeRow : ObservableObject
{
    /// <summary>Si ya se ha revertido.</summary>
    [ObservableProperty] private bool _isReverted;

    /// <summary>
    /// Project, ProjectBrush and ShortPath are plain properties that raise no change notification.
    /// Only IsReverted notifies the view.
    /// </summary>
    public ChangeRow(FileChange change) => Change = change;

    public FileChange Change { get; }

    /// <summary>El proyecto (o raíz adicional) al que pertenece; null si no cuelga de ninguno.
    /// Va aparte de <see cref="ShortPath"/> para poder pintarlo de un color.</summary>
    public string? Project { get; set; }

    /// <summary>El color con el que se pinta <see cref="Project"/>.</summary>
    public Brush? ProjectBrush { get; set; }

    /// <summary>El proyecto con dos espacios detrás, o vacío si no hay proyecto.</summary>
    public string? ProjectPrefix => Project is null ? "" : Project + "  ";

    /// <summary>La ruta acortada que se muestra; si es null se usa la del cambio.</summary>
    public string? ShortPath { get; set; }

    /// <summary>Con barras normales: lo que se muestra.</summary>
    public string PathText => (ShortPath ?? Change.RelPath).Replace('\\', '/');
}
