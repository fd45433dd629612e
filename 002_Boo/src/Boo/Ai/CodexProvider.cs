using System.Text.Json;
using Boo.Services;
namespace Boo.Ai;
// Adaptador de `codex exec --json`, hermano de ClaudeCodeProvider pero sobre el
// protocolo de Codex:
//
//   {"type":"thread.started","thread_id":"..."}
//   {"type":"item.started","item":{"type":"command_execution","command":"cmd /c ...","status":"in_progress"}}
//   {"type":"item.completed","item":{"type":"command_execution","command":"...","aggregated_output":"...","exit_code":0,"status":"completed"}}
//   {"type":"item.completed","item":{"type":"agent_message","text":"..."}}
//   {"type":"turn.completed","usage":{"input_tokens":0,"cached_input_tokens":0,"output_tokens":0}}
//   {"type":"turn.failed","error":{"message":"..."}}
//
// Leer campos distintos a los que el CLI real emite deja turnos sin respuesta
// ni error.
// Conversación multi-turno: `-c`/`-i`/`--add-dir` son opciones de `exec` y van
// antes de `resume`.
public sealed class CodexProvider : IAiProvider
{
    private string exe;
    private int booPort;
    /// <summary>
    /// Only set from thread.started. Null means the next turn starts a new conversation.
    /// </summary>
    private string? _threadId; // id de la conversación para reanudar con `exec resume`

    public CodexProvider(string exePath, int booPort = 5199)
    {
        exe = exePath;
        this.booPort = booPort;
    }

