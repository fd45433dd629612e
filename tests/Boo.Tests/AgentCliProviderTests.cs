/*
 * Runs the Claude Code and Codex providers against fake CLIs: Python scripts that append each
 * launch's arguments to a log and print scripted JSON events chosen by the prompt text. Each test
 * checks the events a turn reports and the flags each launch received. TurnEvents gathers what a
 * provider reports through IProgress and can act mid-turn, while FakeAgentCli.Calls reads the
 * logged arguments back in launch order. Resuming is checked by passing one provider's SaveState
 * into a fresh provider's LoadState. The catalog test puts scripts on the PATH and configures
 * agents and endpoints, then checks which menu entries appear and in what order.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Boo.Ai;
using Boo.Services;

namespace Boo.Tests;

/// <summary>Un CLI de agente falso: un script en su propia carpeta que apunta sus argumentos en args.jsonl.</summary>
internal sealed class FakeAgentCli
{
    /// <summary>
    /// Each instance gets its own temporary folder, so the args.jsonl log of one fake never mixes
    /// with another's.
    /// </summary>
    public string Dir { get; } = Temp.Folder();
    public string Exe { get; }

    public FakeAgentCli(string name, string body)
    {
        Exe = Path.Combine(Dir, name);
        // Line endings are forced to LF so the shebang line is not read with a trailing carriage
        // return.
        File.WriteAllText(Exe, body.ReplaceLineEndings("\n"));
        // The owner read, write and execute bits let the script be launched directly by path.
        File.SetUnixFileMode(Exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>Los argumentos de cada vez que se lanzó, en orden.</summary>
    public List<List<string>> Calls => File.ReadAllLines(Path.Combine(Dir, "args.jsonl"))
        .Select(l => JsonSerializer.Deserialize<List<string>>(l)!).ToList();

    /// <summary>
    /// Every script starts with this header: it appends argv without the program name as one JSON
    /// array per line next to the script, and gives `out` for printing one flushed JSON event per
    /// line.
    /// </summary>
    public const string Header = """
        #!/usr/bin/python3
        import sys, os, json
        with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "args.jsonl"), "a") as f:
            f.write(json.dumps(sys.argv[1:]) + "\n")
        def out(o): print(json.dumps(o), flush=True)

        """;
}

/// <summary>Recoge los eventos de un turno; el callback deja actuar en mitad del turno.</summary>
internal sealed class TurnEvents(Action<AgentEvent>? on = null) : IProgress<AgentEvent>
{
    /// <summary>
    /// Events are kept in arrival order, so tests can check that the last one is the DoneEvent.
    /// </summary>
    public List<AgentEvent> All { get; } = [];
    /// <summary>
    /// The callback runs after the event is stored and inside Report, which lets a test call back
    /// into the provider while the turn is still running.
    /// </summary>
    public void Report(AgentEvent value) { All.Add(value); on?.Invoke(value); }
    public IEnumerable<T> Of<T>() => All.OfType<T>();
}

/// <summary>El proveedor de Claude Code por su protocolo stream-json, con un `claude` falso que contesta cada mensaje.</summary>
public sealed class ClaudeCodeProviderTests
{
    // Cada línea de usuario se devuelve (--replay-user-messages) y se contesta según su texto.
    const string Script = FakeAgentCli.Header + """
        def said(m): return "".join(b.get("text", "") for b in m["message"]["content"])
        out({"type": "system", "subtype": "init", "session_id": "sess-1",
             "slash_commands": ["compact", "comando-falso", "__interno", "rename"], "skills": []})
        n = 0
        for line in iter(sys.stdin.readline, ""):
            text = said(json.loads(line)); n += 1
            out({"type": "user", "message": {"role": "user", "content": [{"type": "text", "text": text}]}})
            if text == "sin respuesta":
                sys.stderr.write("no hay sesión\n"); sys.exit(2)
            if text == "falla":
                out({"type": "result", "is_error": True, "result": "Límite alcanzado", "session_id": "sess-1"}); continue
            out({"type": "assistant", "message": {"id": "m%d" % n, "content": [
                {"type": "text", "text": "Respuesta a: " + text},
                {"type": "tool_use", "id": "t%d" % n, "name": "Read", "input": {"file_path": os.path.join(os.getcwd(), "src", "a.cs")}}],
                "usage": {"input_tokens": 10, "output_tokens": 5, "cache_read_input_tokens": 100}}})
            out({"type": "user", "message": {"content": [{"type": "tool_result", "tool_use_id": "t%d" % n, "content": "class A {}"}]}})
            out({"type": "result", "session_id": "sess-1", "usage": {"output_tokens": 5}})
        """;

    /// <summary>
    /// Each test builds a new fake, so Calls[0] is always the first launch made in that test.
    /// </summary>
    readonly FakeAgentCli _cli = new("claude", Script);

    async Task<TurnEvents> Turn(ClaudeCodeProvider p, string prompt, PermissionMode mode = PermissionMode.Edit,
        string? model = null, string? effort = null, Action<AgentEvent>? on = null)
    {
        var events = new TurnEvents(on);
        // Every turn runs in a new temporary folder, and the fake builds its tool paths from that
        // working directory.
        await p.RunTurnAsync(new TurnRequest(Temp.Folder(), "p", prompt, mode, Model: model, Effort: effort), events, CancellationToken.None);
        return events;
    }

    [Fact]
    public async Task ATurnReportsTextReadsAndDoneThenTheNextResumesTheSession()
    {
        var first = new ClaudeCodeProvider(_cli.Exe, 6123);
        var events = await Turn(first, "hola", model: "opus", effort: "high");

        Assert.Equal("Respuesta a: hola", Assert.Single(events.Of<TextEvent>()).Text);
        Assert.Equal("Leyó src/a.cs", Assert.Single(events.Of<ActivityEvent>()).Text);
        Assert.Empty(events.Of<ErrorEvent>());
        // The fake reports 10 input tokens, 100 cache-read tokens and 5 output tokens, so the
        // context is 10 + 100 = 110, the new tokens are 10 and the written tokens are 5.
        Assert.EndsWith("contexto 110 · 10 nuevos · 5 escritos", Assert.IsType<DoneEvent>(events.All[^1]).Summary);
        var args = _cli.Calls[0];
        Assert.Equal("opus", args[args.IndexOf("--model") + 1]);
        Assert.Equal("high", args[args.IndexOf("--effort") + 1]);
        Assert.Contains("http://localhost:6123/mcp", args[args.IndexOf("--mcp-config") + 1]);
        Assert.DoesNotContain("--resume", args);

        // This provider gets no port and starts with no state of its own; the session id "sess-1"
        // only reaches it through SaveState and LoadState.
        var second = new ClaudeCodeProvider(_cli.Exe);
        second.LoadState(first.SaveState());
        await Turn(second, "sigue");

        args = _cli.Calls[1];
        Assert.Equal("sess-1", args[args.IndexOf("--resume") + 1]);
        // The second turn passes no model, so no --model flag is sent, even though the session is
        // resumed.
        Assert.DoesNotContain("--model", args);
    }

    [Fact]
    public async Task EachPermissionModeMapsToItsFlagAndSafeAsksBoo()
    {
        // Each mode gets a new provider, so the four launches land in Calls in this order.
        var modes = new[] { PermissionMode.Edit, PermissionMode.ReadOnly, PermissionMode.Full, PermissionMode.Safe };
        foreach (var mode in modes) await Turn(new ClaudeCodeProvider(_cli.Exe), "hola", mode);

        var calls = _cli.Calls;
        // Safe uses the same acceptEdits mode as Edit and differs only by adding the permission
        // prompt tool.
        Assert.Equal(["acceptEdits", "plan", "bypassPermissions", "acceptEdits"],
            calls.Select(a => a[a.IndexOf("--permission-mode") + 1]));
        Assert.Equal([false, false, false, true], calls.Select(a => a.Contains("--permission-prompt-tool")));
        Assert.Equal("mcp__boo__approve_permission", calls[3][calls[3].IndexOf("--permission-prompt-tool") + 1]);
    }

    [Fact]
    public async Task AnErrorResultAndARunWithoutResultAreErrors()
    {
        // On "falla" the fake sends an error result and no assistant message, and the turn still
        // ends with a DoneEvent.
        var failed = await Turn(new ClaudeCodeProvider(_cli.Exe), "falla");
        Assert.Equal("Límite alcanzado", Assert.Single(failed.Of<ErrorEvent>()).Text);
        Assert.IsType<DoneEvent>(failed.All[^1]);

        var silent = await Turn(new ClaudeCodeProvider(_cli.Exe), "sin respuesta");
        // On "sin respuesta" the fake exits with code 2 before sending any result, so the only
        // event is an error and there is no DoneEvent.
        var error = Assert.IsType<ErrorEvent>(Assert.Single(silent.All));
        // The message joins the exit code with the stderr text, without its trailing newline.
        Assert.Equal("Claude Code terminó sin respuesta (código 2). no hay sesión", error.Text);
    }

    [Fact]
    public async Task ALiveMessageIsReadAndAnsweredBeforeTheTurnEnds()
    {
        var provider = new ClaudeCodeProvider(_cli.Exe);
        bool? accepted = null;
        var events = await Turn(provider, "hola", on: e =>
        {
            // SendLive is called while the first answer's TextEvent is being reported, so the
            // process is still running and reading stdin.
            if (e is TextEvent { Text: "Respuesta a: hola" }) accepted = provider.SendLive("otra cosa");
        });

        Assert.True(accepted);
        // The fake echoes every user line, but only the line sent live becomes a
        // LiveMessageReadEvent; the echo of the opening prompt does not.
        Assert.Equal("otra cosa", Assert.Single(events.Of<LiveMessageReadEvent>()).Text);
        Assert.Equal(["Respuesta a: hola", "Respuesta a: otra cosa"], events.Of<TextEvent>().Select(t => t.Text));
        Assert.Single(events.Of<DoneEvent>());
        Assert.IsType<DoneEvent>(events.All[^1]);
        // After the turn has ended, a live message is refused.
        Assert.False(provider.SendLive("ya no"));
    }

    [Fact]
    public async Task TheCommandsFromInitJoinTheSlashMenuOnlyForClaudeCode()
    {
        // The turn is run only for its init event, whose slash_commands list feeds the menu.
        await Turn(new ClaudeCodeProvider(_cli.Exe), "hola");

        var claude = SlashCommands.For(true).Select(c => c.Name).ToList();
        Assert.Contains("comando-falso", claude);
        // The init list also held "__interno" and "rename", and neither may join the menu.
        Assert.DoesNotContain("__interno", claude);
        Assert.DoesNotContain("rename", claude);
        // Without Claude Code the menu is exactly these three built-in entries, in this order.
        Assert.Equal(["nuevo", "clear", "historial"], SlashCommands.For(false).Select(c => c.Name));
    }
}

/// <summary>Codex por su `exec --json`, con un `codex` falso.</summary>
public sealed class CodexProviderTests
{
    /// <summary>
    /// The prompt arrives on stdin; "falla" exits with code 3 before any thread starts, and "turno
    /// fallido" starts a thread and then sends turn.failed with exit code 0.
    /// </summary>
    const string Script = FakeAgentCli.Header + """
        prompt = sys.stdin.read()
        if prompt == "falla":
            sys.stderr.write("no hay sesión\n"); sys.exit(3)
        out({"type": "thread.started", "thread_id": "hilo-1"})
        if prompt == "turno fallido":
            out({"type": "turn.failed", "error": {"message": "Cuota agotada"}}); sys.exit(0)
        out({"type": "item.started", "item": {"id": "c1", "type": "command_execution", "command": "ls", "status": "in_progress"}})
        out({"type": "item.completed", "item": {"id": "c1", "type": "command_execution", "command": "ls", "aggregated_output": "a.cs", "exit_code": 0}})
        out({"type": "item.completed", "item": {"id": "c2", "type": "command_execution", "command": "make", "aggregated_output": "roto", "exit_code": 2}})
        out({"type": "item.completed", "item": {"type": "file_change", "changes": [{"path": os.path.join(os.getcwd(), "src", "a.cs")}]}})
        out({"type": "item.completed", "item": {"type": "agent_message", "text": "Hecho: " + prompt}})
        out({"type": "turn.completed", "usage": {"input_tokens": 120, "cached_input_tokens": 100, "output_tokens": 7}})
        """;

    readonly FakeAgentCli _cli = new("codex", Script);

    async Task<TurnEvents> Turn(CodexProvider p, string prompt, PermissionMode mode = PermissionMode.Edit, string? effort = null)
    {
        var events = new TurnEvents();
        await p.RunTurnAsync(new TurnRequest(Temp.Folder(), "p", prompt, mode, Effort: effort), events, CancellationToken.None);
        return events;
    }

    [Fact]
    public async Task ATurnReportsCommandsEditsTextAndDoneThenTheNextResumesTheThread()
    {
        // ReadOnly and "xhigh" are used here to check how they map onto the sandbox value and the
        // reasoning-effort setting.
        var first = new CodexProvider(_cli.Exe, 6124);
        var events = await Turn(first, "hola", PermissionMode.ReadOnly, "xhigh");

        Assert.Equal("Hecho: hola", Assert.Single(events.Of<TextEvent>()).Text);
        Assert.Equal(["c1", "c2"], events.Of<CommandStartedEvent>().Select(c => c.Id));
        // Only the make command, with exit code 2, gives error output; ls exits with 0.
        Assert.Equal([false, true], events.Of<CommandOutputEvent>().Select(c => c.IsError));
        Assert.Equal(["Ejecutó: ls", "Ejecutó: make", "Editó src/a.cs"], events.Of<ActivityEvent>().Select(a => a.Text));
        // Codex counts cached tokens inside input_tokens, so the context is 120 and the new tokens
        // are 120 - 100 = 20, while output_tokens gives the 7 written.
        Assert.EndsWith("contexto 120 · 20 nuevos · 7 escritos", Assert.IsType<DoneEvent>(events.All[^1]).Summary);
        var args = _cli.Calls[0];
        Assert.Equal("read-only", args[args.IndexOf("--sandbox") + 1]);
        // The requested "xhigh" is passed on as "high".
        Assert.Contains("model_reasoning_effort=high", args);
        Assert.Contains("mcp_servers.boo.url=\"http://localhost:6124/mcp\"", args);
        Assert.DoesNotContain("resume", args);

        var second = new CodexProvider(_cli.Exe);
        second.LoadState(first.SaveState());
        await Turn(second, "sigue");
        // The relative order of these arguments is checked: --full-auto for Edit mode, then resume
        // with the saved thread id, then "-".
        Assert.Equal(["--full-auto", "resume", "hilo-1", "-"], _cli.Calls[1].Where(a => a is "--full-auto" or "resume" or "hilo-1" or "-"));
    }

    [Fact]
    public async Task AFailedTurnOrAFailingExitIsAnError()
    {
        var failedTurn = await Turn(new CodexProvider(_cli.Exe), "turno fallido");
        Assert.Equal("Cuota agotada", Assert.Single(failedTurn.Of<ErrorEvent>()).Text);

        // A non-zero exit gives one error that joins the exit code with the stderr text, and the
        // turn still ends with a DoneEvent.
        var crashed = await Turn(new CodexProvider(_cli.Exe), "falla");
        Assert.Equal("Codex terminó con código 3. no hay sesión", Assert.Single(crashed.Of<ErrorEvent>()).Text);
        Assert.IsType<DoneEvent>(crashed.All[^1]);
    }
}

/// <summary>El menú de agentes: lo que está en el PATH (el falso por delante del real) y lo configurado.</summary>
[Collection(PathCollection.Name)]
public sealed class ProviderCatalogTests
{
    [Fact]
    public async Task DiscoveryListsTheAgentsFoundOnThePathAndTheConfiguredOnes()
    {
        // The class's collection keeps these tests from running in parallel with others in the
        // same collection while the fake bin is on the PATH.
        using var bin = new FakeBin();
        foreach (var name in new[] { "claude", "codex", "mi-agente", "gemini" }) bin.Script(name);
        var settings = new SettingsStore(Temp.Folder());
        settings.Current.CliAgents.AddRange([
            new CliAgent { Name = "Mi agente", Command = "mi-agente" },
            new CliAgent { Name = "Mi Gemini", Command = "gemini" },       // tapa el predefinido con ese comando
            new CliAgent { Name = "Otro Codex", Command = "codex" },       // Codex ya sale aparte
            new CliAgent { Name = "Fantasma", Command = "no-existe-boo" },  // sin ejecutable, como los predefinidos que no hay
        ]);
        settings.Current.ApiEndpoints.AddRange([
            new ApiEndpoint { Name = "Local", BaseUrl = "http://localhost:1/v1", Model = "m1" },
            new ApiEndpoint { Name = "Sin modelo", BaseUrl = "http://localhost:1/v1" },
        ]);
        // The store is created without running any constructor, so all its fields hold default
        // values.
        var store = (ExplanationStore)RuntimeHelpers.GetUninitializedObject(typeof(ExplanationStore));

        var names = (await ProviderCatalog.DiscoverAsync(settings, store)).Select(o => o.Name).ToList();

        // The built-in agents found on the PATH come first, then the configured ones in the order
        // they were added; "Mi Gemini" takes the place of the built-in entry for the gemini
        // command.
        Assert.Equal(["Claude Code", "Codex", "Mi agente", "Mi Gemini"], names.Take(4));
        // An endpoint's entry joins its name and model with " · "; "Sin modelo" has no model and
        // gets no entry.
        Assert.Equal("Local · m1", names[^1]);
        Assert.DoesNotContain("Gemini CLI", names);
        Assert.DoesNotContain("Otro Codex", names);
        Assert.DoesNotContain("Fantasma", names);
        Assert.DoesNotContain(names, n => n.StartsWith("Sin modelo"));
    }
}
