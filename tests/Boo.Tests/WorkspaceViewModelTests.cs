/*
 * Tests the workspace view model's behaviour away from the UI. It covers building a folder's file
 * tree, opening a project space with its projects as extra roots, reading a file's text as of the
 * last commit, and choosing the active tab when tabs close. Each test builds its own temporary
 * folders, plus a settings store in a separate temporary folder.
 */
using System.Runtime.CompilerServices;
using Boo.Ai;
using Boo.Services;
using Boo.Workspace;

namespace Boo.Tests;

/// <summary>
/// Lo que no toca WPF. Abrir un archivo (OpenPath) sí lo toca —el resaltado usa colores de WPF—, así que
/// las pestañas se prueban con pestañas de diff.
/// </summary>
public sealed class WorkspaceViewModelTests
{
    /// <summary>
    /// Builds the view model with a fresh settings store. GetUninitializedObject supplies an
    /// ExplanationStore without running its constructor.
    /// </summary>
    static WorkspaceViewModel Open(string folder) => new(folder, new SettingsStore(Temp.Folder()),
        (ExplanationStore)RuntimeHelpers.GetUninitializedObject(typeof(ExplanationStore)));

    static string Sub(string parent, string name) => Directory.CreateDirectory(Path.Combine(parent, name)).FullName;

    [Fact]
    public void TheTreeListsFoldersFirstAndLeavesIgnoredOnesOut()
    {
        var root = Temp.Folder();
        foreach (var d in new[] { "zeta", "Alfa", "node_modules", "bin", ".git" }) Sub(root, d);
        File.WriteAllText(Path.Combine(root, "b.txt"), "");
        File.WriteAllText(Path.Combine(root, "a.txt"), "");

        var vm = Open(root);

        // Folders come before files and each group is listed alphabetically, while node_modules,
        // bin and .git are left out.
        Assert.Equal(["Alfa", "zeta", "a.txt", "b.txt"], vm.Tree.Select(n => n.Name));
        Assert.Equal([true, true, false, false], vm.Tree.Select(n => n.IsDirectory));
        Assert.False(vm.IsSpace);
        // A plain folder is not a space, and its only root is itself.
        Assert.Equal([vm.Root], vm.AllRoots);
    }

    [Fact]
    public void ASpaceOpensItsProjectsAsExtraRoots()
    {
        var parent = Temp.Folder();
        string[] projects = [Sub(parent, "api"), Sub(parent, "web")];
        // Create returns the folder that the view model then opens as the space.
        var root = ProjectSpace.Create("tienda", parent, projects, new AppSettings());

        var vm = Open(root);

        Assert.True(vm.IsSpace);
        Assert.Equal(projects, vm.ExtraFolders);
        Assert.Equal([root, .. projects], vm.AllRoots);
        // The extra roots appear in the tree tinted p0 and p1, following the order of the
        // projects.
        Assert.Equal(["api|p0", "web|p1"], vm.Tree.Where(n => n.IsExtraRoot).Select(n => $"{n.Name}|{n.ProjectTint}"));
    }

    [Fact]
    public async Task TheLastCommitsTextKeepsWhetherTheFileEndsWithANewline()
    {
        var root = Temp.Folder();
        File.WriteAllText(Path.Combine(root, "sin.txt"), "uno\ndos");
        File.WriteAllText(Path.Combine(root, "con.txt"), "uno\ndos\n");
        var git = ProcessRunner.FindOnPath("git")!;
        // This initialises a repository and commits both files, with the identity passed inline so
        // no global git configuration is needed. Every step must exit with code 0.
        foreach (string[] args in new[] { ["init", "-q"], ["add", "."], new[] { "-c", "user.name=t", "-c", "user.email=t@t", "commit", "-qm", "base" } })
            Assert.Equal(0, (await ProcessRunner.RunAsync(git, args, root, "", _ => { }, CancellationToken.None)).Code);

        // The HEAD text must match exactly, with no trailing newline added or removed.
        Assert.Equal("uno\ndos", await WorkspaceViewModel.HeadTextAsync(Path.Combine(root, "sin.txt")));
        Assert.Equal("uno\ndos\n", await WorkspaceViewModel.HeadTextAsync(Path.Combine(root, "con.txt")));
        // A file outside any repository yields null.
        Assert.Null(await WorkspaceViewModel.HeadTextAsync(Path.Combine(Temp.Folder(), "fuera.txt")));
    }

    [Fact]
    public void ClosingATabPicksItsNeighbour()
    {
        var vm = Open(Temp.Folder());
        // Four diff tabs, 0 to 3, are opened through ShowDiff, so no file has to be opened in the
        // editor.
        var tabs = Enumerable.Range(0, 4).Select(i => EditorDocument.OpenDiffText($"/x/{i}.cs", $"{i}.cs", "a", "b", "")).ToList();
        foreach (var t in tabs) vm.ShowDiff(t);

        vm.ActiveDocument = tabs[1];
        vm.CloseDocumentCommand.Execute(tabs[1]);
        Assert.Same(tabs[2], vm.ActiveDocument);                   // la de su derecha
        vm.CloseDocumentCommand.Execute(tabs[0]);
        Assert.Same(tabs[2], vm.ActiveDocument);                   // cerrar otra no cambia la activa
        vm.ActiveDocument = tabs[3];
        vm.CloseDocumentCommand.Execute(tabs[3]);
        Assert.Same(tabs[2], vm.ActiveDocument);                   // la última: la de su izquierda
        // With tab 2 the only one left, closing it empties Documents and clears ActiveDocument.
        vm.CloseDocumentCommand.Execute(tabs[2]);
        Assert.Null(vm.ActiveDocument);
        Assert.Empty(vm.Documents);
    }
}
