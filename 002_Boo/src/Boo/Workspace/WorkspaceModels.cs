using Boo.Ai;
using Boo.Themes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Media;

namespace Boo.Workspace;

// Icono y tono de cada archivo del árbol. El tono se decide por ARCHIVO cuando
// lo hay (Dockerfile, .cs, package.json…); lo demás queda neutro (null).
public static class FileIcons
{
    /// <summary>
    /// Returns null when no tint applies. Name rules come before the extension, so "Dockerfile.dev"
    /// still counts as docker.
    /// </summary>
    public static string? TintFor(string path)
    {
        string name = Path.GetFileName(path);

        // Docker manda por nombre, no por extensión.
        if (name.StartsWith("Dockerfile", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("docker-compose", StringComparison.OrdinalIgnoreCase)
            || name.Equals(".dockerignore", StringComparison.OrdinalIgnoreCase))
        {
            return "docker";
        }
        // Catches every dot-git name: .gitignore, .gitattributes, .github and so on.
        if (name.StartsWith(".git", StringComparison.OrdinalIgnoreCase))
        {
            return "git";
        }

        // Lower-cased so that ".CS" matches. A file with no extension gets "" and falls through to
        // null.
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".cs" or ".csx" => "csharp",
            ".razor" or ".cshtml" => "razor",
            ".ts" or ".tsx" => "ts",
            ".js" or ".jsx" or ".mjs" or ".cjs" => "js",
            ".html" or ".htm" or ".vue" or ".svelte" => "web",
            ".css" or ".scss" or ".less" => "style",
            ".py" => "py",
            ".json" or ".jsonc" or ".config" or ".ini" or ".toml" or ".env" or ".resx" or ".lock" => "data",
            ".yml" or ".yaml" => "yaml",
            ".md" or ".txt" or ".rst" => "md",
            ".png" or ".jpg" or ".jpeg" or ".gif" or ".svg" or ".ico" or ".bmp" or ".webp" => "image",
            ".sh" or ".bat" or ".cmd" or ".ps1" or ".psm1" => "shell",
            ".sln" or ".slnx" or ".csproj" or ".fsproj" or ".vbproj" or ".xml" or ".xaml" or ".props" or ".targets" => "project",
            ".sql" => "sql",
            _ => null,
        };
    }

    // Tipo de archivo, para elegir su icono.
    public static string KindFor(string path)
    {
        // Path.GetExtension(".gitignore") returns ".gitignore", which is why dotfiles appear in
        // the sets with their dot.
        string ex = Path.GetExtension(path);
        if (ex.Length == 0)
        {
            // Sin extensión: Dockerfile, Makefile, LICENSE…
            ex = Path.GetFileName(path);
        }

        // The sets are checked in this order, so an entry listed in two sets gets the earlier
        // kind.
        if (Code.Contains(ex))
        {
            return "code";
        }
        if (Data.Contains(ex))
        {
            return "data";
        }
        if (Text.Contains(ex))
        {
            return "text";
        }
        if (Image.Contains(ex))
        {
            return "image";
        }
        return "file";
    }

    /// <summary>
    /// Every set ignores case, so ".JSON" and ".json" match alike.
    /// </summary>
    private static readonly HashSet<string> Code = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cs", ".vb", ".fs", ".ts", ".tsx", ".js", ".jsx", ".mjs", ".cjs", ".py",
        ".ps1", ".psm1", ".sh", ".bat", ".cmd", ".sql", ".css", ".scss", ".less",
        ".html", ".htm", ".razor", ".cshtml", ".vue", ".svelte", ".xaml", ".xml",
        ".java", ".kt", ".go", ".rs", ".c", ".h", ".cpp", ".hpp", ".php", ".rb", ".swift",
        ".csproj", ".sln", ".slnx", ".fsproj", ".vbproj",
    };

    private static readonly HashSet<string> Data = new(StringComparer.OrdinalIgnoreCase)
    {
        ".json", ".jsonc", ".yaml", ".yml", ".toml", ".ini", ".config", ".props",
        ".targets", ".resx", ".env", ".editorconfig", ".gitignore", ".gitattributes", ".lock",
    };

    private static readonly HashSet<string> Text = new(StringComparer.OrdinalIgnoreCase)
    {
        ".md", ".txt", ".log", ".rst", ".csv",
    };

    private static readonly HashSet<string> Image = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".svg", ".ico", ".bmp", ".webp",
    };
}

// Un nodo del árbol de archivos: carpeta (se carga al expandir) o archivo (abre editor).
public sealed partial class FileNode : ObservableObject
{
    /// <summary>
    /// Set once the children have been read from disk, so later expands don't read the folder
    /// again.
    /// </summary>
    private bool _loaded;

    public ObservableCollection<FileNode> Children { get; } = new();

