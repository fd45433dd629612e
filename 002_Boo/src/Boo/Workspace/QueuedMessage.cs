using Boo.Ai;

namespace Boo.Workspace;

/// <summary>Un mensaje escrito mientras Claude está ocupado, a la espera de enviarse.</summary>
public sealed class QueuedMessage
{
    /// <summary>
    /// The list is kept as passed, so later changes to it by the caller show up here.
    /// </summary>
    public QueuedMessage(string text, List<string> images, string prompt)
    {
        Text = text;
        Images = images;
        Prompt = prompt;
    }

    /// <summary>Lo escrito por el usuario.</summary>
    public string Text { get; }

    public List<string> Images { get; }

    /// <summary>El texto completo del mensaje que se envía.</summary>
    public string Prompt { get; }

    /// <summary>El <see cref="PermissionMode"/> con el que se ha de enviar, si se eligió uno.</summary>
    public PermissionMode? ModeOverride { get; init; }

    /// <summary>Lo escrito, aplanado en una línea (saltos de línea a espacios).</summary>
    public string Summary => Text.ReplaceLineEndings(" ");

    public bool HasImages => Images.Count > 0;
    /// <summary>
    /// Zero gives "0 imágenes". HasImages tells whether there are any at all.
    /// </summary>
    public string ImagesLabel => Images.Count == 1 ? "1 imagen" : $"{Images.Count} imágenes";
}
