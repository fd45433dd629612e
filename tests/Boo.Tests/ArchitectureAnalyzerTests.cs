/*
 * Checks that ArchitectureAnalyzer.Parse pulls the summary, the Mermaid block and the component
 * list out of the agent's reply, and that AnalyzeAsync runs the fake claude, reports its tool
 * calls as progress and caches the parsed result. The fake's output lines go through the same
 * parsing that the Parse tests check.
 */
using Boo.Ai;

namespace Boo.Tests;

[Collection(PathCollection.Name)]
public sealed class ArchitectureAnalyzerTests
{
    [Fact]
    public void ParseTakesTheSummaryTheDiagramAndTheComponentList()
    {
        var result = ArchitectureAnalyzer.Parse("""
            Aquí va el análisis.

            RESUMEN: Una API y una web.
            Comparten base de datos.

            ```mermaid
            flowchart TD
              api["API"] -->|EF Core| db[(Datos)]
            ```

            COMPONENTES:
            - **API**: sirve pedidos (src/Api)
            * Web: la tienda

            - Datos
            Notas que ya no son componentes.
            - Suelto: no cuenta
            """);

        // The summary runs from "RESUMEN:" to the first blank line, and its lines are joined with
        // "\n".
        Assert.Equal("Una API y una web.\nComparten base de datos.", result.Summary);
        Assert.Equal("flowchart TD\n  api[\"API\"] -->|EF Core| db[(Datos)]", result.Mermaid);
        // Bold marks are removed and both "-" and "*" bullets count; a blank line inside the list
        // is skipped, but the list ends at the first line that is not a bullet, so "- Suelto" is
        // dropped, and "Datos", which has no colon, gets an empty description.
        Assert.Equal([new("API", "sirve pedidos (src/Api)"), new("Web", "la tienda"), new ArchitectureComponent("Datos", "")],
            result.Components);
    }

    [Fact]
    public void ADiagramAloneIsEnoughButNoDiagramIsAnError()
    {
        var bare = ArchitectureAnalyzer.Parse("```mermaid\nflowchart TD\n  a --> b\n```");
        Assert.Equal(("", "flowchart TD\n  a --> b"), (bare.Summary, bare.Mermaid));
        Assert.Empty(bare.Components);

        // A reply with a summary and components but no mermaid block throws.
        Assert.Throws<InvalidOperationException>(() => ArchitectureAnalyzer.Parse("RESUMEN: algo\n\nCOMPONENTES:\n- A: b"));
    }

    [Fact]
    public async Task AnalyzeRunsClaudeInPlanModeReportsItsToolsAndCachesTheParsedResult()
    {
        using var bin = new FakeBin();
        var root = Temp.Folder();
        var extra = Temp.Folder();
        // The first line is not JSON and must be skipped without failing; the text "miro" gives no
        // progress, and each tool_use gives one progress line.
        bin.Claude(
            "no es json",
            $$$"""{"type":"assistant","message":{"content":[{"type":"text","text":"miro"},{"type":"tool_use","name":"Read","input":{"file_path":"{{{root}}}/src/A.cs"}},{"type":"tool_use","name":"Grep","input":{"pattern":"TODO"}}]}}""",
            """{"type":"result","result":"RESUMEN: Una API.\n\n```mermaid\nflowchart TD\n  a --> b\n```\n\nCOMPONENTES:\n- A: la api"}""");
        var progress = new List<string>();

        var result = await ArchitectureAnalyzer.AnalyzeAsync(root, "opus", null, progress.Add, CancellationToken.None, [extra]);

        Assert.Equal(("Una API.", "flowchart TD\n  a --> b"), (result.Summary, result.Mermaid));
        Assert.Equal([new ArchitectureComponent("A", "la api")], result.Components);
        // The Read path is shown relative to the root, using the platform's separator.
        Assert.Equal([$"Leyendo {Path.Combine("src", "A.cs")}…", "Buscando «TODO»…"], progress);
        // The model and each extra folder are added after the plan-mode arguments, and since no
        // effort is given, no effort flag is sent.
        Assert.Equal([.. FakeBin.PlanArgs, "--model", "opus", "--add-dir", extra], bin.Args);
        Assert.StartsWith("Este proyecto es un espacio con varios proyectos", bin.Stdin);
        // Load reads back the result that AnalyzeAsync stored for this root.
        Assert.Equal(result.Mermaid, ArchitectureAnalyzer.Load(root)?.Mermaid);
    }
}