    public FileNode(string name, string fullPath, bool isDirectory)
    {
        Name = name;
        FullPath = fullPath;
        IsDirectory = isDirectory;
        if (isDirectory)
        {
            // One shared dummy child makes the expander arrow show before the folder is read.
            Children.Add(Placeholder);
        }
    }

    // Resultado de búsqueda metido a mano en el árbol: carpeta YA CARGADA
    // (sin el placeholder de “expandir”) y expandida.
    public static FileNode? SearchFolder(string name, string fullPath, string? tint = null, bool isRoot = false)
    {
        // Clearing removes the placeholder. _loaded stays true so that expanding never replaces
        // the children added by hand. The method never returns null.
        var node = new FileNode(name, fullPath, true) { _loaded = true, ProjectTint = tint, IsWorkspaceRoot = isRoot };
        node.Children.Clear();
        node.IsExpanded = true;
        return node;
    }

    public string Name { get; private set; }
    public string FullPath { get; private set; }

    // Texto del tooltip: la ruta completa en la raíz; en una carpeta fusionada, todas sus partes.
    public string Tip => IsWorkspaceRoot ? FullPath : (_mergedParts != null ? string.Join(" / ", _mergedParts) : Name);

    public bool IsDirectory { get; }
    // La raíz del espacio de trabajo, pintada entera con el tono de su proyecto.
    public bool IsWorkspaceRoot { get; init; }
    // Carpeta añadida a mano al árbol, aparte de la raíz.
    public bool IsExtraRoot { get; init; }

    // Absorbe al único hijo de esta carpeta: el nombre encadena ambos y la ruta
    // pasa a ser la del hijo, cuyos hijos toma como propios.
    public void MergeWithOnlyChild()
    {
        // Precondition: at least one child. Load only calls this when the sole child is a
        // directory it has already loaded.
        var only = Children[0];

        // Parts carry over from earlier merges, so chains keep growing: a/b, then a/b/c.
        _mergedParts ??= [Name];
        _mergedParts.AddRange(only._mergedParts ?? [only.Name]);
        // Example: "src / Boo / Workspace / Models" has four parts and 30 characters, so it
        // shortens to "src / … / Workspace / Models". Tip still shows every part.
        Name = _mergedParts.Count > 3 && string.Join(" / ", _mergedParts).Length > 26
            ? $"{_mergedParts[0]} / … / {_mergedParts[^2]} / {_mergedParts[^1]}"
            : string.Join(" / ", _mergedParts);
        // The path becomes the deepest folder's, so later loads and opens use the real directory.
        FullPath = only.FullPath;

        Children.Clear();
        foreach (var child in only.Children)
        {
            Children.Add(child);
        }

        // Name and FullPath have plain private setters, so change notifications are raised here by
        // hand.
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(FullPath));
        OnPropertyChanged(nameof(Tip));
    }

    public string IconKind => IsDirectory ? "folder" : FileIcons.KindFor(Name);
    // Carpeta: el tono del proyecto que la contiene.
    public string? ProjectTint { get; init; }

    // Tono del icono: por archivo (Dockerfile, .cs…) o, en una carpeta, el de su proyecto.
    public Brush? IconTint => ThemeManager.TintBrush(IsDirectory ? ProjectTint : FileIcons.TintFor(Name));
    public bool HasIconTint => IconTint != null;

    // La raíz se pinta, COMPLETA, del tono de su proyecto.
    public Brush? RootTint => IsWorkspaceRoot ? ThemeManager.TintBrush(ProjectTint) : null;
    public bool HasRootTint => RootTint != null;

    public override string ToString() => Name;

    // Partes del nombre de una carpeta fusionada.
    private List<string>? _mergedParts;

    // Carga el contenido: subcarpetas primero, luego archivos, ambas alfabéticas.
    public void Load()
    {
        // The flag is set before reading, so an empty or unreadable folder still counts as loaded.
        _loaded = true;
        Children.Clear();
        foreach (var child in ReadChildren(FullPath, ProjectTint))
        {
            Children.Add(child);
        }

        // Una carpeta cuyo único contenido es otra carpeta se funde con ella.
        while (Children is [{ IsDirectory: true } only])
        {
            only.Load();
            MergeWithOnlyChild();
        }
    }

    // Hijos de una carpeta (subcarpetas primero, luego archivos, ambas alfabéticas).
    public static IEnumerable<FileNode> ReadChildren(string dir, string? tint = null)
    {
        string[] dirs;
        string[] files;

        // Enumeration only happens here, when the caller iterates. An unreadable folder yields
        // nothing and shows as empty instead of throwing.
        try
        {
            dirs = Directory.GetDirectories(dir);
            files = Directory.GetFiles(dir);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            yield break;
        }

        // Mismo criterio de carpetas ignoradas que el resto del proyecto.
        foreach (var d in dirs.Where(d => !ProjectFiles.IgnoredDirs.Contains(Path.GetFileName(d))).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            // Children inherit the parent's tint, so a whole project subtree shares one colour.
            yield return new FileNode(Path.GetFileName(d), d, true) { ProjectTint = tint };
        }

        foreach (var f in files.OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            yield return new FileNode(Path.GetFileName(f), f, false) { ProjectTint = tint };
        }
    }

    // Expandir carga bajo demanda.
    [ObservableProperty]
    private bool _isExpanded;
    [ObservableProperty]
    private bool _isSelected;

    partial void OnIsExpandedChanged(bool value)
    {
        // Only the first expand reads the disk. Collapsing and expanding again keeps the existing
        // children.
        if (value && !_loaded)
        {
            Load();
        }
    }

    // Placeholder para que la flechita aparezca sin cargar la carpeta entera.
    private static readonly FileNode Placeholder = new("…", "", false);
}

