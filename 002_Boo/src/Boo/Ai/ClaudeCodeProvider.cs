using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace Boo.Ai;

/// <summary>
/// Drives the Claude Code binary with `--input-format stream-json`: one process per
/// session, turns sent as stdin lines, events read from stdout. That is what lets a
/// message typed while the agent is still working go in as a *live* message — the answer
/// comes back on this same turn.
/// </summary>
public sealed class ClaudeCodeProvider(string exePath, int booPort = 5199) : IAiProvider
{
    string exe = exePath;
    int port = booPort;
    string? _sessionId;

    // The turn in flight, and what this provider sent for it in order.
    Channel<string>? _live;
    readonly ConcurrentQueue<string> _liveSent = new();

    public string Name => "Claude Code";
    /// <summary>
    /// Without a session id the next turn omits --resume and starts a new conversation.
    /// </summary>
    public void ResetConversation() => _sessionId = null;

    public string? SaveState() => _sessionId;
    /// <summary>
    /// A blank state is treated as no session, so the next turn starts without --resume.
    /// </summary>
    public void LoadState(string? state) => _sessionId = string.IsNullOrWhiteSpace(state) ? null : state;

    public static string? Locate()
    {
        if (ProcessRunner.FindOnPath("claude") is { } pathExe) return pathExe;

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var candidates = new List<string> { Path.Combine(home, ".local", "bin", "claude.exe") };

        foreach (var host in new[] { ".cursor", ".windsurf" })
        {
            var exts = Path.Combine(home, host, "extensions");
            if (!Directory.Exists(exts)) continue;
            candidates.AddRange(Directory.GetDirectories(exts, "anthropic.claude-code-*")
                .OrderByDescending(d => ParseVersion(Path.GetFileName(d)))
                .Select(d => Path.Combine(d, "resources", "native-binary", "claude.exe")));
        }

        // Order of precedence: PATH, then ~/.local/bin, then each editor's extensions newest
        // first, with .cursor before .windsurf.
        return candidates.FirstOrDefault(File.Exists);
    }

    static Version ParseVersion(string folder)
    {
        // "anthropic.claude-code-2.0.1-win32-x64" gives "2.0.1". A folder that does not parse
        // becomes 0.0 and sorts last.
        var tail = folder.Replace("anthropic.claude-code-", "").Split('-')[0];
        return Version.TryParse(tail, out var v) ? v : new Version(0, 0);
    }

    public bool SupportsLiveMessages => true;

    public bool SendLive(string text)
    {
        var ch = _live;
        if (ch == null) return false;
        // Queued before the write so the replayed copy, even if it comes back at once, finds this
        // text at the head. On an unbounded channel TryWrite fails only once the writer is
        // completed, and then the entry is taken back out.
        _liveSent.Enqueue(text.Trim());
        if (ch.Writer.TryWrite(UserLine(text))) return true;
        _liveSent.TryDequeue(out _);
        return false;
    }

    static string UserLine(string text) =>
        JsonSerializer.Serialize(new
        {
            type = "user",
            message = new { role = "user", content = new object[] { new { type = "text", text } } },
        }) + "\n";

    // Env for additional directories. Claude Code only reads CLAUDE.md files under those
    // directories when this flag is on.
    internal static IReadOnlyDictionary<string, string>? AdditionalDirsEnv(TurnRequest req) =>
        req.ExtraDirList.Count == 0 ? null
            : new Dictionary<string, string> { ["CLAUDE_CODE_ADDITIONAL_DIRECTORIES_CLAUDE_MD"] = "1" };

