/*
 * Exercises ProcessRunner.RunAsync with real system programs: input from stdin and from a live
 * channel, extra environment variables, and cancellation of a long-running process. Output comes
 * back line by line through a callback, and the result pairs the exit code with the error text.
 */
using System.Diagnostics;
using System.Threading.Channels;
using Boo.Ai;

namespace Boo.Tests;

public sealed class ProcessRunnerTests
{
    [Fact]
    public async Task StdinAndLiveLinesReachTheProcessAndComeBackAsLines()
    {
        var live = Channel.CreateUnbounded<string>();
        List<string> lines = [];

        // cat echoes uno, and only then is dos written to the channel; completing the channel
        // after dos comes back lets cat's input end, so cat exits 0.
        var (code, error) = await ProcessRunner.RunAsync("/bin/cat", [], Temp.Folder(), "uno\n", line =>
        {
            lines.Add(line);
            if (line == "uno") live.Writer.TryWrite("dos\n"); // llega cuando cat ya contestó
            else live.Writer.Complete();
        }, CancellationToken.None, live: live.Reader);

        Assert.Equal((0, ""), (code, error));
        Assert.Equal(["uno", "dos"], lines);
    }

    [Fact]
    public async Task ExtraEnvironmentVariablesReachTheProcess()
    {
        List<string> lines = [];
        var (code, _) = await ProcessRunner.RunAsync("/bin/sh", ["-c", "echo \"$BOO_PRUEBA\""], Temp.Folder(), "",
            lines.Add, CancellationToken.None, environment: new Dictionary<string, string> { ["BOO_PRUEBA"] = "hola" });

        Assert.Equal(0, code);
        Assert.Equal(["hola"], lines);
    }

    [Fact]
    public async Task CancellingKillsTheProcessAndThrows()
    {
        // Cancels after 300 ms against sleep 30; the ten-second bound shows the process was
        // killed, not waited for.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var clock = Stopwatch.StartNew();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            ProcessRunner.RunAsync("sleep", ["30"], Temp.Folder(), "", _ => { }, cts.Token));
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), clock.Elapsed.ToString());
    }
}