// Una pestaña del editor: un archivo abierto o un diff.
public sealed partial class EditorDocument : ObservableObject
{
    /// <summary>
    /// Built only through OpenFile (which sets Document) and OpenDiffText (which sets Diff).
    /// Exactly one of the two is set.
    /// </summary>
    private EditorDocument(string fullPath, string relPath)
    {
        FullPath = fullPath;
        RelPath = relPath;
    }

    public string FullPath { get; }
    public string RelPath { get; }
    public string FileName => Path.GetFileName(FullPath);
    public bool IsDiff => Diff != null;
    public string Title => FileName;
    public string IconKind => IsDiff ? "diff" : FileIcons.KindFor(FullPath);

    // Proyecto al que pertenece el archivo.
    [ObservableProperty]
    private string? _project;

    // Tono del proyecto para la pestaña.
    [ObservableProperty]
    private Brush? _projectBrush;

    /// <summary>
    /// A diff tab uses the "diff" icon, so it takes no per-file tint.
    /// </summary>
    public Brush? IconTint => IsDiff ? null : ThemeManager.TintBrush(FileIcons.TintFor(FullPath));

    // Si el archivo trae su propio tono.
    public bool HasIconTint => IconTint != null;

    // Aviso mostrado con la pestaña.
    [ObservableProperty]
    private string? _hint;

    // Ruta mostrada en el tooltip; si falta, la relativa.
    [ObservableProperty]
    private string? _displayPath;

    /// <summary>
    /// TabTip is computed, so it needs its own notification when DisplayPath changes.
    /// </summary>
    partial void OnDisplayPathChanged(string? value) => OnPropertyChanged(nameof(TabTip));

    public string TabTip => DisplayPath ?? RelPath;

    public override string ToString() => IsDiff ? $"Cambios en {FileName}" : FileName;

    public TextDocument? Document { get; private set; }
    public IHighlightingDefinition? Highlighting { get; private set; }

    public void RefreshHighlighting()
    {
        // A diff tab never gets a highlighting definition, so this leaves it unset.
        if (IsDiff)
        {
            return;
        }

        Highlighting = DarkHighlighting.ForFile(FullPath);
        OnPropertyChanged(nameof(Highlighting));
    }

    public IReadOnlyList<DiffLine>? Diff { get; private set; }
    public string? DiffSummary { get; private set; }
    [ObservableProperty]
    private bool _isDirty;

    [ObservableProperty]
    private string? _baseline;
    [ObservableProperty]
    private string? _baselineLabel;

    // Archivo del workspace abierto como pestaña de edición.
    public static EditorDocument OpenFile(string root, string fullPath)
    {
        var doc = new EditorDocument(fullPath, Path.GetRelativePath(root, fullPath))
        {
            Highlighting = DarkHighlighting.ForFile(fullPath),
            Document = new TextDocument(),
        };
        // Every edit marks the document dirty, except the programmatic text swap inside Reload.
        doc.Document.TextChanged += (_, _) =>
        {
            if (!doc._suppressDirty)
            {
                doc.IsDirty = true;
            }
        };
        // Reload reads the file here. A missing or unreadable file throws to the caller.
        doc.Reload();
        return doc;
    }

    public static EditorDocument OpenDiff(FileChange change)
    {
        return OpenDiffText(change.FullPath, change.RelPath, change.BeforeText, change.AfterText, $"{change.RelPath} · {change.Summary}");
    }

    // Diff de texto arbitrario (p. ej. un archivo del repo contra la rama base).
    public static EditorDocument OpenDiffText(string fullPath, string relPath, string before, string after, string summary)
    {
        var doc = new EditorDocument(fullPath, relPath)
        {
            _before = before,
            _after = after,
            DiffSummary = summary,
        };
        doc.RebuildDiff();
        return doc;
    }