    public async Task RunTurnAsync(TurnRequest req, IProgress<AgentEvent> events, CancellationToken ct)
    {
        var args = new List<string>
        {
            "-p", "--output-format", "stream-json", "--verbose",
            "--input-format", "stream-json", "--replay-user-messages",
            "--permission-mode",
            req.Mode switch
            {
                PermissionMode.ReadOnly => "plan",
                PermissionMode.Full => "bypassPermissions",
                _ => "acceptEdits",
            },
        };

        // Resumes the conversation Claude Code keeps on disk.
        if (_sessionId != null) { args.Add("--resume"); args.Add(_sessionId); }
        if (!string.IsNullOrEmpty(req.Model)) { args.Add("--model"); args.Add(req.Model); }
        if (!string.IsNullOrEmpty(req.Effort)) { args.Add("--effort"); args.Add(req.Effort); }
        foreach (var d in req.ExtraDirList) { args.Add("--add-dir"); args.Add(d); }

        // Boo's own tools reach Claude Code through MCP.
        args.Add("--mcp-config");
        args.Add(new System.Text.Json.Nodes.JsonObject
        {
            ["mcpServers"] = new System.Text.Json.Nodes.JsonObject
            {
                ["boo"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["type"] = "http",
                    ["url"] = Services.AgentInstructions.McpUrl(port),
                },
            },
        }.ToJsonString());

        // Boo's tools are allowed up front, so they don't sit behind a permission prompt.
        args.Add("--allowedTools");
        args.Add(string.Join(",", Server.BrowserTools.Names.Select(t => "mcp__boo__" + t)));

        // Only Safe mode sends approvals to Boo. The other modes rely on the --permission-mode
        // value chosen above.
        if (req.Mode == PermissionMode.Safe)
        {
            // Routes every action that needs approval to Boo's own dialog — a real card to
            // approve — instead of Claude Code asking at its terminal, which nobody watches.
            args.Add("--permission-prompt-tool");
            args.Add("mcp__boo__approve_permission");
        }

        var prompt = req.Prompt;
        if (req.ImageList.Count > 0)
        {
            // The attachments folder is added so the binary can open the images the prompt note
            // refers to.
            args.Add("--add-dir");
            args.Add(Services.Attachments.Dir);
            prompt += Services.Attachments.PromptNote(req.ImageList);
        }

        var gotResult = false;
        var lastWasResult = false;
        var commandIds = new HashSet<string>();
        var started = DateTime.Now;

        // The Agent tool's runs, by id — so their activity and output are routed to that
        // subagent's block and the conversation shows them nested.
        var subagentIds = new HashSet<string>();

        // A message can come by more than once with the same id — counting it again
        // would exaggerate the usage.
        var countedMessages = new HashSet<string>();
        // These totals add up every counted message, subagent messages included.
        long tokIn = 0, tokOut = 0, tokCacheRead = 0, tokCacheWrite = 0;

        // Prompt weight = input + cache reads + cache writes — each is a portion of what is
        // sent. Kept on the last message, not summed, because each message repeats all of it.
        long context = 0;

        // A fresh channel per turn. SendLive reaches it through _live, and the delayed check
        // compares against it to tell whether a newer turn has taken over.
        var live = _live = Channel.CreateUnbounded<string>();

        // When the last line was read, so a run that has gone quiet can be told apart and
        // a message nobody is still waiting for given up rather than left queued.
        long lastLine = DateTime.Now.Ticks;
        // Entries left from an earlier turn are dropped so they cannot match this turn's echoes.
        _liveSent.Clear();

        void Line(string line)
        {
            // Written with Interlocked because the delayed check after a result reads it from
            // another thread. It is updated before parsing, so a line that is not JSON still
            // counts as activity.
            Interlocked.Exchange(ref lastLine, DateTime.Now.Ticks);
            JsonDocument doc;
            try { doc = JsonDocument.Parse(line); }
            catch (JsonException) { return; }
            using var parsed = doc;
            var root = parsed.RootElement;
            var type = Str(root, "type");
            // Set on every line, so anything printed after a result clears it again.
            lastWasResult = type == "result";

            switch (type)
            {
                case "system" when Str(root, "subtype") == "init":
                    // Keeps the previous id when init carries none.
                    _sessionId = Str(root, "session_id") ?? _sessionId;
                    if (root.TryGetProperty("slash_commands", out var sc) && sc.ValueKind == JsonValueKind.Array)
                    {
                        var commands = sc.EnumerateArray().Select(c => c.GetString()).OfType<string>();
                        var skills = root.TryGetProperty("skills", out var sk) && sk.ValueKind == JsonValueKind.Array
                            ? sk.EnumerateArray().Select(s => s.ValueKind == JsonValueKind.String ? s.GetString() : Str(s, "name")).OfType<string>()
                            : [];
                        SlashCommands.UpdateClaude(commands, skills);
                    }
                    break;

                // A /compact, run by hand or on its own as the prompt got long.
                case "system" when Str(root, "subtype") == "compact_boundary":
                    // Without compact_metadata the fields are read from the root itself.
                    var meta = root.TryGetProperty("compact_metadata", out var cm) ? cm : root;
                    // Anything other than "manual", including a missing trigger, is reported as
                    // automatic.
                    events.Report(new CompactedEvent(Str(meta, "trigger") != "manual",
                        Num("pre_tokens", meta), Num("post_tokens", meta)));
                    break;

                case "assistant"
                    when root.TryGetProperty("message", out var msg) && msg.TryGetProperty("content", out var content):
                {
                    // Present only on messages from the Agent tool's own run — the
                    // subagent's conversation is told apart because it carries this.
                    var parent = Str(root, "parent_tool_use_id");

                    if (msg.TryGetProperty("usage", out var u))
                    {
                        var msgId = Str(msg, "id");
                        // Messages without an id are always counted, since there is nothing to
                        // de-duplicate them by.
                        if (msgId == null || countedMessages.Add(msgId))
                        {
                            var usage = new UsageEvent(parent,
                                Num("input_tokens", u), Num("output_tokens", u),
                                Num("cache_read_input_tokens", u), Num("cache_creation_input_tokens", u));
                            tokIn += usage.Input; tokOut += usage.Output; tokCacheRead += usage.CacheRead; tokCacheWrite += usage.CacheWrite;
                            // Only top-level messages set the context. For example, 1200 input +
                            // 30000 cache read + 500 cache write gives 31700.
                            if (parent == null) context = usage.Input + usage.CacheRead + usage.CacheWrite;
                            events.Report(usage);
                        }
                    }

                    foreach (var block in content.EnumerateArray())
                        if (parent != null) ReportSubagent(parent, block);
                        else ReportBlock(block);
                    break;
                }

                case "user":
                {
                    // Tool results from subagent runs carry parent_tool_use_id and always go to
                    // ReportResults.
                    if (Str(root, "parent_tool_use_id") == null && ReplayedText(root) is { } said)
                    {
                        // Own message coming back — but a *tool result* is also a user
                        // message here, so only one that is all text counts.
                        if (_liveSent.TryPeek(out var head) && Same(head, said))
                        {
                            _liveSent.TryDequeue(out _);
                            events.Report(new LiveMessageReadEvent(said));
                        }
                        // A top-level message that is all text never reaches ReportResults,
                        // whether or not it matched.
                        break;
                    }

                    ReportResults(Str(root, "parent_tool_use_id"), root);
                    break;
                }

                case "result":
                    gotResult = true;
                    if (root.TryGetProperty("modelUsage", out var mu) && mu.ValueKind == JsonValueKind.Object)
                    {
                        // The Agent tool's subagent keeps its own window — take the largest.
                        long window = 0;
                        foreach (var p in mu.EnumerateObject())
                            if (p.Value.TryGetProperty("contextWindow", out var w) && w.ValueKind == JsonValueKind.Number)
                                window = Math.Max(window, w.GetInt64());
                        if (window > 0) events.Report(new ContextWindowEvent(window));
                    }
                    // Ends the turn only when nothing said is still unanswered — a
                    // result with a message in flight means the run was not done with it.
                    if (_liveSent.IsEmpty)
                        live.Writer.TryComplete();
                    else
                    {
                        // Or when nothing is coming at all — the run can finish and close
                        // without ever reading a message that went in behind its answer,
                        // and nothing here would hear of it again.
                        var seen = Interlocked.Read(in lastLine);
                        // Twenty seconds with no new line after a result that left live messages
                        // unanswered ends the turn and drops them. The timestamp is captured now
                        // and compared when the delay runs out.
                        _ = Task.Delay(TimeSpan.FromSeconds(20)).ContinueWith(_ =>
                        {
                            // A later line means the run is still talking, so this check leaves
                            // the turn to it.
                            if (Interlocked.Read(in lastLine) != seen || _live != live) return;   // or a new turn owns the queue now
                            _liveSent.Clear();
                            live.Writer.TryComplete();
                        });
                    }
                    _sessionId = Str(root, "session_id") ?? _sessionId;
                    // Only a literal true counts as an error. The result text is used as the
                    // message when it is a string.
                    if (root.TryGetProperty("is_error", out var ie) && ie.ValueKind == JsonValueKind.True)
                        events.Report(new ErrorEvent(Str(root, "result") ?? "Claude Code terminó con error."));
                    break;
            }
        }

        // The run has answered everything once its last line was a result and no live
        // message is still waiting to be read.
        bool AnsweredEnough() => lastWasResult && _liveSent.IsEmpty;

        void ReportBlock(JsonElement b)
        {
            switch (Str(b, "type"))
            {
                case "text":
                    if (Str(b, "text") is { Length: > 0 } txt)
                        events.Report(new TextEvent(txt.Trim()));
                    break;

                case "tool_use":
                {
                    var name = Str(b, "name") ?? "herramienta";
                    // A default element has kind Undefined, which Str treats as missing.
                    var input = b.TryGetProperty("input", out var i) ? i : default;
                    events.Report(new ActivityEvent(Describe(name, input, req.WorkingDirectory)));

                    if (name is "Task" or "Agent")
                    {
                        var runId = Str(b, "id");
                        if (runId != null)
                        {
                            subagentIds.Add(runId);
                            events.Report(new SubagentStartedEvent(runId,
                                Str(input, "description") ?? "Subagente",
                                Str(input, "prompt") ?? "", Str(input, "subagent_type")));
                        }
                    }

                    // Each command id is remembered so its tool result can be routed to the
                    // command's card.
                    if (Str(b, "id") is { } cid && name is "Bash" or "PowerShell" or "BashOutput")
                    {
                        commandIds.Add(cid);
                        var command = name == "BashOutput"
                            ? "(mirando lo que escribe el proceso en segundo plano " +
                              $"{Str(input, "bash_id") ?? Str(input, "shell_id")})"
                            : Str(input, "command") ?? "";
                        // The input can be a default element when absent, and TryGetProperty on a
                        // non-object throws, so the kind is checked first.
                        var background = input.ValueKind == JsonValueKind.Object
                                         && input.TryGetProperty("run_in_background", out var bg)
                                         && bg.ValueKind == JsonValueKind.True;
                        events.Report(new CommandStartedEvent(cid, command, Str(input, "description"), background));
                    }
                    break;
                }
            }
        }

        // A message from inside the Agent tool's own run — its text and activity go to
        // that subagent's block in the conversation.
        void ReportSubagent(string parentId, JsonElement b)
        {
            switch (Str(b, "type"))
            {
                case "text" when Str(b, "text") is { Length: > 0 } txt:
                    events.Report(new SubagentActivityEvent(parentId, txt.Trim(), IsText: true));
                    break;

                case "tool_use":
                {
                    var name = Str(b, "name") ?? "herramienta";
                    var input = b.TryGetProperty("input", out var i) ? i : default;
                    events.Report(new SubagentActivityEvent(parentId, Describe(name, input, req.WorkingDirectory), IsText: false));

                    if (Str(b, "id") is { } cid && name is "Bash" or "PowerShell")
                    {
                        commandIds.Add(cid);
                        events.Report(new CommandStartedEvent(cid, Str(input, "command") ?? "",
                            Str(input, "description"), false));
                    }
                    break;
                }
            }
        }

        // Tool results sent back to the model — a subagent's final report closes its
        // block, a failure is noted, and a command's output goes to its card.
        void ReportResults(string? parentId, JsonElement root)
        {
            if (!root.TryGetProperty("message", out var m) || !m.TryGetProperty("content", out var blocks)
                || blocks.ValueKind != JsonValueKind.Array) return;

            foreach (var b in blocks.EnumerateArray())
            {
                if (Str(b, "type") != "tool_result") continue;
                var err = b.TryGetProperty("is_error", out var e) && e.ValueKind == JsonValueKind.True;
                var tid = Str(b, "tool_use_id");

                // Remove makes a second result for the same id count as an ordinary one. The
                // subagent's done event is reported only once.
                if (tid != null && subagentIds.Remove(tid))
                    events.Report(new SubagentDoneEvent(tid, ToolResultText(b), err));
                else if (err)
                {
                    var failed = "↳ falló: " + FirstLine(ToolResultText(b));
                    if (parentId == null) events.Report(new ActivityEvent("  " + failed));
                    else events.Report(new SubagentActivityEvent(parentId, failed, IsText: false));
                }

                // Checked separately from the branch above, so a failed command both notes the
                // failure and sends its output to its card.
                if (tid != null && commandIds.Remove(tid))
                    events.Report(new CommandOutputEvent(tid, ToolResultText(b), err));
            }
        }

        // The first stdin line carries the prompt. The live channel's reader and AnsweredEnough
        // are handed over with it.
        var (code, error) = await ProcessRunner.RunAsync(exe, args, req.WorkingDirectory,
            UserLine(prompt), Line, ct, AnsweredEnough, live.Reader, AdditionalDirsEnv(req));
        // Completing the writer makes any late TryWrite fail. Clearing _live makes SendLive return
        // false straight away.
        live.Writer.TryComplete();
        _live = null;

        // Success is decided by whether a result line arrived, not by the exit code. Fresh tokens
        // are input plus cache writes.
        if (gotResult)
            events.Report(new DoneEvent($"Claude Code · {(DateTime.Now - started).TotalSeconds:0} s" +
                (context + tokOut > 0 ? " · " + TokenSummary(context, tokIn + tokCacheWrite, tokOut) : "")));
        else
            events.Report(new ErrorEvent($"Claude Code terminó sin respuesta (código {code}). " +
                (error.Length > 0 ? error : "¿Has iniciado sesión? Pulsa «Agentes…» → Claude Code → «Iniciar sesión».")));
    }

