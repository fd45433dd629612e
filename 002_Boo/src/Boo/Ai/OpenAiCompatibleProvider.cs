/*
 * Runs one agent turn against an OpenAI-style chat endpoint, with the conversation held in
 * _messages as the only state carried between turns. RunTurnAsync appends the user message and
 * then loops. On each pass AskAsync posts the system prompt, a deep copy of the conversation and
 * the tool list, and the usage figures are added up. When the reply has no tool calls the loop
 * ends; otherwise RunToolAsync runs each call in order, and the assistant message and its tool
 * results are appended together. File tools pass every path through Resolve, which rejects
 * anything outside the working directory and the extra folders.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Boo.Models;
using Boo.Services;
using Boo.Workspace;

namespace Boo.Ai;

// Un modelo que habla la API de chat de OpenAI (Ollama, LM Studio, OpenRouter, OpenAI…).
// No hay CLI detrás: Boo hace de agente. Manda la conversación con unas pocas
// herramientas (listar, leer, escribir y editar archivos, explicar una decisión),
// las ejecuta él mismo cuando el modelo las pide y le devuelve el resultado, hasta
// que el modelo contesta con texto. No hay herramienta para ejecutar comandos.
// La conversación (mensajes user/assistant/tool, sin el de sistema) es el estado
// que se guarda; el mensaje de sistema se rehace en cada turno.
public sealed class OpenAiCompatibleProvider(string name, string baseUrl, string? apiKey, string model,
    ExplanationStore store, Func<AppSettings> settings) : IAiProvider
{
    private const int MaxRounds = 20;          // rondas de herramientas por turno
    private const int MaxFiles = 500;          // archivos por list_files
    private const int MaxRead = 100_000;       // caracteres por read_file
    // Un modelo local puede tardar minutos en contestar; lo corta el usuario con el token.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Chat messages that each carry a role, in order, and never the system message. A JsonNode may
    /// belong to only one parent, so SaveState and AskAsync send deep clones rather than the stored
    /// nodes.
    /// </summary>
    private readonly List<JsonObject> _messages = [];

    public string Name => name;
    public void ResetConversation() => _messages.Clear();
    /// <summary>
    /// Null for an empty conversation; otherwise a JSON array of cloned messages.
    /// </summary>
    public string? SaveState() => _messages.Count == 0 ? null : new JsonArray([.. _messages.Select(m => m.DeepClone())]).ToJsonString();
    public void LoadState(string? state)
    {
        _messages.Clear();
        if (string.IsNullOrWhiteSpace(state)) return;
        try
        {
            // All or nothing: the array loads only if every item is an object with a string role,
            // so [{"role":"user"},{"x":1}] leaves the conversation empty.
            if (JsonNode.Parse(state) is JsonArray items && items.All(m => m is JsonObject o && S(o["role"]) is not null))
                _messages.AddRange(items.Select(m => (JsonObject)m!.DeepClone()));
        }
        catch (JsonException) { } // estado guardado ilegible: se sigue sin él
    }

    public async Task RunTurnAsync(TurnRequest req, IProgress<AgentEvent> events, CancellationToken ct)
    {
        DateTime started = DateTime.Now;
        // context keeps the prompt size of the last round, fresh sums the uncached input of every
        // round, and written sums the output tokens.
        long context = 0, fresh = 0, written = 0;
        // Appended before the try block, so the prompt stays in the conversation even when the
        // request below fails.
        _messages.Add(new JsonObject
        {
            ["role"] = "user",
            // Con imágenes, el texto y cada imagen van como partes del mensaje.
            ["content"] = req.ImageList.Count == 0 ? req.Prompt : new JsonArray([new JsonObject { ["type"] = "text", ["text"] = req.Prompt },
                .. req.ImageList.Select(p => new JsonObject { ["type"] = "image_url", ["image_url"] = new JsonObject { ["url"] = Attachments.ToDataUri(p) } })]),
        });
        try
        {
            for (int round = 0; ; round++)
            {
                // After 20 calls to AskAsync that all asked for tools, the turn ends with an
                // error; the last tool results stay in the conversation.
                if (round == MaxRounds)
                {
                    events.Report(new ErrorEvent($"{Name} se paró tras {MaxRounds} rondas de herramientas sin dar una respuesta."));
                    break;
                }
                JsonNode root = await AskAsync(req, ct);
                if (root["usage"] is JsonObject usage)
                {
                    // With prompt 1200 and cached 1000, Input is 200; Math.Max keeps it at 0 if a
                    // server reports more cached tokens than prompt tokens, and N gives 0 for
                    // missing fields.
                    long prompt = N(usage["prompt_tokens"]), cached = N(usage["prompt_tokens_details"]?["cached_tokens"]);
                    var u = new UsageEvent(null!, Math.Max(0, prompt - cached), N(usage["completion_tokens"]), cached, 0);
                    // Overwritten instead of summed, because each prompt already contains the
                    // whole conversation so far.
                    context = prompt;
                    fresh += u.Input;
                    written += u.Output;
                    events.Report(u);
                }
                // The InvalidOperationException is turned into an ErrorEvent by the catch below.
                if (root["choices"] is not JsonArray { Count: > 0 } choices || choices[0]?["message"] is not JsonObject message)
                    throw new InvalidOperationException("la respuesta no trae ningún mensaje.");
                // Content may be null or missing when the model only calls tools.
                string content = (S(message["content"]) ?? "").Trim();
                if (content.Length > 0) events.Report(new TextEvent(content));
                // A reply without tool calls is the final answer: it is stored and the turn ends.
                if (message["tool_calls"] is not JsonArray { Count: > 0 } calls)
                {
                    _messages.Add(new JsonObject { ["role"] = "assistant", ["content"] = content });
                    break;
                }
                // La llamada y sus resultados entran juntos en la conversación: si el
                // turno se cancela a medias, no queda una llamada sin respuesta.
                var assistant = new JsonObject { ["role"] = "assistant", ["content"] = content, ["tool_calls"] = calls.DeepClone() };
                var added = new List<JsonObject> { assistant };
                for (int i = 0; i < calls.Count; i++)
                {
                    // Edits the clone held by the assistant message, so the stored call carries
                    // the same id as its tool result.
                    var call = (JsonObject)assistant["tool_calls"]![i]!;
                    // A call with no id gets one built from its position, for example call_2_0 for
                    // the first call in round 2, so the tool message can still refer to it.
                    string id = S(call["id"]) ?? $"call_{round}_{i}";
                    call["id"] = id;
                    // A missing tool name becomes "" and falls through to the unknown-tool reply.
                    string result = await RunToolAsync(S(call["function"]?["name"]) ?? "", call["function"]?["arguments"], req, events, ct);
                    added.Add(new JsonObject { ["role"] = "tool", ["tool_call_id"] = id, ["content"] = result });
                }
                _messages.AddRange(added);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException
            || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            // Also reached by the 10-minute HttpClient timeout, which arrives as
            // TaskCanceledException while ct is not cancelled. A user cancellation is not caught:
            // it propagates and no DoneEvent is reported.
            events.Report(new ErrorEvent($"No se pudo hablar con {Name} ({baseUrl}): {ex.Message}"));
        }
        // Whole seconds only, for example "Ollama · 12 s"; the token summary is added only when
        // some tokens were counted.
        events.Report(new DoneEvent($"{Name} · {(DateTime.Now - started).TotalSeconds:0} s"
            + (context + written > 0 ? " · " + ClaudeCodeProvider.TokenSummary(context, fresh, written) : "")));
    }

    /// <summary>Una petición a /chat/completions con toda la conversación; devuelve el JSON de la respuesta.</summary>
    private async Task<JsonNode> AskAsync(TurnRequest req, CancellationToken ct)
    {
        // Rebuilt every round with the system prompt first, so mode, folders and settings changes
        // apply from the next request on.
        var body = new JsonObject
        {
            ["model"] = model,
            ["messages"] = new JsonArray([new JsonObject { ["role"] = "system", ["content"] = SystemPrompt(req) },
                .. _messages.Select(m => m.DeepClone())]),
            ["tools"] = new JsonArray([.. Tools(req.Mode == PermissionMode.ReadOnly)]),
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + "/chat/completions")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        // No Authorization header is sent when the key is null or blank.
        if (!string.IsNullOrWhiteSpace(apiKey)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        using HttpResponseMessage resp = await Http.SendAsync(request, ct);
        // Read as text before parsing so it can be quoted in the error message.
        string text = await resp.Content.ReadAsStringAsync(ct);
        JsonNode? root = null;
        // An unparsable body is tolerated only on a failure status; on success the JsonException
        // reaches RunTurnAsync.
        try { root = JsonNode.Parse(text); } catch (JsonException) when (!resp.IsSuccessStatusCode) { }
        JsonNode? error = root is JsonObject o ? o["error"] : null;
        // An "error" member fails the call even with a 2xx status. A 401 with
        // {"error":{"message":"bad key"}} becomes "401 bad key"; with no message the first 300
        // characters of the body are used.
        if (!resp.IsSuccessStatusCode || error is not null)
            throw new HttpRequestException($"{(int)resp.StatusCode} {(error is JsonObject e ? S(e["message"]) : S(error))
                ?? (text.Length > 300 ? text[..300] + "…" : text)}".Trim());
        // root is null only when a successful body parses to JSON null.
        return root ?? throw new JsonException("respuesta vacía.");
    }

    /// <summary>
    /// The tool names listed follow the same read-only rule as Tools, so the prompt and the offered
    /// tools stay in step.
    /// </summary>
    private string SystemPrompt(TurnRequest req) => $"""
        Eres un asistente de programación dentro de Boo. Trabajas en el proyecto «{req.ProjectName}», carpeta {req.WorkingDirectory}{(req.ExtraDirList.Count > 0 ? " (y también " + string.Join(", ", req.ExtraDirList) + ")" : "")}.
        Solo lo tocas con tus herramientas: list_files, read_file{(req.Mode == PermissionMode.ReadOnly ? "" : ", write_file, edit_file")} (rutas relativas a esa carpeta) y explain_decision. No puedes ejecutar comandos.
        {(req.Mode == PermissionMode.ReadOnly ? "Modo solo lectura: no cambies archivos." : "Lee un archivo antes de editarlo; en edit_file, old_text tiene que aparecer una sola vez.")}
        De las herramientas de Boo que citan las normas de abajo solo tienes explain_decision (el proyecto lo pone Boo). Responde en español.

        {AgentInstructions.ForProject(req.ProjectName, settings())}
        """;

    /// <summary>
    /// write_file and edit_file are only offered outside read-only mode; RunToolAsync still refuses
    /// them if a model calls them anyway.
    /// </summary>
    private static IEnumerable<JsonObject> Tools(bool readOnly)
    {
        yield return Tool("list_files", "Lista los archivos del proyecto bajo una carpeta (sin bin, obj, node_modules…).", [], ("path", "Carpeta relativa; vacía = la raíz del proyecto."));
        yield return Tool("read_file", "Devuelve el texto de un archivo.", ["path"], ("path", "Ruta relativa del archivo."));
        if (!readOnly)
        {
            yield return Tool("write_file", "Crea un archivo o lo sobrescribe entero.", ["path", "content"], ("path", "Ruta relativa."), ("content", "Texto completo del archivo."));
            yield return Tool("edit_file", "Sustituye un fragmento que aparece exactamente una vez en el archivo.", ["path", "old_text", "new_text"],
                ("path", "Ruta relativa."), ("old_text", "Texto exacto a sustituir (único en el archivo)."), ("new_text", "Texto nuevo."));
        }
        // The schema requires title, category, decision, reasoning and layer, but RunToolAsync
        // only insists on title and reasoning and fills in defaults for the rest.
        yield return Tool("explain_decision", "Registra en Boo una decisión que acabas de tomar y, sobre todo, POR QUÉ.", ["title", "category", "decision", "reasoning", "layer"],
            ("title", "Título corto."), ("reasoning", "El porqué, concreto."), ("category", "arquitectura | codigo | datos | dependencia | seguridad | rendimiento | refactor | configuracion | otro"),
            ("layer", "frontend | backend | fullstack | infraestructura"), ("context", "La situación de antes."), ("decision", "Qué has hecho, en 1-3 frases."),
            ("alternatives", "Alternativas descartadas y por qué."), ("tradeoffs", "Costes o riesgos."), ("files", "Rutas de los archivos tocados."),
            ("codeSnippet", "Fragmento clave (máx. ~40 líneas)."), ("codeLanguage", "csharp, ts, sql…"));
    }

    /// <summary>
    /// Each property is typed as a string except files, which is an array of strings; required is
    /// listed apart from the properties.
    /// </summary>
    private static JsonObject Tool(string name, string description, string[] required, params (string Name, string Description)[] props) => new()
    {
        ["type"] = "function",
        ["function"] = new JsonObject
        {
            ["name"] = name,
            ["description"] = description,
            ["parameters"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject(props.Select(p => KeyValuePair.Create(p.Name, (JsonNode?)(p.Name == "files"
                    ? new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "string" }, ["description"] = p.Description }
                    : new JsonObject { ["type"] = "string", ["description"] = p.Description })))),
                ["required"] = new JsonArray([.. required.Select(r => (JsonNode)r)]),
            },
        },
    };

    /// <summary>Ejecuta una herramienta; cualquier fallo vuelve al modelo como texto.</summary>
    private async Task<string> RunToolAsync(string tool, JsonNode? rawArgs, TurnRequest req, IProgress<AgentEvent> events, CancellationToken ct)
    {
        try
        {
            // Los argumentos llegan como texto JSON (OpenAI) o ya como objeto (algunos servidores).
            var args = (rawArgs is JsonValue v && v.TryGetValue(out string? json) ? JsonNode.Parse(json) : rawArgs) as JsonObject ?? new JsonObject();
            // S accepts JSON strings only, so a number such as "path": 5 counts as missing.
            string Arg(string key) => S(args[key]) ?? throw new ArgumentException($"falta el argumento «{key}».");
            string Rel(string path) => ProcessRunner.Rel(path, req.WorkingDirectory);
            bool readOnly = req.Mode == PermissionMode.ReadOnly;
            switch (tool)
            {
                case "list_files":
                    // A missing or empty path lists the working directory.
                    string dir = Resolve(S(args["path"]) is { Length: > 0 } p ? p : ".", req);
                    if (!Directory.Exists(dir)) return $"No existe la carpeta {Rel(dir)}.";
                    // Takes one more than MaxFiles to learn whether more exist without walking
                    // them all: with 501 files, 500 are shown plus the note.
                    var files = ProjectFiles.Enumerate(dir).Take(MaxFiles + 1).Select(Rel).ToList();
                    events.Report(new ActivityEvent("Miró los archivos de " + Rel(dir)));
                    return files.Count == 0 ? "La carpeta no tiene archivos."
                        : string.Join('\n', files.Take(MaxFiles)) + (files.Count > MaxFiles ? $"\n[… hay más; solo se muestran {MaxFiles}]" : "");
                case "read_file":
                    string read = Resolve(Arg("path"), req);
                    // Resolve throws for paths outside the allowed folders, and a missing file
                    // throws FileNotFoundException; the catch below returns both to the model as
                    // text.
                    byte[] bytes = await File.ReadAllBytesAsync(read, ct);
                    events.Report(new ActivityEvent("Leyó " + Rel(read)));
                    if (ProjectFiles.LooksBinary(bytes)) return $"{Rel(read)} es un archivo binario; no se puede leer como texto.";
                    // The BOM is removed; a 150,000-character file comes back as its first 100,000
                    // characters and the note.
                    string text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
                    return text.Length <= MaxRead ? text
                        : text[..MaxRead] + $"\n[… cortado: el archivo tiene {text.Length} caracteres y solo se muestran los primeros {MaxRead}]";
                // The when guard sends read-only calls on to the refusal case below.
                case "write_file" when !readOnly:
                    string target = Resolve(Arg("path"), req);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // Replaces the whole file, written as UTF-8 without a BOM.
                    await File.WriteAllTextAsync(target, Arg("content"), new UTF8Encoding(false), ct);
                    events.Report(new ActivityEvent("Escribió " + Rel(target)));
                    return $"Escrito {Rel(target)}.";
                case "edit_file" when !readOnly:
                    string edit = Resolve(Arg("path"), req);
                    byte[] raw = await File.ReadAllBytesAsync(edit, ct);
                    // Un archivo que no es UTF-8 (Windows-1252…) se lee y se escribe byte a byte: lo demás queda igual.
                    Encoding encoding = System.Text.Unicode.Utf8.IsValid(raw) ? new UTF8Encoding(false) : Encoding.Latin1;
                    string original = encoding.GetString(raw), oldText = Arg("old_text"), newText = Arg("new_text");
                    // Also needed by Count, whose search never moves forward on an empty pattern.
                    if (oldText.Length == 0) return "old_text está vacío; no se cambió nada.";
                    // Los modelos suelen escribir \n aunque el archivo use \r\n.
                    if (Count(original, oldText) == 0 && original.Contains("\r\n") && !oldText.Contains('\r'))
                        (oldText, newText) = (oldText.Replace("\n", "\r\n"), newText.Replace("\r\n", "\n").Replace("\n", "\r\n"));
                    int count = Count(original, oldText);
                    if (count != 1)
                        return count == 0 ? $"old_text no aparece en {Rel(edit)}; no se cambió nada."
                            : $"old_text aparece {count} veces en {Rel(edit)}; añade contexto para que sea único. No se cambió nada.";
                    // Only one match exists at this point, so the splice replaces exactly that
                    // occurrence and writes it back in the encoding it was read with.
                    int at = original.IndexOf(oldText, StringComparison.Ordinal);
                    await File.WriteAllTextAsync(edit, original[..at] + newText + original[(at + oldText.Length)..], encoding, ct);
                    events.Report(new ActivityEvent("Editó " + Rel(edit)));
                    return $"Editado {Rel(edit)}.";
                // Reached only in read-only mode, because the guarded cases above take these tools
                // otherwise.
                case "write_file" or "edit_file":
                    return "Modo solo lectura: no se pueden cambiar archivos.";
                case "explain_decision":
                    // Category falls back to "otro", files keeps only string items, and the
                    // provider's Name is recorded as the agent.
                    var input = new ExplanationInput(req.ProjectName, Arg("title"), S(args["category"]) ?? "otro",
                        S(args["context"]) ?? "", S(args["decision"]) ?? "", Arg("reasoning"), S(args["alternatives"]), S(args["tradeoffs"]),
                        args["files"] is JsonArray list ? [.. list.Select(S).OfType<string>()] : null,
                        S(args["codeSnippet"]), S(args["codeLanguage"]), Name, S(args["layer"]));
                    await store.AddAsync(Explanation.Create(input, null));
                    events.Report(new ActivityEvent("Explicó en Boo: " + input.Title));
                    return "Explicación registrada.";
                default:
                    return $"No existe la herramienta «{tool}». Tienes: list_files, read_file, write_file, edit_file, explain_decision.";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or JsonException or InvalidOperationException)
        {
            // Listed failures go back to the model as text so the loop continues;
            // OperationCanceledException is not among them and ends the turn.
            return "Error: " + ex.Message;
        }
    }

    /// <summary>La ruta completa, si queda dentro de la carpeta del proyecto o de una carpeta añadida.</summary>
    private static string Resolve(string path, TurnRequest req)
    {
        // A relative path is taken from the working directory; an absolute path is kept as given
        // and must still fall inside an allowed folder.
        string full = Path.GetFullPath(path, req.WorkingDirectory);
        // The working directory is checked first, then each extra folder; "../other/x" is accepted
        // only if that folder is one of the extras.
        return req.ExtraDirList.Prepend(req.WorkingDirectory).Any(root => Inside(full, Path.GetFullPath(root))) ? full
            : throw new UnauthorizedAccessException($"«{path}» queda fuera de la carpeta del proyecto; no se puede usar.");
    }

    private static bool Inside(string full, string root)
    {
        string rel = Path.GetRelativePath(root, full);
        // With root C:\p, C:\p\src gives "src" and is inside; C:\pq gives "..\pq" and is outside;
        // a path on another drive comes back rooted and is outside. A name such as "..cfg" still
        // counts as inside.
        return rel == "." || !(rel == ".." || rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathRooted(rel));
    }

    private static int Count(string text, string part)
    {
        int n = 0;
        // Counts matches that do not overlap, because the search resumes after each match: "aaaa"
        // contains "aa" twice.
        for (int at = text.IndexOf(part, StringComparison.Ordinal); at >= 0; at = text.IndexOf(part, at + part.Length, StringComparison.Ordinal)) n++;
        return n;
    }

    /// <summary>
    /// Null for anything but a JSON string value, including numbers, objects and null.
    /// </summary>
    private static string? S(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    /// <summary>
    /// 0 when the node is missing or does not hold an integer.
    /// </summary>
    private static long N(JsonNode? n) => n is JsonValue v && v.TryGetValue(out long l) ? l : 0;
}
