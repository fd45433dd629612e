using Boo.Workspace;

namespace Boo.Tests;

public sealed class CodeTodoScannerTests
{
    static void Write(string root, string rel, string text)
    {
        var path = Path.Combine(root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    [Fact]
    public void FindsTheMarksInCommentsOfEachLanguageButNotElsewhere()
    {
        var root = Temp.Folder();
        Write(root, "src/A.cs", "class A\n{\n    // TODO: arreglar esto\n    string s = \"TODO no cuenta\";\n    /* FIXME(ana): roto */\n}\n");
        Write(root, "app.py", "x = 1\n# HACK - atajo\n");
        Write(root, "web/index.html", "<!-- TODO revisar -->\n");
        Write(root, ".hidden/x.cs", "// TODO oculto\n");
        Write(root, "node_modules/dep/y.js", "// TODO dependencia\n");
        Write(root, "notas.txt", "// TODO texto\n");

        var (hits, total) = CodeTodoScanner.Scan([root]);

        Assert.Equal(4, total);
        // The hits are sorted before comparing, so the scan order is not part of the contract.
        // Location is the path relative to the root with "/" separators, followed by the line
        // number.
        Assert.Equal(
            [("app.py:2", "HACK", "atajo"), ("src/A.cs:3", "TODO", "arreglar esto"),
             ("src/A.cs:5", "FIXME", "roto"), ("web/index.html:1", "TODO", "revisar")],
            hits.Select(h => (h.Location, h.Tag, h.Text)).Order());
        Assert.Equal(Path.Combine(root, "src", "A.cs"), hits.Single(h => h.Tag == "FIXME").FullPath);
    }

    [Fact]
    public void TheTotalCountsPastTheLimitButTheHitsStopThere()
    {
        var root = Temp.Folder();
        Write(root, "muchas.js", string.Concat(Enumerable.Range(1, CodeTodoScanner.MaxTodos + 5).Select(i => $"// TODO {i}\n")));

        var (hits, total) = CodeTodoScanner.Scan([root]);

        Assert.Equal(CodeTodoScanner.MaxTodos + 5, total);
        Assert.Equal(CodeTodoScanner.MaxTodos, hits.Count);
        // The last kept hit is number MaxTodos, so the hits are the first marks in file order and
        // the rest only add to the total.
        Assert.Equal($"{CodeTodoScanner.MaxTodos}", hits[^1].Text);
    }
}