    // Diff con el archivo entero o solo con unas líneas de contexto.
    [ObservableProperty]
    private bool _showWholeFile = true;

    partial void OnShowWholeFileChanged(bool value) => RebuildDiff();

    [RelayCommand]
    private void ToggleWholeFile() => ShowWholeFile = !ShowWholeFile;

    // Índice de la primera línea con cambio, para abrir el diff ahí.
    public int FirstChange { get; private set; }

    private void RebuildDiff()
    {
        // Passing -1 asks for the whole file; 3 asks for three lines of context around each
        // change.
        Diff = Checkpoint.Diff(_before, _after, ShowWholeFile ? -1 : 3);
        // FindIndex gives -1 when nothing changed, and that is clamped to 0 so the diff opens at
        // the top.
        FirstChange = Math.Max(0, Diff.ToList().FindIndex(l => l.Kind is DiffLineKind.Added or DiffLineKind.Removed));
        OnPropertyChanged(nameof(Diff));
    }

    public void Reload()
    {
        if (Document == null)
        {
            return;                       // un diff no puede recargarse desde disco
        }

        // Defaults to UTF-8 without a BOM. A BOM in the file overrides this, and the detected
        // encoding is kept so Save writes the file back the same way.
        using var reader = new StreamReader(FullPath, new System.Text.UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
        string text = reader.ReadToEnd();
        _encoding = reader.CurrentEncoding;

        // Suppressed so that loading doesn't mark the tab dirty. Clearing the undo stack stops
        // undo from returning to the previous contents.
        _suppressDirty = true;
        Document.Text = text;
        Document.UndoStack.ClearAll();
        _suppressDirty = false;
        IsDirty = false;
        // Stored so ChangedOnDisk can tell our own load apart from an external write.
        _loadedWriteTime = File.GetLastWriteTimeUtc(FullPath);
    }

    public void Save()
    {
        if (Document == null)
        {
            return;
        }

        // Writes with the encoding found at load time.
        File.WriteAllText(FullPath, Document.Text, _encoding);
        IsDirty = false;
        Hint = null;
        // Taken after the write. Otherwise our own save would look like an external change.
        _loadedWriteTime = File.GetLastWriteTimeUtc(FullPath);
    }

    /// <summary>
    /// A deleted file also counts as changed on disk.
    /// </summary>
    public bool ChangedOnDisk => !File.Exists(FullPath)
                                 || File.GetLastWriteTimeUtc(FullPath) != _loadedWriteTime;

    private DateTime _loadedWriteTime;
    private bool _suppressDirty;
    private string _before = "";
    private string _after = "";
    private System.Text.Encoding _encoding = new System.Text.UTF8Encoding(false);
}

// Mensaje del chat.
public sealed partial class ChatMessage(ChatRole role, string text) : ObservableObject
{
    public ChatRole Role { get; } = role;

    [ObservableProperty]
    private string _text = text;
    // Lo escrito por el usuario que empieza por '/' es un comando.
    public bool IsCommand => Role == ChatRole.User && Text.StartsWith('/');

    /// <summary>
    /// Defaults to an empty list, never null.
    /// </summary>
    public IReadOnlyList<string> Images { get; init; } = Array.Empty<string>();
}

// Tarjeta de permiso: muestra lo que se pide y, una vez resuelta, lo decidido.
public sealed partial class PermissionCard(PermissionRequest request) : ObservableObject
{
    public PermissionRequest Request { get; } = request;

    public string Title => Request.Title;
    public string Subject => Request.Subject;
    public string Description => Request.Description;
    /// <summary>
    /// These two tools run shell commands, so their cards show the subject as a command.
    /// </summary>
    public bool IsCommand => Request.ToolName is "Bash" or "PowerShell";

    // Solo se resuelve una vez.
    [ObservableProperty]
    private bool _isPending = true;

    [ObservableProperty]
    private string? _result;

    public void Resolve(PermissionDecision decision, string result)
    {
        // Later clicks are ignored. TrySetResult also tolerates a decision that was already
        // completed.
        if (!IsPending)
        {
            return;
        }

        IsPending = false;
        Result = result;
        Request.Decision.TrySetResult(decision);
    }
}

// Grupo de cambios de archivos, para revisarlos desde el chat.
public sealed class ChangeSet(IEnumerable<FileChange> changes) : ObservableObject
{
    /// <summary>
    /// The rows are built once from the changes passed in. The set does not follow later changes.
    /// </summary>
    public ObservableCollection<ChangeRow> Changes { get; } = [.. changes.Select(c => new ChangeRow(c))];

    public string Title => $"{Changes.Count} {(Changes.Count == 1 ? "archivo cambiado" : "archivos cambiados")}";
    public string? Id { get; init; }
    public bool IsHistory { get; init; }
}