    // The text blocks of a message Claude Code read back from its stream — none at all if
    // any of its blocks is a tool result, which is Claude Code's business, not a message.
    static string? ReplayedText(JsonElement root)
    {
        if (!root.TryGetProperty("message", out var msg) || !msg.TryGetProperty("content", out var content)) return null;
        // Plain string content is taken whole as the replayed text.
        if (content.ValueKind == JsonValueKind.String) return content.GetString();
        if (content.ValueKind != JsonValueKind.Array) return null;
        var sb = new StringBuilder();
        foreach (var b in content.EnumerateArray())
        {
            var type = Str(b, "type");
            if (type == "tool_result") return null;
            if (type == "text") sb.Append(Str(b, "text"));
        }
        // All-text content with no text at all returns null, so the message goes on to
        // ReportResults.
        return sb.Length > 0 ? sb.ToString() : null;
    }

    // Whether a message Claude Code read back is one Boo sent: the same words, or
    // starting with them when Claude Code fed more than one of them in at once.
    static bool Same(string sent, string said) =>
        string.Equals(sent.Trim(), said.Trim(), StringComparison.Ordinal)
        || said.Trim().StartsWith(sent.Trim(), StringComparison.Ordinal);

    // Prompt weight (what each turn resends — input, cache reads and cache writes are
    // portions of it) and cost (fresh input + cache writes, paid full-price every time;
    // cache reads are the discounted part).
    internal static string TokenSummary(long context, long fresh, long written) =>
        (context > 0 ? "contexto " + Tokens(context) + " · " : "") +
        Tokens(fresh) + " nuevos · " + Tokens(written) + " escritos";

