namespace Boo.Workspace;

/// <summary>
/// What a line of a diff is: context, part of the patch, or a gap between hunks.
/// </summary>
public enum DiffLineKind
{
    /// <summary>Common to both files: keeps its number.</summary>
    Context,

    /// <summary>Present in the new file only — an addition, or an edit's replacement.</summary>
    Added,

    /// <summary>
    /// Present in the old file only.
    /// </summary>
    Removed,

    Gap,
}

/// <summary>What happened to a path between the base commit and the commit under review.</summary>
public enum ChangeKind
{
    Modified,
    Added,
    Deleted,
}

/// <summary>
/// Saved conversations hold these names as strings, so renaming a member drops those stored
/// messages on restore.
/// </summary>
public enum ChatRole
{
    User,
    Assistant,
    Activity,
    Error,
    Info,
}
