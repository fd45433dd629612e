/*
 * Drives WorkspaceViewModel against a Python claude script placed first on the PATH, inside the
 * shared PATH collection. Open builds the view model over a temp project root with fresh settings
 * and loads the available agents. The tests cover queuing messages while a turn runs, reopening a
 * saved conversation of an agent that is not installed, and reloading the agents without losing
 * the selection.
 */
using System.Runtime.CompilerServices;
using Boo.Services;
using Boo.Workspace;

namespace Boo.Tests;

/// <summary>El chat del espacio de trabajo con un claude falso en el PATH (y un codex que solo tiene que estar).</summary>
[Collection(PathCollection.Name)]
public sealed class WorkspaceChatTests : IDisposable
{
    // Con «espera» en el mensaje no contesta hasta que aparece el archivo «sigue» en la carpeta del proyecto.
    const string Script = FakeAgentCli.Header + """
        import time
        if "espera" in sys.stdin.readline():
            while not os.path.exists("sigue"): time.sleep(0.05)
        out({"type": "system", "subtype": "init", "session_id": "sess-claude", "slash_commands": [], "skills": []})
        out({"type": "assistant", "message": {"id": "m1", "content": [{"type": "text", "text": "hecho"}]}})
        out({"type": "result", "session_id": "sess-claude"})
        """;

    /// <summary>
    /// Calls holds one entry of arguments per run of the script.
    /// </summary>
    readonly FakeAgentCli _claude = new("claude", Script);
    readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    readonly string _root = Temp.Folder();

    /// <summary>
    /// Putting the script folder first makes it the claude that is found; Dispose restores the
    /// saved PATH.
    /// </summary>
    public WorkspaceChatTests() => Environment.SetEnvironmentVariable("PATH", _claude.Dir + Path.PathSeparator + _path);

    public void Dispose() => Environment.SetEnvironmentVariable("PATH", _path);

    async Task<WorkspaceViewModel> Open()
    {
        var vm = new WorkspaceViewModel(_root, new SettingsStore(Temp.Folder()),
            (ExplanationStore)RuntimeHelpers.GetUninitializedObject(typeof(ExplanationStore)));
        await vm.LoadProvidersAsync();
        return vm;
    }

    static async Task Until(Func<bool> ok)
    {
        // Up to 200 checks 50 ms apart, about ten seconds, then asserts the final result.
        for (var i = 0; i < 200 && !ok(); i++) await Task.Delay(50);
        Assert.True(ok());
    }

    [Fact]
    public async Task SendStaysEnabledDuringATurnAndWhatIsWrittenGoesInTheQueue()
    {
        var vm = await Open();
        // espera makes the script block until the sigue file exists, so the turn stays open.
        vm.Input = "espera";
        vm.SendCommand.Execute(null);
        await Until(() => vm.IsBusy);

        // While busy, Send stays enabled and queues the text instead of starting a second run.
        Assert.True(vm.SendCommand.CanExecute(null));
        vm.Input = "y luego esto";
        vm.SendCommand.Execute(null);
        Assert.Equal("y luego esto", Assert.Single(vm.Queue).Prompt);

        File.WriteAllText(Path.Combine(_root, "sigue"), "");
        // Creating sigue lets the first turn end, and the queued prompt then runs as the second
        // call.
        await Until(() => !vm.IsBusy && vm.Queue.Count == 0 && _claude.Calls.Count == 2);
    }

    [Fact]
    public async Task AConversationOfAnAgentThatIsNotHereDoesNotHandItsStateToTheChosenOne()
    {
        // A saved Codex conversation with a Codex thread as its state, while only claude is on the
        // PATH.
        var codex = new Conversation
        {
            Provider = "Codex", ProviderState = "hilo-codex", Messages = [new SavedMessage("User", "hola, Codex")],
        };
        WorkspaceSessionStore.Save(new WorkspaceSessionData { Root = _root, Conversations = [codex] });
        var vm = await Open();
        vm.OpenHistoryCommand.Execute(null);

        vm.OpenConversationCommand.Execute(vm.History.Single(h => h.Id == codex.Id));
        // Sending falls back to Claude Code and starts fresh, without the Codex state as a
        // --resume id.
        await vm.SendAsync("sigue tú", [], null);

        Assert.Equal("Claude Code", vm.SelectedProvider?.Name);
        Assert.DoesNotContain("--resume", Assert.Single(_claude.Calls));
    }

    [Fact]
    public async Task ReloadingTheAgentsKeepsTheChosenOneWithItsEffort()
    {
        // An executable named codex in the same folder is enough for Codex to be listed.
        File.WriteAllText(Path.Combine(_claude.Dir, "codex"), "#!/bin/sh\n");
        File.SetUnixFileMode(Path.Combine(_claude.Dir, "codex"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var vm = await Open();
        vm.SelectedProvider = vm.Providers.Single(p => p.Name == "Codex");
        // The last effort, which the test expects to be high.
        vm.SelectedEffort = vm.Efforts[^1];

        await vm.LoadProvidersAsync();   // lo que hace la ventana al cerrar «Agentes…»

        // The same agent and effort stay selected after the reload.
        Assert.Equal("Codex", vm.SelectedProvider?.Name);
        Assert.Equal("high", vm.SelectedEffort?.Key);
    }
}
