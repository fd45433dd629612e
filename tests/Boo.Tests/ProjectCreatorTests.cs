/*
 * Creates projects from ProjectCreator's templates in temp folders and checks the files produced
 * and the optional Boo connection. It also checks the name rules and the refusal to reuse a
 * non-empty folder. The helper always turns git off and adds progress lines to an optional list.
 */
using Boo.Services;

namespace Boo.Tests;

public sealed class ProjectCreatorTests
{
    /// <summary>
    /// Single throws unless exactly one template has that key.
    /// </summary>
    static ProjectTemplate Template(string key) => ProjectCreator.Templates.Single(t => t.Key == key);

    static Task<string> Create(string key, string name, string parent, bool connect, List<string>? log = null) =>
        ProjectCreator.CreateAsync(Template(key), name, parent, git: false, connect, new AppSettings(),
            line => log?.Add(line), CancellationToken.None);

    [Fact]
    public async Task AnEmptyProjectGetsItsReadmeAndIsConnected()
    {
        var parent = Temp.Folder();
        List<string> log = [];

        var folder = await Create("empty", "Vacio", parent, connect: true, log);

        // The project folder is the parent joined with the name.
        Assert.Equal(Path.Combine(parent, "Vacio"), folder);
        Assert.Equal("# Vacio\n", File.ReadAllText(Path.Combine(folder, "README.md")));
        Assert.Contains("<!-- boo:start -->", File.ReadAllText(Path.Combine(folder, "CLAUDE.md")));
        Assert.True(File.Exists(Path.Combine(folder, ".mcp.json")));
        // The progress log ends with Listo.
        Assert.Equal("Listo.", log[^1]);
    }

    [Fact]
    public async Task APythonProjectWithoutBooOrGitHasOnlyItsFiles()
    {
        var folder = await Create("python", "Script", Temp.Folder(), connect: false);

        Assert.Contains("Hola desde Script", File.ReadAllText(Path.Combine(folder, "main.py")));
        // Without a connection or git only the template's three files exist; the ordinal sort puts
        // the upper-case README first.
        Assert.Equal(["README.md", "main.py", "requirements.txt"],
            Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task AConsoleProjectIsMadeWithDotnetInSrcWithItsSolution()
    {
        // Needs the dotnet CLI; the solution may come out as .sln or .slnx, so either is accepted.
        var folder = await Create("console", "Hola", Temp.Folder(), connect: false);

        Assert.True(File.Exists(Path.Combine(folder, "Hola.sln")) || File.Exists(Path.Combine(folder, "Hola.slnx")));
        Assert.True(File.Exists(Path.Combine(folder, "src", "Hola", "Hola.csproj")));
        var sln = Directory.GetFiles(folder, "Hola.sln*").Single();
        Assert.Contains("Hola.csproj", File.ReadAllText(sln));
    }

    [Fact]
    public void ValidateNameRefusesEmptySpacedOrDigitFirstNames()
    {
        // Empty, blank, padded, spaced, digit-first and slash names each yield a message; dots,
        // dashes and underscores pass.
        foreach (var bad in new[] { "", "  ", " app", "app ", "mi app", "1app", "a/b" })
            Assert.NotNull(ProjectCreator.ValidateName(bad));
        Assert.Null(ProjectCreator.ValidateName("Mi-App_2.0"));
    }

    [Fact]
    public async Task CreateRefusesAFolderWithThingsInside()
    {
        var parent = Temp.Folder();
        Directory.CreateDirectory(Path.Combine(parent, "Lleno"));
        File.WriteAllText(Path.Combine(parent, "Lleno", "x.txt"), "x");

        await Assert.ThrowsAsync<InvalidOperationException>(() => Create("empty", "Lleno", parent, connect: true));
        // The refusal happens before anything is written.
        Assert.False(File.Exists(Path.Combine(parent, "Lleno", "README.md")));
    }
}
