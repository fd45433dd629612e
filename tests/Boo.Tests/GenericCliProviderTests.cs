/*
 * Runs GenericCliProvider against fake shell-script CLIs placed first on PATH. Each test writes a
 * script, builds a provider whose CliAgent template fills in the mode arguments and the prompt,
 * runs one turn in Edit mode and inspects the reported events.
 */
using Boo.Ai;
using Boo.Services;

namespace Boo.Tests;

/// <summary>Un CLI falso en el PATH. Todas las pruebas que tocan el PATH van en esta clase: xunit las corre una tras otra.</summary>
[Collection(PathCollection.Name)]
public sealed class GenericCliProviderTests : IDisposable
{
    /// <summary>
    /// _dir is a fresh folder for the scripts, and _path keeps the original PATH so Dispose can
    /// restore it after each test.
    /// </summary>
    readonly string _dir = Temp.Folder();
    readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public GenericCliProviderTests() =>
        Environment.SetEnvironmentVariable("PATH", _dir + Path.PathSeparator + _path);

    public void Dispose() => Environment.SetEnvironmentVariable("PATH", _path);

    /// <summary>
    /// Records events as they are reported, with no synchronization context in between, so all of
    /// them are present once RunTurnAsync returns.
    /// </summary>
    sealed class Collect : IProgress<AgentEvent>
    {
        public List<AgentEvent> Events { get; } = [];
        public void Report(AgentEvent value) => Events.Add(value);
        public string Text => string.Join("\n", Events.OfType<TextEvent>().Select(e => e.Text));
    }

    /// <summary>
    /// Writes a shell script with a shebang and sets its Unix mode. The default mode is user read,
    /// write and execute, and the caller can drop the execute bit to test resolution.
    /// </summary>
    string Script(string name, string body, UnixFileMode mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, mode);
        return path;
    }

    /// <summary>
    /// {modo} takes EditArgs in Edit mode. The quoted "auto total" must reach the script as one
    /// argument.
    /// </summary>
    GenericCliProvider Provider(string command) => new(
        new CliAgent { Name = "Falso", Command = command, Arguments = "{modo} -p {prompt}", EditArgs = "--permiso \"auto total\"" },
        GenericCliProvider.Resolve(command)!);

    static async Task<Collect> Turn(GenericCliProvider provider, string prompt)
    {
        var events = new Collect();
        // Each turn runs in a new temporary folder, and the project name is "p".
        await provider.RunTurnAsync(new TurnRequest(Temp.Folder(), "p", prompt, PermissionMode.Edit), events, CancellationToken.None);
        return events;
    }

    [Fact]
    public async Task ATurnPassesModeAndPromptAndReportsWhatTheCliPrinted()
    {
        Script("falso-cli", "for a in \"$@\"; do echo \"[$a]\"; done");

        var events = await Turn(Provider("falso-cli"), "hola");

        // Each argument is echoed in brackets, and every printed line becomes text. A DoneEvent
        // closes the turn.
        Assert.Equal("[--permiso]\n[auto total]\n[-p]\n[hola]", events.Text);
        Assert.IsType<DoneEvent>(events.Events[^1]);
    }

    [Fact]
    public async Task ACliThatFailsGivesAnErrorWithItsStderr()
    {
        Script("falso-roto", "echo 'algo se rompió' >&2\nexit 3");

        var events = await Turn(Provider("falso-roto"), "hola");

        var error = Assert.Single(events.Events.OfType<ErrorEvent>());
        // Exit code 3 and the stderr text end up in a single ErrorEvent, and a DoneEvent still
        // comes last.
        Assert.Equal("Falso terminó con código 3. algo se rompió", error.Text);
        Assert.IsType<DoneEvent>(events.Events[^1]);
    }

    [Fact]
    public async Task TheHistoryGoesIntoTheNextPromptAndSurvivesSaveAndLoad()
    {
        Script("falso-eco", "for a in \"$@\"; do last=\"$a\"; done\necho \"$last\"");
        var first = Provider("falso-eco");
        await Turn(first, "hola");

        var second = Provider("falso-eco");
        // The second provider starts from the first one's saved state. The echo script prints its
        // last argument, which is the full prompt, so the test can read how the earlier exchange
        // was added to it.
        second.LoadState(first.SaveState());
        var events = await Turn(second, "y ahora");

        Assert.Contains("Usuario: hola\nTú: hola", events.Text);
        Assert.EndsWith("Mensaje nuevo del usuario:\ny ahora", events.Text);
    }

    [Fact]
    public void ResolveFindsAnExecutableOnThePathOnly()
    {
        var exe = Script("falso-ok", "exit 0");
        Script("falso-sin-x", "exit 0", UnixFileMode.UserRead | UnixFileMode.UserWrite);

        Assert.Equal(exe, GenericCliProvider.Resolve("falso-ok"));
        Assert.Equal(exe, ProcessRunner.FindOnPath("falso-ok"));
        // Resolve and FindOnPath return the same full path. A script without the execute bit, or
        // one that is not on PATH, resolves to null.
        Assert.Null(GenericCliProvider.Resolve("falso-sin-x"));
        Assert.Null(GenericCliProvider.Resolve("falso-no-existe"));
    }
}
