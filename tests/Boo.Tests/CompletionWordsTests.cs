/*
 * Tests for editor completion data. LanguageInfo.For maps a file extension to a language.
 * ProjectWords collects identifiers from the project files of a language, and it can be empty at
 * first, so tests poll it. DocumentSymbols.At splits the names in one document into those visible
 * at the caret and those hidden from it.
 */
using System.Runtime.CompilerServices;
using Boo.Services;
using Boo.Workspace;
using Boo.Workspace.Completion;

namespace Boo.Tests;

public sealed class CompletionWordsTests
{
    static readonly LanguageInfo CSharp = LanguageInfo.For("a.cs")!;
    static readonly LanguageInfo Python = LanguageInfo.For("a.py")!;

    static string Put(string root, string rel, string text)
    {
        var path = Path.Combine(root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Polls for up to 200 × 50 ms (ten seconds) until Get returns words for the language, then
    /// returns whatever Get returns at that point.
    /// </summary>
    static async Task<IReadOnlyList<string>> Words(ProjectWords words, LanguageInfo lang)
    {
        for (var i = 0; i < 200 && words.Get(lang).Count == 0; i++) await Task.Delay(50);
        return words.Get(lang);
    }

    [Fact]
    public void TheLanguageComesFromTheExtension()
    {
        // The upper-case .PY still gives python, so the extension match ignores case. A name with
        // no extension, or an unknown one, gives null.
        Assert.Equal("python", LanguageInfo.For("/x/A.PY")?.Id);
        Assert.Equal("typescriptreact", LanguageInfo.For("app.tsx")?.Id);
        Assert.Null(LanguageInfo.For("Makefile"));
        Assert.Null(LanguageInfo.For("notas.xyz"));
    }

    [Fact]
    public void FromTextGivesEachIdentifierOnceInOrder() =>
        Assert.Equal(["foo", "bar_1", "$el", "@at"], ProjectWords.FromText("foo(bar_1, $el) @at + a + foo - 9z"));

    [Fact]
    public async Task GetReadsTheProjectFilesOfTheLanguage()
    {
        var root = Temp.Folder();
        Put(root, "a.py", "def calcular(precio):\n    return precio + iva");
        Put(root, "sub/b.py", "class Carrito: pass");

        // The language keywords def, return, class and pass are absent. The order is ordinal, so
        // Carrito comes before calcular.
        Assert.Equal(["Carrito", "calcular", "iva", "precio"], await Words(new ProjectWords([root]), Python));
    }

    [Fact]
    public async Task GetSharesWordsInTheFamilyAndSkipsIgnoredFoldersAndBigFiles()
    {
        var root = Temp.Folder();
        Put(root, "a.js", "const desdeJs = 1");
        Put(root, "b.ts", "let desdeTs = 2");
        Put(root, "c.py", "desde_python = 3");
        Put(root, "node_modules/d.ts", "let dependencia = 4");
        Put(root, "bin/e.ts", "let compilado = 5");
        Put(root, "enorme.ts", "let gigante = 6;" + new string(' ', 1_000_001));

        // The .js and .ts words are shared, while Python words, node_modules, bin and the file
        // over a million characters are excluded.
        Assert.Equal(["desdeJs", "desdeTs"], await Words(new ProjectWords([root]), LanguageInfo.For("x.ts")!));
    }

    [Fact]
    public async Task InASpaceTheWordsComeFromItsProjects()
    {
        var parent = Temp.Folder();
        var api = Directory.CreateDirectory(Path.Combine(parent, "api")).FullName;
        Put(api, "pagos.py", "def cobrar(importe): pass");
        // GetUninitializedObject creates the ExplanationStore without running its constructor.
        // AllRoots must include the api project folder, because the space folder itself holds no
        // code.
        var space = new WorkspaceViewModel(ProjectSpace.Create("tienda", parent, [api], new AppSettings()), new SettingsStore(Temp.Folder()),
            (ExplanationStore)RuntimeHelpers.GetUninitializedObject(typeof(ExplanationStore)));

        // Como la ventana del espacio: su carpeta solo guarda boo-espacio.json.
        Assert.Equal(["cobrar", "importe"], await Words(new ProjectWords([.. space.AllRoots]), Python));
    }

    [Fact]
    public void InBraceLanguagesOnlyWhatIsDeclaredBeforeTheCaretInAnEnclosingBlockIsVisible()
    {
        var text = """
            class A {
                void Dos(int otro) { var ajeno = 1; }
                void Uno(int numero, string texto) {
                    var total = numero + 1;
                    if (total > 0) { int dentro = 2; }
                    var persona = new Persona() { Edad = total };
                    Action hecho = () => { };
                    /*aquí*/
                    var despues = 3;
                }
            }
            """;
        var caret = text.IndexOf("/*aquí*/");

        var full = DocumentSymbols.At(text, CSharp, caret);
        // Cutting the text at the caret leaves the braces open, as while typing. The result must
        // match the full text except that despues no longer exists.
        var typing = DocumentSymbols.At(text[..caret], CSharp, caret);   // aún sin cerrar las llaves

        // Names become visible only from an enclosing block before the caret. The braces of the
        // object initializer and of the empty lambda do not hide persona or hecho, while dentro
        // stays hidden because its if block is already closed.
        Assert.Equal(["numero", "texto", "total", "persona", "hecho"], full.Visible);
        Assert.Equal(["ajeno", "dentro", "despues", "otro"], full.Hidden.Order());
        Assert.Equal(["numero", "texto", "total", "persona", "hecho"], typing.Visible);
        Assert.Equal(["ajeno", "dentro", "otro"], typing.Hidden.Order());
    }

    [Fact]
    public void InPythonAssignmentsLoopVariablesAndParametersAreVisible()
    {
        var text = "total = 1\nfor item in lista:\n    x == 1\ndef f(self, a, b=2, *args, c: int = 3):\n    pass\n";

        // With the caret at 0, every name is still visible, so Python gets no position or block
        // scoping here. self is skipped, *args loses its star, and x == 1 is a comparison, not an
        // assignment.
        var symbols = DocumentSymbols.At(text, Python, 0);

        Assert.Equal(["total", "item", "a", "b", "args", "c"], symbols.Visible);
        Assert.Empty(symbols.Hidden);
    }
}
