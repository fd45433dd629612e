using System.Runtime.CompilerServices;
using Boo.Services;
using Boo.Workspace;

namespace Boo.Tests;

public sealed class WorkspaceCodeTodosTests
{
    /// <summary>
    /// Creates parent/name, writes one file into it and returns the folder's full path, which the
    /// assertions then compare against.
    /// </summary>
    static string Project(string parent, string name, string file, string text)
    {
        var dir = Directory.CreateDirectory(Path.Combine(parent, name)).FullName;
        File.WriteAllText(Path.Combine(dir, file), text);
        return dir;
    }

    [Fact]
    public async Task ASpaceCollectsTheTodosOfAllItsProjectsAndNothingElse()
    {
        var parent = Temp.Folder();
        string[] projects = [Project(parent, "api", "a.cs", "// TODO validar\n"), Project(parent, "web", "b.ts", "x();\n// FIXME roto\n")];
        Project(parent, "fuera", "c.cs", "// TODO no es del espacio\n");
        var root = ProjectSpace.Create("tienda", parent, projects, new AppSettings());
        var vm = new WorkspaceViewModel(root, new SettingsStore(Temp.Folder()),
            (ExplanationStore)RuntimeHelpers.GetUninitializedObject(typeof(ExplanationStore)));

        await vm.RefreshCodeTodosAsync();

        Assert.Equal(2, vm.CodeTodoTotal);
        // Order() sorts the tuples so the result doesn't depend on scan order, and the api path
        // sorts before the web path.
        Assert.Equal([(Path.Combine(projects[0], "a.cs"), 1, "validar"), (Path.Combine(projects[1], "b.ts"), 2, "roto")],
            vm.CodeTodos.Select(t => (t.FullPath, t.Line, t.Text)).Order());
    }
}
