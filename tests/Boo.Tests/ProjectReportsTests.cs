/*
 * Runs ProjectReports against a claude script on the PATH that prints given stream-json lines. The
 * tests check the markdown saved from the result line, the progress text from tool_use lines, and
 * the arguments and prompt the CLI receives.
 */
using Boo.Ai;

namespace Boo.Tests;

/// <summary>
/// In the PATH collection because FakeBin edits the process PATH.
/// </summary>
[Collection(PathCollection.Name)]
public sealed class ProjectReportsTests : IDisposable
{
    readonly FakeBin _bin = new();
    readonly string _root = Temp.Folder();

    public void Dispose() => _bin.Dispose();

    [Fact]
    public async Task ARunGivesTheResultAsMarkdownAndSavesIt()
    {
        _bin.Claude(
            """{"type":"assistant","message":{"content":[{"type":"tool_use","name":"Glob","input":{"pattern":"**/*.cs"}}]}}""",
            """{"type":"result","result":"\n## Deuda\n- mucha\n"}""");
        var progress = new List<string>();

        var report = await ProjectReports.RunAsync(_root, "deuda", "Busca deuda técnica.", "sonnet", "high", progress.Add, CancellationToken.None);

        // The result text comes back without its surrounding newlines.
        Assert.Equal(("deuda", "## Deuda\n- mucha", "sonnet"), (report.Tool, report.Markdown, report.Model));
        Assert.Equal(report, ProjectReports.Load(_root, "deuda"));
        Assert.Null(ProjectReports.Load(_root, "otra"));
        Assert.Equal(["Buscando archivos **/*.cs…"], progress);
        // The plan-mode base arguments plus --model and --effort, which the second test shows are
        // left out when empty.
        Assert.Equal([.. FakeBin.PlanArgs, "--model", "sonnet", "--effort", "high"], _bin.Args);
        Assert.StartsWith("Busca deuda técnica.", _bin.Stdin);
        Assert.Contains("no cambies ningún archivo", _bin.Stdin);
    }

    [Fact]
    public async Task ARunWithoutAResultThrowsAndSavesNothing()
    {
        _bin.Claude("""{"type":"assistant","message":{"content":[{"type":"text","text":"hola"}]}}""");

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            ProjectReports.RunAsync(_root, "deuda", "x", "", "", _ => { }, CancellationToken.None));

        Assert.Equal(FakeBin.PlanArgs, _bin.Args);
        Assert.Null(ProjectReports.Load(_root, "deuda"));
    }
}
