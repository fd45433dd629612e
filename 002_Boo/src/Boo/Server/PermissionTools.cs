/*
 * Implements the approve_permission MCP tool. It finds the waiting workspace through
 * PermissionHub.Current and answers at once when there is none or the tool is always allowed.
 * Otherwise it presents a PermissionRequest and awaits the user's decision. The reply is
 * serialized JSON in one of two shapes: allow with updatedInput, or deny with a message. When the
 * request comes back with Answers, they are added to the input under "answers".
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using Boo.Ai;
using ModelContextProtocol.Server;

namespace Boo.Server;

/// <summary>
/// <c>approve_permission</c>: la herramienta a la que Claude Code manda, en modo seguro
/// (<c>--permission-prompt-tool</c>), cada acción que necesita permiso. La decide el usuario en
/// la tarjeta del espacio de trabajo cuyo turno la pidió, y la respuesta va en el formato que
/// espera Claude Code: permitir (con la entrada, quizá con las respuestas del usuario) o denegar.
/// </summary>
[McpServerToolType]
public sealed class PermissionTools
{
    [McpServerTool(Name = "approve_permission"),
     Description("Pide al usuario de Boo permiso para usar una herramienta. Devuelve {\"behavior\":\"allow\",\"updatedInput\":…} o {\"behavior\":\"deny\",\"message\":…}.")]
    public static async Task<string> ApprovePermission(
        [Description("La herramienta que se quiere usar.")] string tool_name,
        [Description("La entrada de esa herramienta.")] JsonElement input,
        CancellationToken ct = default)
    {
        // With no waiting host, the call is denied immediately instead of waiting for an answer
        // that can't come.
        if (PermissionHub.Current is not { } host)
            return Deny("No hay ningún espacio de trabajo de Boo esperando este permiso: no se puede preguntar al usuario.");
        if (host.IsAlwaysAllowed(tool_name))
            return Allow(input);

        var (title, subject) = Describe(tool_name, input);
        // Cloning gives the request its own copy of the JSON, separate from the document the
        // element was read from.
        var request = new PermissionRequest
        {
            ToolName = tool_name,
            Input = input.Clone(),
            Title = title,
            Subject = subject,
            Description = Str(input, "description") ?? "",
        };
        host.Present(request);

        // Cancelling the tool call ends the wait by throwing OperationCanceledException; the
        // request's decision task is left as it is.
        var decision = await request.Decision.Task.WaitAsync(ct);
        if (decision == PermissionDecision.Deny)
            return Deny("El usuario no lo ha permitido.");
        // With no answers, the original input goes back unchanged.
        if (request.Answers is not { } answers)
            return Allow(input);

        // Input that isn't a JSON object becomes an empty object, and an existing "answers"
        // property is replaced. Example: {"questions":[…]} with Answers {"Color?":"Azul"} becomes
        // {"questions":[…],"answers":{"Color?":"Azul"}}.
        var updated = JsonNode.Parse(input.GetRawText()) as JsonObject ?? [];
        updated["answers"] = new JsonObject(answers.Select(a => KeyValuePair.Create(a.Key, (JsonNode?)a.Value)));
        return JsonSerializer.Serialize(new { behavior = "allow", updatedInput = updated });
    }

    private static string Allow(JsonElement input) =>
        JsonSerializer.Serialize(new { behavior = "allow", updatedInput = input });

    private static string Deny(string message) =>
        JsonSerializer.Serialize(new { behavior = "deny", message });

    /// <summary>
    /// Title is a fixed phrase per known tool, and Subject is the one input field the user most
    /// needs to see; for an unknown tool, the whole raw input is the subject.
    /// </summary>
    private static (string Title, string Subject) Describe(string tool, JsonElement input) => tool switch
    {
        "Bash" or "PowerShell" => ("Quiere ejecutar un comando", Str(input, "command") ?? ""),
        "Write" => ("Quiere crear o reescribir un archivo", Str(input, "file_path") ?? ""),
        "Edit" or "MultiEdit" => ("Quiere editar un archivo", Str(input, "file_path") ?? ""),
        "NotebookEdit" => ("Quiere editar un cuaderno", Str(input, "notebook_path") ?? ""),
        "WebFetch" => ("Quiere abrir una web", Str(input, "url") ?? ""),
        "WebSearch" => ("Quiere buscar en la web", Str(input, "query") ?? ""),
        "AskUserQuestion" => ("Te pregunta", ""),
        _ => ($"Quiere usar {tool}", input.ValueKind == JsonValueKind.Undefined ? "" : input.GetRawText()),
    };

    /// <summary>
    /// Gives null unless the element is an object whose property is a JSON string, so a number or a
    /// missing field gives null and callers fall back to "".
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
}
