/*
 * Tests ProjectSpace, which groups sibling project folders under a new space folder. Create saves
 * the folders relative to that folder, writes a space section and the boo block into each guide
 * and connects it. Folders reads the saved folders back as absolute paths. Suggestions proposes
 * more siblings, and DefaultName builds the space name from the chosen folders.
 */
using System.Text.Json.Nodes;
using Boo.Services;
using Boo.Workspace;

namespace Boo.Tests;

public sealed class ProjectSpaceTests
{
    /// <summary>
    /// Creates the subfolder and returns its full path.
    /// </summary>
    static string Sub(string parent, string name) => Directory.CreateDirectory(Path.Combine(parent, name)).FullName;

    [Fact]
    public void CreateSavesTheFoldersWritesTheMapAndConnectsTheSpace()
    {
        var parent = Temp.Folder();
        string[] projects = [Sub(parent, "tienda-api"), Sub(parent, "tienda-web")];

        var root = ProjectSpace.Create("tienda-Espacio", parent, projects, new AppSettings());

        Assert.Equal(Path.Combine(parent, "tienda-Espacio"), root);
        var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(root, ProjectSpace.FileName)))!;
        // Stored relative to the space root, which sits beside the projects in the same parent.
        Assert.Equal(["../tienda-api", "../tienda-web"], saved["folders"]!.AsArray().Select(n => (string?)n));
        Assert.Equal(projects, ProjectSpace.Folders(root));
        foreach (var md in new[] { "CLAUDE.md", "AGENTS.md", "GEMINI.md" })
        {
            var text = File.ReadAllText(Path.Combine(root, md));
            Assert.StartsWith("<!-- espacio:start -->\n# tienda-Espacio", text);
            // Each guide lists the projects in a table of name and relative path.
            Assert.Contains("| tienda-api | `../tienda-api` |", text);
            Assert.Contains("<!-- espacio:end -->", text);
            Assert.Contains("<!-- boo:start -->", text);
        }
        Assert.True(File.Exists(Path.Combine(root, ".mcp.json")));
    }

    [Fact]
    public void CreateRefusesAFolderThatIsNotEmpty()
    {
        var parent = Temp.Folder();
        File.WriteAllText(Path.Combine(Sub(parent, "ocupado"), "x.txt"), "x");

        Assert.Throws<InvalidOperationException>(() =>
            ProjectSpace.Create("ocupado", parent, [Sub(parent, "a")], new AppSettings()));
        // Nothing is written when the target folder is not empty.
        Assert.False(File.Exists(Path.Combine(parent, "ocupado", ProjectSpace.FileName)));
    }

    [Fact]
    public void FoldersGivesOnlyTheOnesThatExistAsAbsolutePaths()
    {
        var parent = Temp.Folder();
        var root = Sub(parent, "espacio");
        var inside = Sub(root, "api");
        var beside = Sub(parent, "web");
        File.WriteAllText(Path.Combine(root, ProjectSpace.FileName),
            """{ "name": "espacio", "folders": ["api", "../web", "borrado"] }""");

        Assert.Equal([inside, beside], ProjectSpace.Folders(root));

        File.WriteAllText(Path.Combine(root, ProjectSpace.FileName), "{ roto");
        // An unparsable file gives no folders instead of an exception.
        Assert.Empty(ProjectSpace.Folders(root));
    }

    [Fact]
    public void SuggestionsAreSiblingsWithThePrefixNotChosenNotSpacesNotBackups()
    {
        var parent = Temp.Folder();
        string[] chosen = [Sub(parent, "tienda-api"), Sub(parent, "tienda-web")];
        var admin = Sub(parent, "tienda-admin");
        // tienda-backup is a backup, otra-cosa lacks the prefix and tienda-Espacio holds a space
        // file, so tienda-admin is the only suggestion.
        Sub(parent, "tienda-backup");
        Sub(parent, "otra-cosa");
        File.WriteAllText(Path.Combine(Sub(parent, "tienda-Espacio"), ProjectSpace.FileName), "{}");

        Assert.Equal([admin], ProjectSpace.Suggestions(chosen));
    }

    [Fact]
    public void DefaultNameUsesTheCommonPrefixOrElseTheFirstFolder()
    {
        // tienda-api and tienda-web share tienda-, giving tienda-Espacio; api and web share
        // nothing, so the first folder's name is used.
        Assert.Equal("tienda-Espacio", ProjectSpace.DefaultName(["/x/tienda-api", "/x/tienda-web"]));
        Assert.Equal("api-Espacio", ProjectSpace.DefaultName(["/x/api", "/x/web"]));
    }
}
