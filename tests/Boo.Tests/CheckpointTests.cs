/*
 * Tests for checkpoints over a folder. Checkpoint.Take records the files under a root, and Compare
 * later lists what changed as per-file changes with added and removed line counts. Each change can
 * Revert itself, Diff turns two texts into numbered lines with folded gaps, and ChangeStore saves
 * a list of changes under an id. Each test takes its checkpoint before it touches any file, so
 * every later edit counts as a change.
 */
using Boo.Workspace;

namespace Boo.Tests;

public sealed class CheckpointTests
{
    /// <summary>
    /// Creates missing parent folders so nested paths such as sub/borrado.txt can be written, and
    /// returns the full path so the test can edit or check the file later.
    /// </summary>
    static string Write(string root, string rel, string text)
    {
        var path = Path.Combine(root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void CompareReportsEachChangeAndRevertPutsItBack()
    {
        var root = Temp.Folder();
        var edited = Write(root, "editado.txt", "a\nb\nc");
        var deleted = Write(root, "sub/borrado.txt", "x\ny\nz");
        Write(root, "igual.txt", "igual");
        var cp = Checkpoint.Take(root);

        File.WriteAllText(edited, "a\nB\nc\nd");
        File.Delete(deleted);
        var added = Write(root, "nuevo.txt", "1\n2\n");

        var changes = cp.Compare();
        Assert.Equal(["editado.txt", "nuevo.txt", Path.Combine("sub", "borrado.txt")], changes.Select(c => c.RelPath));
        Assert.Equal([ChangeKind.Modified, ChangeKind.Added, ChangeKind.Deleted], changes.Select(c => c.Kind));
        // Counts are per line. "a b c" becoming "a B c d" adds B and d and removes b, giving (2,
        // 1). "1\n2\n" counts as two added lines, so its trailing newline adds none. The deleted
        // three-line file gives (0, 3).
        Assert.Equal([(2, 1), (2, 0), (0, 3)], changes.Select(c => (c.Added, c.Removed)));

        foreach (var c in changes) c.Revert();
        Assert.Equal("a\nb\nc", File.ReadAllText(edited));
        Assert.Equal("x\ny\nz", File.ReadAllText(deleted));
        Assert.False(File.Exists(added));
        // Once every change is reverted, the same checkpoint compares empty: the edit is restored,
        // the file in the subfolder is recreated and the new file is gone.
        Assert.Empty(cp.Compare());
    }

    [Fact]
    public void BinaryFilesAreNotReported()
    {
        var root = Temp.Folder();
        var bin = Path.Combine(root, "imagen.dat");
        File.WriteAllBytes(bin, [1, 0, 2]);
        var cp = Checkpoint.Take(root);

        // Both this file and the new otro.dat contain zero bytes, and neither the edit nor the
        // addition may appear in Compare.
        File.WriteAllBytes(bin, [1, 0, 2, 3]);
        File.WriteAllBytes(Path.Combine(root, "otro.dat"), [0, 0]);

        Assert.Empty(cp.Compare());
    }

    [Fact]
    public void DiffFoldsUnchangedStretchesIntoGaps()
    {
        var before = string.Join("\n", Enumerable.Range(1, 20));
        var after = before.Replace("\n10\n", "\ndiez\n");

        var lines = Checkpoint.Diff(before, after, context: 2);

        Assert.Equal([DiffLineKind.Gap, DiffLineKind.Context, DiffLineKind.Context, DiffLineKind.Removed,
            DiffLineKind.Added, DiffLineKind.Context, DiffLineKind.Context, DiffLineKind.Gap], lines.Select(l => l.Kind));
        Assert.Equal("⋯ 7 líneas sin cambios", lines[0].Text);
        // A removed line carries only its old number, and an added line only its new one.
        Assert.Equal(("10", 10, (int?)null), (lines[3].Text, lines[3].OldNumber, lines[3].NewNumber));
        Assert.Equal(("diez", (int?)null, 10), (lines[4].Text, lines[4].OldNumber, lines[4].NewNumber));
        Assert.Equal("⋯ 8 líneas sin cambios", lines[^1].Text);
    }

    [Fact]
    public void ChangeStoreSavesAndLoadsATurnsChanges()
    {
        var root = Temp.Folder();
        var edited = Write(root, "a.txt", "antes");
        var gone = Write(root, "b.txt", "adiós");
        var cp = Checkpoint.Take(root);
        File.WriteAllText(edited, "después");
        File.Delete(gone);
        var changes = cp.Compare();

        var id = ChangeStore.Save(changes);
        File.WriteAllText(edited, "más tarde");
        // The file now says "más tarde", yet the loaded AfterText is still "después", so the texts
        // come from what Save stored. A deleted file loads with an empty AfterText, and an unknown
        // id gives null.
        var loaded = ChangeStore.Load(id, root);

        Assert.NotNull(loaded);
        Assert.Equal(changes.Select(c => (c.RelPath, c.Kind, c.Added, c.Removed)),
            loaded.Select(c => (c.RelPath, c.Kind, c.Added, c.Removed)));
        Assert.Equal(("antes", "después"), (loaded[0].BeforeText, loaded[0].AfterText));
        Assert.Equal(("adiós", ""), (loaded[1].BeforeText, loaded[1].AfterText));
        Assert.Null(ChangeStore.Load("no-existe", root));
    }
}
