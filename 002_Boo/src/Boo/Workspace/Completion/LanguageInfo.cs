/*
 * Maps a file path to the language the editor completes it in, and holds the fixed keyword list
 * offered for each language when no language server is available. For(path) looks up the extension
 * in All. Family groups languages that share one word list, such as TypeScript, JavaScript and
 * their JSX forms under "script". ProjectWords.Read uses the family to collect the extensions of
 * every language in it and reads those files together. It also uses the keyword list to drop
 * reserved words from the identifiers it finds.
 */
namespace Boo.Workspace.Completion;

/// <summary>
/// Un lenguaje del editor: su id de LSP (el que usa <see cref="Lsp.LanguageServers"/>), su nombre, la
/// familia con la que comparte palabras y sus palabras clave, para completar sin servidor.
/// </summary>
public sealed record LanguageInfo(string Id, string Name, string Family, IReadOnlyList<string> Keywords, string[] Extensions)
{
    /// <summary>
    /// Each literal below ends in a space before the +, so the joined pieces never fuse two words.
    /// RemoveEmptyEntries drops any doubled space.
    /// </summary>
    private static string[] Words(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    private static readonly string[] CSharp = Words(
        "abstract as async await base bool break byte case catch char checked class const continue decimal default delegate do " +
        "double else enum event explicit extern false finally fixed float for foreach get goto if implicit in init int interface " +
        "internal is lock long namespace new null object operator out override params partial private protected public readonly " +
        "record ref required return sbyte sealed set short sizeof static string struct switch this throw true try typeof uint " +
        "ulong unchecked unsafe ushort using var virtual void volatile when where while with yield");
    private static readonly string[] Java = Words(
        "abstract assert boolean break byte case catch char class const continue default do double else enum extends final " +
        "finally float for if implements import instanceof int interface long native new null package private protected public " +
        "record return short static super switch synchronized this throw throws transient true false try var void volatile while");
    private static readonly string[] Script = Words(
        "abstract any as async await boolean break case catch class const constructor continue debugger declare default delete " +
        "do else enum export extends false finally for from function get if implements import in instanceof interface keyof let " +
        "new null number of private protected public readonly return set static string super switch this throw true try type " +
        "typeof undefined unknown var void while yield");
    /// <summary>
    /// Some lists carry common built-in names beside reserved words, such as Python's print and
    /// len, Go's append and Rust's Vec. ProjectWords removes every listed word from a file's
    /// identifiers by exact, case-sensitive match.
    /// </summary>
    private static readonly string[] Python = Words(
        "False None True and as assert async await break class continue def del elif else except finally for from global if " +
        "import in is lambda nonlocal not or pass raise return self try while with yield print len range str int float list dict");
    private static readonly string[] Go = Words(
        "break case chan const continue default defer else fallthrough for func go goto if import interface map package range " +
        "return select struct switch type var nil true false string int error bool byte rune make append len");
    private static readonly string[] Rust = Words(
        "as async await break const continue crate dyn else enum extern false fn for if impl in let loop match mod move mut pub " +
        "ref return self Self static struct super trait true type unsafe use where while Some None Ok Err Option Result String Vec");
    /// <summary>
    /// One list serves both C and C++ (family "c"), so it mixes in C++ words such as class,
    /// template and nullptr.
    /// </summary>
    private static readonly string[] C = Words(
        "auto break case char class const constexpr continue default delete do double else enum extern false float for friend " +
        "goto if include inline int long namespace new nullptr private protected public return short signed sizeof static " +
        "struct switch template this throw true try typedef typename union unsigned using virtual void volatile while std");
    private static readonly string[] Php = Words(
        "abstract and array as break case catch class clone const continue declare default do echo else elseif empty extends " +
        "final finally fn for foreach function global if implements include interface isset namespace new null private " +
        "protected public require return static switch throw trait try unset use var while yield");
    private static readonly string[] Ruby = Words(
        "alias and begin break case class def defined do else elsif end ensure false for if in module next nil not or redo " +
        "rescue retry return self super then true undef unless until when while yield require attr_accessor puts");
    /// <summary>
    /// Shared by CSS, SCSS and Less. Hyphenated entries like font-size are offered whole, but
    /// ProjectWords' identifier pattern stops at a hyphen, so it cannot match them against file
    /// words.
    /// </summary>
    private static readonly string[] Css = Words(
        "display flex grid block inline none position absolute relative fixed sticky margin padding border color background " +
        "width height font font-size font-weight align-items justify-content gap transition transform important");
    private static readonly string[] Html = Words(
        "html head body div span section header footer main nav article aside button input form label select option textarea " +
        "table thead tbody tr td th ul ol li img a script style link meta title class id href src type");
    /// <summary>
    /// Upper case only. Because the keyword filter in ProjectWords is ordinal, a lower-case select
    /// written in a .sql file still counts as a project word.
    /// </summary>
    private static readonly string[] Sql = Words(
        "SELECT FROM WHERE INSERT INTO VALUES UPDATE SET DELETE CREATE TABLE ALTER DROP INDEX JOIN LEFT RIGHT INNER OUTER ON " +
        "GROUP BY ORDER HAVING AS AND OR NOT NULL PRIMARY KEY FOREIGN REFERENCES DISTINCT LIMIT UNION");
    private static readonly string[] Shell = Words(
        "if then else elif fi for while do done case esac function return local export echo exit in");

    /// <summary>
    /// No extension appears under two languages here, so the order matters to For only if one is
    /// ever added twice; For then takes the entry listed first. JSON and YAML have no keywords and
    /// form their own "data" family.
    /// </summary>
    public static readonly IReadOnlyList<LanguageInfo> All =
    [
        new("csharp", "C#", "csharp", CSharp, [".cs", ".csx"]),
        new("java", "Java", "java", Java, [".java"]),
        new("typescript", "TypeScript", "script", Script, [".ts", ".mts", ".cts"]),
        new("typescriptreact", "TypeScript (JSX)", "script", Script, [".tsx"]),
        new("javascript", "JavaScript", "script", Script, [".js", ".mjs", ".cjs"]),
        new("javascriptreact", "JavaScript (JSX)", "script", Script, [".jsx"]),
        new("python", "Python", "python", Python, [".py"]),
        new("go", "Go", "go", Go, [".go"]),
        new("rust", "Rust", "rust", Rust, [".rs"]),
        new("c", "C", "c", C, [".c", ".h"]),
        new("cpp", "C++", "c", C, [".cpp", ".hpp", ".cc", ".cxx", ".hh"]),
        new("php", "PHP", "php", Php, [".php"]),
        new("ruby", "Ruby", "ruby", Ruby, [".rb"]),
        new("html", "HTML", "markup", Html, [".html", ".htm", ".vue", ".svelte", ".razor", ".cshtml"]),
        new("css", "CSS", "style", Css, [".css"]),
        new("scss", "SCSS", "style", Css, [".scss"]),
        new("less", "Less", "style", Css, [".less"]),
        new("json", "JSON", "data", [], [".json", ".jsonc"]),
        new("yaml", "YAML", "data", [], [".yml", ".yaml"]),
        new("sql", "SQL", "sql", Sql, [".sql"]),
        new("shellscript", "Shell", "shell", Shell, [".sh", ".bash"]),
    ];

    /// <summary>El lenguaje de un archivo por su extensión; null si no se conoce.</summary>
    public static LanguageInfo? For(string path)
    {
        // GetExtension keeps the dot and returns only the last one, so "types.d.ts" gives ".ts"
        // and TypeScript. A name without a dot, such as "Makefile", gives "", which no entry
        // lists, so the result is null.
        var ext = Path.GetExtension(path);
        // The comparison ignores case, so "Program.CS" still finds C#.
        return All.FirstOrDefault(l => l.Extensions.Contains(ext, StringComparer.OrdinalIgnoreCase));
    }
}