    /// <summary>
    /// 999 → "999", 1500 → "1.5 k", 2345678 → "2.35 M". 999999 shows as "1000 k". The decimal
    /// separator follows the current culture.
    /// </summary>
    internal static string Tokens(long n) => n < 1_000_000
        ? (n < 1_000 ? n.ToString() : $"{n / 1000d:0.#} k") : $"{n / 1_000_000d:0.##} M";

    static string Describe(string tool, JsonElement input, string root)
    {
        string? P(string name) => ProcessRunner.Rel(Str(input, name), root);
        return tool switch
        {
            "Read" => "Leyó " + P("file_path"),
            "Edit" or "MultiEdit" => "Editó " + P("file_path"),
            "Write" => "Escribió " + P("file_path"),
            "NotebookEdit" => "Editó " + P("notebook_path"),
            "Bash" or "PowerShell" => "Ejecutó: " + FirstLine(Str(input, "command")),
            "Grep" => "Buscó «" + Str(input, "pattern") + "»",
            "Glob" => "Buscó archivos " + Str(input, "pattern"),
            "WebFetch" => "Consultó " + Str(input, "url"),
            "WebSearch" => "Buscó en la web «" + Str(input, "query") + "»",
            "TodoWrite" => "Actualizó su lista de tareas",
            "Task" or "Agent" => "Lanzó un subagente: " + Str(input, "description"),
            _ when tool.StartsWith("mcp__boo__", StringComparison.Ordinal) =>
                tool == "mcp__boo__explain_decision"
                    ? "Explicó en Boo: " + Str(input, "title")
                    : "Boo: " + tool[10..],
            _ => tool,
        };
    }

    static string ToolResultText(JsonElement b)
    {
        if (!b.TryGetProperty("content", out var c)) return "";
        if (c.ValueKind == JsonValueKind.String) return c.GetString() ?? "";
        if (c.ValueKind == JsonValueKind.Array)
            foreach (var part in c.EnumerateArray())
                if (Str(part, "text") is { } t) return t;
        return "";
    }

    /// <summary>
    /// Returns null for non-objects and non-string values, so callers can pass default or missing
    /// elements.
    /// </summary>
    internal static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    internal static string FirstLine(string? s)
    {
        s = (s ?? "").Trim();
        var n = s.IndexOfAny(['\r', '\n']);
        var line = n >= 0 ? s[..n] + " …" : s;
        // Capped at 140 characters. A multi-line text gets " …" after its first line before the
        // cap is applied.
        return line.Length <= 140 ? line : line[..140] + "…";
    }

    static long Num(string n, JsonElement usage) =>
        usage.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;
}
