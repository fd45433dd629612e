namespace Boo.Ai;

/// <summary>
/// Images and ExtraDirs may be null, so read them through ImageList and ExtraDirList.
/// </summary>
public sealed record TurnRequest(string WorkingDirectory, string ProjectName, string Prompt, PermissionMode Mode,
    IReadOnlyList<string>? Images = null, string? Model = null, string? Effort = null,
    IReadOnlyList<string>? ExtraDirs = null)
{
    /// <summary>
    /// A null Images becomes an empty list, so callers never have to check for null.
    /// </summary>
    public IReadOnlyList<string> ImageList => Images ?? Array.Empty<string>();
    public IReadOnlyList<string> ExtraDirList => ExtraDirs ?? Array.Empty<string>();
}

/// <summary>
/// Base type for the events of a turn; consumers branch on the concrete subtype.
/// </summary>
public abstract record AgentEvent;

/// <summary>Texto de la respuesta del agente.</summary>
public sealed record TextEvent(string Text) : AgentEvent;

/// <summary>Un paso intermedio («Cargando la skill X», «Leyendo…», «Consultando…») para mostrarlo en
/// una sección colapsable, pero que NO es la respuesta final.</summary>
public sealed record ActivityEvent(string Text) : AgentEvent;

/// <summary>Un error a mostrar.</summary>
public sealed record ErrorEvent(string Text) : AgentEvent;

/// <summary>El turno terminó; <paramref name="Summary"/> es el texto de cierre si el agente lo dio.</summary>
public sealed record DoneEvent(string? Summary) : AgentEvent;
