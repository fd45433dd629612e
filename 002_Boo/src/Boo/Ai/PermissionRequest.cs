using System.Text.Json;

namespace Boo.Ai;

/// <summary>
/// Lo que un agente pide permiso para hacer (una herramienta con su entrada), a la espera
/// de que el usuario decida en su tarjeta. Las respuestas de una tarjeta de preguntas
/// viajan de vuelta en <see cref="Answers"/>.
/// </summary>
public sealed class PermissionRequest
{
    public required string ToolName { get; init; }
    public JsonElement Input { get; init; }
    public required string Title { get; init; }
    public string Subject { get; init; } = "";
    public string Description { get; init; } = "";

    public TaskCompletionSource<PermissionDecision> Decision { get; } =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Pregunta → respuesta elegida, cuando la petición era una pregunta.</summary>
    public Dictionary<string, string>? Answers { get; set; }
}