    public string Name => "Codex";
    public void ResetConversation() => _threadId = null;
    public string? SaveState() => _threadId;
    public void LoadState(string? state) => _threadId = string.IsNullOrWhiteSpace(state) ? null : state;
    public static string? Locate() => ProcessRunner.FindOnPath("codex");
    public async Task RunTurnAsync(TurnRequest req, IProgress<AgentEvent> events, CancellationToken ct)
    {
        var args = new List<string> { "exec", "--json", "--skip-git-repo-check" };
        args.AddRange(req.Mode switch
        {
            PermissionMode.ReadOnly => new[] { "--sandbox", "read-only" },
            PermissionMode.Full => new[] { "--dangerously-bypass-approvals-and-sandbox" },
            _ => new[] { "--full-auto" },
        });
        // `xhigh` y `max` se pasan como high.
        if (!string.IsNullOrEmpty(req.Effort))
        {
            args.Add("-c");
            // Example: "xhigh" becomes model_reasoning_effort=high. Other values pass through
            // unchanged.
            args.Add($"model_reasoning_effort={(req.Effort is "xhigh" or "max" ? "high" : req.Effort)}");
        }
        args.Add("-c");
        // The URL is wrapped in double quotes so the -c override reads it as a string value.
        args.Add($"mcp_servers.boo.url=\"{AgentInstructions.McpUrl(booPort)}\"");
        foreach (string dir in req.ExtraDirList)
        {
            args.Add("--add-dir");
            args.Add(dir);
        }
        foreach (string image in req.ImageList)
        {
            args.Add("-i");
            args.Add(image);
        }
        // Must come after every exec option, since options placed after resume are not taken as
        // exec options.
        if (_threadId is not null)
        {
            args.Add("resume");
            args.Add(_threadId);
        }
        args.Add("-"); // el prompt va por stdin
        bool gotAnything = false;
        // Local clock, used only for the elapsed seconds in the Done summary.
        DateTime started = DateTime.Now;
        long tokens = 0, tokensOut = 0, context = 0; // uso acumulado del turno
        var startedCommands = new HashSet<string>(); // ids de comando ya abiertos por item.started
        var (code, stderr) = await ProcessRunner.RunAsync(exe, args, req.WorkingDirectory, req.Prompt, line =>
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(line); }
            catch (System.Text.Json.JsonException) { return; } // línea no-JSON
            // Disposes the document on every early return in this callback.
            using var parsed = doc;
            JsonElement ev = parsed.RootElement;
            string type = ClaudeCodeProvider.Str(ev, "type") ?? "";
            if (type == "thread.started")
                _threadId = ClaudeCodeProvider.Str(ev, "thread_id") ?? _threadId;
            // No return here: the same event still goes through the checks below. It does not set
            // gotAnything.
            if (type is "error" or "turn.failed")
            {
                string? msg = ClaudeCodeProvider.Str(ev, "message") ?? (
                    ev.TryGetProperty("error", out JsonElement err) ? ClaudeCodeProvider.Str(err, "message") : null);
                events.Report(new ErrorEvent(msg ?? "Codex devolvió un error."));
            }
            // Los comandos se abren al empezar, para mostrarlos mientras corren.
            if (type == "item.started" && ev.TryGetProperty("item", out JsonElement startedItem))
            {
                string startedType = ClaudeCodeProvider.Str(startedItem, "type") ?? ClaudeCodeProvider.Str(startedItem, "item_type") ?? "";
                if (startedType == "command_execution")
                {
                    // Without an id a random one is used. The matching item.completed then draws a
                    // different random id, so it emits its own start event at 280.
                    string id = ClaudeCodeProvider.Str(startedItem, "id") ?? Guid.NewGuid().ToString("N");
                    startedCommands.Add(id);
                    events.Report(new CommandStartedEvent(id,
                        ClaudeCodeProvider.Str(startedItem, "command") ?? "", null, false));
                }
            }
            // Returns before gotAnything is set, so a run that only reports usage still gets the
            // exit-code error at 308.
            if (type == "turn.completed" && ev.TryGetProperty("usage", out JsonElement usage))
            {
                long cached = UsageGet(usage, "cached_input_tokens");
                // input_tokens incluye los tokens cacheados (que llegan también en
                // cached_input_tokens): restarlos da el input sin caché, nunca negativo.
                var u = new UsageEvent(null, Math.Max(0, UsageGet(usage, "input_tokens") - cached),
                    UsageGet(usage, "output_tokens"), cached, 0); // Codex no reporta caché que se cobre
                // Across turn.completed events, input counts only uncached tokens while output
                // adds up in full.
                tokens += u.Input;
                tokensOut += u.Output;
                // Example: input_tokens 1200 with cached 1000 gives Input 200, CacheRead 1000 and
                // context 1200.
                context = u.Input + u.CacheRead; // el último turno define el tamaño del contexto actual
                events.Report(u);
                return;
            }
            if (type != "item.completed" || !ev.TryGetProperty("item", out JsonElement item)) return;
            gotAnything = true;
            string itemType = ClaudeCodeProvider.Str(item, "type") ?? ClaudeCodeProvider.Str(item, "item_type") ?? "";
            // El comando aparece en actividad aunque no se hubiera visto su
            // CommandStartedEvent (caso de comandos que fallan nada más empezar).
            if (itemType == "command_execution")
            {
                string id = ClaudeCodeProvider.Str(item, "id") ?? Guid.NewGuid().ToString("N");
                // Remove is false for a command never opened by item.started, so the start event
                // is emitted here first.
                if (!startedCommands.Remove(id))
                    events.Report(new CommandStartedEvent(id,
                        ClaudeCodeProvider.Str(item, "command") ?? "", null, false));
                // A command counts as failed on a non-zero numeric exit_code or status "failed". A
                // missing exit_code alone is not a failure.
                bool failed = (item.TryGetProperty("exit_code", out JsonElement exit)
                        && exit.ValueKind == JsonValueKind.Number && exit.GetInt32() != 0)
                    || ClaudeCodeProvider.Str(item, "status") == "failed";
                events.Report(new CommandOutputEvent(id,
                    ClaudeCodeProvider.Str(item, "aggregated_output") ?? "", failed));
            }
            // A command_execution item has already produced its output event above; this adds the
            // activity line.
            switch (ClaudeCodeProvider.Str(item, "type") ?? ClaudeCodeProvider.Str(item, "item_type"))
            {
                case "agent_message" or "assistant_message":
                    if (ClaudeCodeProvider.Str(item, "text") is { Length: > 0 } text)
                        events.Report(new TextEvent(text.Trim()));
                    break;
                case "command_execution":
                    events.Report(new ActivityEvent("Ejecutó: " + ClaudeCodeProvider.FirstLine(ClaudeCodeProvider.Str(item, "command"))));
                    break;
                case "file_change":
                    if (item.TryGetProperty("changes", out JsonElement changes) && changes.ValueKind == JsonValueKind.Array)
                        foreach (JsonElement c in changes.EnumerateArray())
                            events.Report(new ActivityEvent("Editó " + ProcessRunner.Rel(ClaudeCodeProvider.Str(c, "path"), req.WorkingDirectory)));
                    break;
                case "mcp_tool_call":
                    events.Report(new ActivityEvent("Herramienta MCP: " + ClaudeCodeProvider.Str(item, "tool")));
                    break;
            }
        }, ct);
        // Only when no item.completed arrived. Otherwise a non-zero exit code is not reported.
        if (!gotAnything && code != 0)
            events.Report(new ErrorEvent($"Codex terminó con código {code}. {stderr}"));
        events.Report(new DoneEvent($"Codex · {(DateTime.Now - started).TotalSeconds:0} s"
            + (context + tokensOut > 0 ? " · " + ClaudeCodeProvider.TokenSummary(context, tokens, tokensOut) : "")));
    }
    /// <summary>Campo numérico del uso de Codex; 0 si no viene en el evento.</summary>
    private static long UsageGet(JsonElement usage, string name)
        => usage.TryGetProperty(name, out JsonElement n) && n.ValueKind == JsonValueKind.Number ? n.GetInt64() : 0;
}
