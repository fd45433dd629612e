using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;

namespace Boo.Workspace;

/// <summary>
/// A <c>git diff</c>-style view of the files that changed since the workspace was
/// captured. The diff is computed over an in-memory snapshot of the project tree's
/// text files: cheap (metadata compare first, so unchanged size and mtime skip the
/// file), exact (a content compare when the metadata differs), and with undo: every
/// change carries its pre-state so it can be reverted per file.
/// </summary>
public sealed class Checkpoint
{
    /// <summary>Files above this aren't snapshotted (they'd be opaque in a diff anyway).</summary>
    private const long MaxBytes = 512 * 1024;

    private readonly string _root;
    private readonly IReadOnlyList<string> _extras;
    /// <summary>
    /// Keys are paths relative to the root, compared ignoring case, so two paths that differ only
    /// in case share one entry.
    /// </summary>
    private readonly Dictionary<string, (long Size, DateTime Mtime, byte[]? Bytes)> _files =
        new(StringComparer.OrdinalIgnoreCase);

    private Checkpoint(string root, IReadOnlyList<string>? extras)
    {
        _root = root;
        _extras = extras ?? Array.Empty<string>();
    }

    /// <summary>Snapshot the tree under <paramref name="root"/> (plus extra roots, e.g. linked dirs) — metadata for all, bytes only for small text files.</summary>
    public static Checkpoint Take(string root, IReadOnlyList<string>? extras = null)
    {
        var cp = new Checkpoint(root, extras);
        // Root first, then the extra roots. Files under an extra root are keyed relative to the
        // main root too, so their keys begin with "..".
        foreach (var full in cp.AllFiles())
        {
            try
            {
                var fi = new FileInfo(full);
                byte[]? bytes = null;
                // A file over MaxBytes, or one that looks binary, still gets an entry with its
                // size and mtime but null bytes. Compare then never reports it as modified or
                // deleted.
                if (fi.Length <= MaxBytes)
                {
                    var b = File.ReadAllBytes(full);
                    if (!ProjectFiles.LooksBinary(b)) bytes = b;
                }
                // A file that can't be read gets no entry at all. If it is readable at Compare
                // time, it shows up as Added.
                cp._files[Path.GetRelativePath(root, full)] = (fi.Length, fi.LastWriteTimeUtc, bytes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return cp;
    }

    private IEnumerable<string> AllFiles()
        => _extras.Prepend(_root).SelectMany(ProjectFiles.Enumerate);

    /// <summary>What changed since the snapshot: modified / added / deleted files, each with its line diff and undo data.</summary>
    public List<FileChange> Compare()
    {
        var changes = new List<FileChange>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var full in AllFiles())
        {
            var rel = Path.GetRelativePath(_root, full);
            // Marked as seen before anything can fail, so a file skipped below is never reported
            // as deleted.
            seen.Add(rel);
            FileInfo fi;
            try { fi = new FileInfo(full); } catch (IOException) { continue; }

            if (!_files.TryGetValue(rel, out var snap))
            {
                // New files follow the same rule as the capture: over MaxBytes or binary means not
                // reported.
                if (fi.Length > MaxBytes) continue;
                var now = SafeRead(full);
                if (now is not null && !ProjectFiles.LooksBinary(now))
                    changes.Add(new FileChange(_root, rel, ChangeKind.Added, null,
                        CountLines(Decode(now)), 0));
                continue;
            }
            // If size and mtime both match, the file isn't read. An edit that keeps both goes
            // unreported.
            if (snap.Size == fi.Length && snap.Mtime == fi.LastWriteTimeUtc) continue; // quick reject — unchanged

            if (snap.Bytes is null) continue; // too big / binary at capture; don't diff, don't report
            var after = SafeRead(full);
            // A file rewritten with identical bytes, or one that can't be read now, is not a
            // change.
            if (after is null || snap.Bytes.AsSpan().SequenceEqual(after)) continue; // same bytes — not a change

            // The counts are exact even though the diff is folded, because folding only collapses
            // Context lines. Every Added and Removed line survives.
            var lines = Diff(Decode(snap.Bytes), Decode(after));
            changes.Add(new FileChange(_root, rel, ChangeKind.Modified, snap.Bytes,
                lines.Count(d => d.Kind == DiffLineKind.Added),
                lines.Count(d => d.Kind == DiffLineKind.Removed)));
        }
        foreach (var (rel, snap) in _files)
        {
            // Only entries the enumeration didn't reach and that have bytes to restore.
            if (seen.Contains(rel) || snap.Bytes is null) continue;
            // The existence check keeps files that are still on disk but weren't enumerated (an
            // unreadable folder, a link) from being reported as deleted.
            if (!File.Exists(Path.Combine(_root, rel)))
                changes.Add(new FileChange(_root, rel, ChangeKind.Deleted, snap.Bytes,
                    0, CountLines(Decode(snap.Bytes))));
        }
        // Sorted by path, ignoring case, so the listing order is stable.
        return changes.OrderBy(c => c.RelPath, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Inline diff of two texts, with unchanged stretches folded down to <paramref name="context"/> lines around each change.</summary>
    public static IReadOnlyList<DiffLine> Diff(string before, string after, int context = 3)
    {
        var d = InlineDiffBuilder.Diff(before, after, ignoreWhiteSpace: false, ignoreCase: false, chunker: null);
        var all = new List<DiffLine>();
        var oldN = 0;
        var newN = 0;
        // Deleted lines advance only the old number, inserted lines only the new one, and every
        // other line advances both.
        foreach (var p in d.Lines)
        {
            switch (p.Type)
            {
                case ChangeType.Deleted:
                    all.Add(new DiffLine(DiffLineKind.Removed, OldNumber: ++oldN, NewNumber: null, p.Text));
                    break;
                case ChangeType.Inserted:
                    all.Add(new DiffLine(DiffLineKind.Added, OldNumber: null, NewNumber: ++newN, p.Text));
                    break;
                default: // every other kind is treated as context
                    all.Add(new DiffLine(DiffLineKind.Context, OldNumber: ++oldN, NewNumber: ++newN, p.Text));
                    break;
            }
        }

        // A negative context returns the full listing unfolded.
        if (context < 0) return all; // caller wants the full interleaved listing
        var keep = new bool[all.Count];
        for (var i = 0; i < all.Count; i++)
        {
            if (all[i].Kind == DiffLineKind.Context) continue;
            // Keep a window around each change. A change at index 10 with context 3 keeps indices
            // 7 through 13.
            for (var j = Math.Max(0, i - context); j <= Math.Min(all.Count - 1, i + context); j++) keep[j] = true;
        }
        var folded = new List<DiffLine>();
        var idx = 0;
        while (idx < all.Count)
        {
            if (keep[idx]) { folded.Add(all[idx]); idx++; continue; }
            var start = idx;
            while (idx < all.Count && !keep[idx]) idx++;
            // Each maximal run of unkept lines becomes one Gap that carries its length. With the
            // first change at index 20 and context 3, indices 0 to 16 fold into a 17-line gap. If
            // there are no changes at all, the whole text is a single gap. Empty input gives an
            // empty list.
            folded.Add(new DiffLine(DiffLineKind.Gap, null, null, $"⋯ {idx - start} líneas sin cambios"));
        }
        return folded;
    }

    /// <summary>Bytes → text tolerating a UTF-8 BOM (the byte form, not the string, is what's exact).</summary>
    public static string Decode(byte[] bytes)
    {
        // A byte-order mark picks the encoding and is dropped from the text. Without one the bytes
        // are read as UTF-8. The text is for display; equality is always judged on the bytes.
        using var reader = new StreamReader(new MemoryStream(bytes), System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// A trailing newline doesn't add a line. "a\nb\n" and "a\nb" both give 2, and "" gives 0.
    /// </summary>
    private static int CountLines(string s) => s.Length == 0 ? 0 : s.Split('\n').Length - (s.EndsWith('\n') ? 1 : 0);

    /// <summary>
    /// Null on I/O or access errors. Every caller treats null as "skip this file".
    /// </summary>
    private static byte[]? SafeRead(string f) { try { return File.ReadAllBytes(f); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; } }
}

/// <summary>One line of a diff: a change (with its line number in each side, -/+ of either missing) or a folded gap note.</summary>
public sealed record DiffLine(DiffLineKind Kind, int? OldNumber, int? NewNumber, string Text);

/// <summary>
/// One file's change since the checkpoint, with the data to undo it (the full
/// pre-state) and the diff to look at it (full text both sides for the viewer).
/// </summary>
public sealed record FileChange(
    string Root,
    string RelPath,
    ChangeKind Kind,
    byte[]? Before,
    int Added,
    int Removed,
    byte[]? After = null)  // post-state; null = read from disk
{
    public string FullPath => Path.Combine(Root, RelPath);

    public string Summary => Kind switch
    {
        ChangeKind.Added => $"nuevo · +{Added}",
        ChangeKind.Deleted => $"borrado · −{Removed}",
        _ => $"+{Added} −{Removed}",
    };

    /// <summary>Put the file back as the checkpoint had it (delete it if it was created since).</summary>
    public void Revert()
    {
        // Before is null only for Added files, so reverting means deleting the file if it is still
        // there.
        if (Before is null)
        {
            if (File.Exists(FullPath)) File.Delete(FullPath);
            return;
        }
        // The folder may have gone along with a deleted file, so it is recreated before writing.
        var dir = Path.GetDirectoryName(FullPath)!;
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(FullPath, Before);
    }

    public string BeforeText => Before is null ? "" : Checkpoint.Decode(Before);
    /// <summary>
    /// With no After, the file is read from disk now. If it is missing (a deletion), the text is
    /// empty.
    /// </summary>
    public string AfterText => After is not null ? Checkpoint.Decode(After) : (File.Exists(FullPath) ? Checkpoint.Decode(File.ReadAllBytes(FullPath)) : "");
}
