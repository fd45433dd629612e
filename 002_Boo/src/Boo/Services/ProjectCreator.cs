/*
 * Scaffolds a new project from one of the listed templates and, when asked, makes it a git
 * repository and connects it to Boo. A template's Key picks the branch in CreateAsync. The empty,
 * python, c, cpp and java templates are written out as files directly. Rust, react and every other
 * key run a command-line tool through Run, which turns a non-zero exit code into an exception.
 * After the template step, CreateAsync may run git init and ProjectConnector.Connect, then returns
 * the project folder.
 */
using Boo.Ai;

namespace Boo.Services;

/// <summary>Una plantilla para crear un proyecto nuevo.</summary>
public sealed record ProjectTemplate(
    string Key, string Name, string Description, string? Requires, string SampleFile, string Keywords = "")
{
    /// <summary>El icono (ícono) con la carita de su lenguaje, igual que en el explorador.</summary>
    public string IconKind => Workspace.FileIcons.KindFor(SampleFile);

    /// <summary>
    /// Si encaja con una búsqueda: todas las palabras tienen que aparecer en el
    /// nombre, la descripción, las palabras clave o lo que necesita.
    /// </summary>
    public bool Matches(string query)
    {
        // A null Requires interpolates as an empty string. Each word is checked on its own, so
        // "web c#" matches webapi: "web" is in its Name and "c#" is in its Keywords. An empty or
        // all-space query gives no words, and All over no words is true, so every template
        // matches.
        string haystack = $"{Name} {Description} {Keywords} {Requires}";
        return query.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .All(word => haystack.Contains(word, StringComparison.CurrentCultureIgnoreCase));
    }
}

/// <summary>Crea un proyecto nuevo ejecutando lo que toque en la CLI.</summary>
public static class ProjectCreator
{
    /// <summary>
    /// Maps every character that is not a letter or digit to '_' and lowercases the rest. It then
    /// trims underscores at both ends but keeps inner runs. It falls back to "app" when nothing is
    /// left and prefixes "app_" when the result starts with a digit. Examples: "My-App 2" gives
    /// "my_app_2", "3d.tool" gives "app_3d_tool", "---" gives "app". The result names the CMake
    /// target, the Cargo package and the Java package.
    /// </summary>
    static string Identifier(string name)
    {
        string id = new(name.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '_').ToArray());
        id = id.Trim('_');
        return id.Length == 0 ? "app" : char.IsDigit(id[0]) ? "app_" + id : id;
    }

    /// <summary>
    /// Templates with a null Requires (python, empty, c, cpp and java) count as available without
    /// any lookup. The others need their executable to be found on PATH.
    /// </summary>
    public static bool IsAvailable(ProjectTemplate t) =>
        t.Requires is null || ProcessRunner.FindOnPath(t.Requires) is not null;

    /// <summary>null si el nombre vale; si no, el motivo.</summary>
    public static string? ValidateName(string name)
    {
        // This check must come first, because it guarantees name[0] exists for the digit check
        // below.
        if (string.IsNullOrWhiteSpace(name))
            return "Ponle un nombre.";
        if (name != name.Trim())
            return "Sin espacios al principio ni al final.";
        // The set of invalid file-name characters comes from the running platform. Inner spaces
        // are rejected separately, since spaces are valid in file names.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains(' '))
            return "Solo letras, números, «-», «_» y «.» (sin espacios).";
        if (char.IsDigit(name[0]))
            return "Que no empiece por un número (los proyectos .NET no lo permiten).";
        return null;
    }

    /// <summary>
    /// Returns the full path of the project folder. It throws InvalidOperationException when the
    /// folder already has entries, when a required tool is missing, or when any command exits with
    /// a non-zero code.
    /// </summary>
    public static async Task<string> CreateAsync(
        ProjectTemplate template,
        string name,
        string parentDir,
        bool git,
        bool connectToBoo,
        AppSettings settings,
        Action<string> log,
        CancellationToken ct)
    {
        string folder = Path.Combine(parentDir, name);
        // An existing but empty folder is accepted, which is why the rust branch switches between
        // cargo new and cargo init.
        if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
            throw new InvalidOperationException($"Ya existe una carpeta «{name}» con cosas dentro en {parentDir}.");
        // The parent must exist because it is the working directory for cargo and npm, which
        // create the project folder themselves.
        Directory.CreateDirectory(parentDir);

        switch (template.Key)
        {
            case "empty":
                Directory.CreateDirectory(folder);
                await File.WriteAllTextAsync(Path.Combine(folder, "README.md"), $"# {name}\n", ct);
                break;

            case "python":
                Directory.CreateDirectory(folder);
                await File.WriteAllTextAsync(Path.Combine(folder, "main.py"),
                    "def main() -> None:\n    print(\"Hola desde " + name + "\")\n\n\nif __name__ == \"__main__\":\n    main()\n", ct);
                await File.WriteAllTextAsync(Path.Combine(folder, "requirements.txt"), "", ct);
                await File.WriteAllTextAsync(Path.Combine(folder, "README.md"),
                    $"# {name}\n\n```powershell\npython -m venv .venv\n.venv\\Scripts\\Activate.ps1\npip install -r requirements.txt\npython main.py\n```\n", ct);
                if (git)
                    await File.WriteAllTextAsync(Path.Combine(folder, ".gitignore"),
                        ".venv/\n__pycache__/\n*.pyc\n.env\n", ct);
                break;

            case "c":
            case "cpp":
                // C and C++ share one branch. The key only chooses the source file name, the
                // sample code and the CMake language settings.
                bool cpp = template.Key == "cpp";
                string id = Identifier(name);
                string src = cpp ? "main.cpp" : "main.c";
                Directory.CreateDirectory(Path.Combine(folder, "src"));
                await File.WriteAllTextAsync(Path.Combine(folder, "src", src), cpp
                    ? "#include <iostream>\n\nint main()\n{\n    std::cout << \"Hola desde " + name + "\\n\";\n    return 0;\n}\n"
                    : "#include <stdio.h>\n\nint main(void)\n{\n    printf(\"Hola desde " + name + "\\n\");\n    return 0;\n}\n", ct);
                await File.WriteAllTextAsync(Path.Combine(folder, "CMakeLists.txt"), cpp
                    ? $"cmake_minimum_required(VERSION 3.20)\nproject({id} LANGUAGES CXX)\n\nset(CMAKE_CXX_STANDARD 20)\nset(CMAKE_CXX_STANDARD_REQUIRED ON)\n\nadd_executable({id} src/main.cpp)\n"
                    : $"cmake_minimum_required(VERSION 3.20)\nproject({id} LANGUAGES C)\n\nset(CMAKE_C_STANDARD 17)\nset(CMAKE_C_STANDARD_REQUIRED ON)\n\nadd_executable({id} src/main.c)\n", ct);
                await File.WriteAllTextAsync(Path.Combine(folder, "README.md"),
                    $"# {name}\n\n```powershell\ncmake -S . -B build\ncmake --build build\n.\\build\\Debug\\{id}.exe   # con Visual Studio (con MinGW: .\\build\\{id}.exe)\n```\n", ct);
                if (git)
                    await File.WriteAllTextAsync(Path.Combine(folder, ".gitignore"),
                        "build/\nout/\n*.o\n*.obj\n*.exe\n*.pdb\n.vs/\n", ct);
                break;

            case "rust":
            {
                string cargo = ProcessRunner.FindOnPath("cargo")
                               ?? throw new InvalidOperationException("Falta Rust (cargo). Instálalo desde rustup.rs.");
                log("Creando el proyecto con Cargo…");
                // --vcs none stops Cargo from creating its own repository. Git is handled once for
                // all templates after the switch, and only the .gitignore is written here.
                await Run(cargo, [Directory.Exists(folder) ? "init" : "new", folder, "--name", Identifier(name), "--vcs", "none"], parentDir, log, ct);   // «new» no acepta una carpeta que ya existe (vacía)
                if (git)
                    await File.WriteAllTextAsync(Path.Combine(folder, ".gitignore"), "/target\n", ct);
                break;
            }

            case "java":
            {
                string classId = Identifier(name);
                string pkg = Path.Combine(folder, "src", "main", "java", classId);
                Directory.CreateDirectory(pkg);
                string testDir = Path.Combine(folder, "src", "test", "java", classId);
                Directory.CreateDirectory(testDir);
                await File.WriteAllTextAsync(Path.Combine(pkg, "App.java"),
                    $"package {classId};\n\npublic class App {{\n    public static void main(String[] args) {{\n        System.out.println(\"Hola desde {name}\");\n    }}\n}}\n", ct);
                await File.WriteAllTextAsync(Path.Combine(folder, "pom.xml"),
                    $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<project xmlns=\"http://maven.apache.org/POM/4.0.0\"\n         xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"\n         xsi:schemaLocation=\"http://maven.apache.org/POM/4.0.0 https://maven.apache.org/xsd/maven-4.0.0.xsd\">\n  <modelVersion>4.0.0</modelVersion>\n  <groupId>{classId}</groupId>\n  <artifactId>{classId}</artifactId>\n  <version>1.0.0</version>\n  <packaging>jar</packaging>\n\n  <properties>\n    <maven.compiler.release>21</maven.compiler.release>\n    <project.build.sourceEncoding>UTF-8</project.build.sourceEncoding>\n  </properties>\n\n  <build>\n    <plugins>\n      <plugin>\n        <groupId>org.apache.maven.plugins</groupId>\n        <artifactId>maven-jar-plugin</artifactId>\n        <version>3.4.2</version>\n        <configuration>\n          <archive>\n            <manifest>\n              <mainClass>{classId}.App</mainClass>\n            </manifest>\n          </archive>\n        </configuration>\n      </plugin>\n    </plugins>\n  </build>\n</project>\n", ct);
                await File.WriteAllTextAsync(Path.Combine(folder, "README.md"),
                    $"# {name}\n\n```powershell\nmvn package\njava -jar target\\{classId}-1.0.0.jar\n\n# sin Maven (JDK 21):\njava src\\main\\java\\{classId}\\App.java\n```\n", ct);
                if (git)
                    await File.WriteAllTextAsync(Path.Combine(folder, ".gitignore"),
                        "target/\n*.class\n.idea/\n*.iml\n", ct);
                break;
            }

            case "react":
            {
                string npm = ProcessRunner.FindOnPath("npm")
                             ?? throw new InvalidOperationException("Falta Node.js (npm). Instálalo desde «Agentes…» o nodejs.org.");
                log("Creando la web con Vite…");
                // Vite creates a folder called name inside parentDir, so it runs from parentDir.
                // The "--" forwards the template and no-interactive flags to the Vite creator
                // instead of to npm.
                await Run(npm, ["create", "vite@latest", name, "--", "--template", "react-ts", "--no-interactive"], parentDir, log, ct);
                log("Instalando las dependencias (npm install)… puede tardar un poco.");
                // npm install runs inside the folder Vite has just created, so it depends on the
                // previous command having succeeded.
                await Run(npm, ["install"], folder, log, ct);
                break;
            }

            // Any key not handled above (console, webapi, blazor, wpf, classlib) is passed to
            // dotnet new as the template short name. The solution goes in the project folder, the
            // project goes in src/name, and sln add links the two.
            default:
            {
                string dotnet = ProcessRunner.FindOnPath("dotnet")
                                ?? throw new InvalidOperationException("Falta el SDK de .NET (dotnet).");
                // The folder has to exist before the first Run call because it is used as that
                // command's working directory.
                Directory.CreateDirectory(folder);
                log("Creando la solución…");
                await Run(dotnet, ["new", "sln", "-n", name, "-o", folder], folder, log, ct);
                log("Creando el proyecto (" + template.Name + ")…");
                string projectDir = Path.Combine(folder, "src", name);
                await Run(dotnet, ["new", template.Key, "-n", name, "-o", projectDir], folder, log, ct);
                await Run(dotnet, ["sln", "add", projectDir], folder, log, ct);
                if (git)
                    await Run(dotnet, ["new", "gitignore", "-o", folder], folder, log, ct);
                await File.WriteAllTextAsync(Path.Combine(folder, "README.md"),
                    $"# {name}\n\n```powershell\ndotnet build\ndotnet run --project src/{name}\n```\n", ct);
                break;
            }
        }

        // If git is not on PATH, the repository step is skipped without any message. Any
        // .gitignore written above still stays in the folder.
        if (git && ProcessRunner.FindOnPath("git") is { } gitExe)
        {
            log("Creando el repositorio git…");
            await Run(gitExe, ["init"], folder, log, ct);
        }

        if (connectToBoo)
        {
            log("Conectando a Boo (CLAUDE.md, AGENTS.md, .mcp.json)…");
            // The list of actions returned by Connect is discarded here, so errors it reports as
            // text do not reach the log callback.
            ProjectConnector.Connect(folder, settings);
        }

        log("Listo.");
        return folder;
    }

    static async Task Run(string exe, string[] args, string cwd, Action<string> log, CancellationToken ct)
    {
        // The output is only used to build the exception message when the exit code is non-zero.
        var (code, output) = await ProcessRunner.RunAsync(exe, args, cwd, "", log, ct);
        if (code != 0)
            throw new InvalidOperationException(
                $"«{Path.GetFileNameWithoutExtension(exe)} {string.Join(' ', args)}» falló (código {code}).\n{output}");
    }

    /// <summary>
    /// List order is the order in which the templates are exposed. SampleFile is used only to pick
    /// the icon kind, and Requires drives both IsAvailable and the search text.
    /// </summary>
    public static readonly IReadOnlyList<ProjectTemplate> Templates =
    [
        new("console", "Consola .NET", "Programa de consola en C#, con su solución (.slnx).", "dotnet",
            "Program.cs", "c# csharp dotnet net consola terminal cli"),
        new("webapi", "API web ASP.NET Core", "API REST en C# con ASP.NET Core, con su solución.", "dotnet",
            "Program.cs", "c# csharp dotnet net api rest web backend servidor aspnet"),
        new("react", "React + Vite", "Web con React, TypeScript y Vite, con las dependencias instaladas.", "npm",
            "App.tsx", "web frontend javascript typescript js ts node spa"),
        new("python", "Python", "main.py, requirements.txt y README, listo para un entorno virtual.", null,
            "main.py", "py script datos data ia ml"),
        new("blazor", "Blazor Web App", "Aplicación web interactiva en C# con Blazor, con su solución.", "dotnet",
            "App.razor", "c# csharp dotnet net web frontend razor"),
        new("empty", "Carpeta vacía", "Solo la carpeta, con un README. Para empezar de cero o pedírselo todo a la IA.", null,
            "README.md", "vacío vacio nada empezar cero"),
        new("wpf", "Aplicación WPF", "Programa de escritorio de Windows en C# con WPF, con su solución.", "dotnet",
            "MainWindow.xaml", "c# csharp dotnet net escritorio desktop windows xaml ventana"),
        new("classlib", "Biblioteca de clases .NET", "Una librería en C# para usar desde otros proyectos.", "dotnet",
            "Class1.cs", "c# csharp dotnet net librería libreria library dll paquete nuget"),

        new("c", "C", "main.c con CMake: compila con Visual Studio, MinGW o Clang.", null,
            "main.c", "cmake gcc clang msvc nativo"),
        new("cpp", "C++", "main.cpp con CMake (C++20): compila con Visual Studio, MinGW o Clang.", null,
            "main.cpp", "cpp c++ cmake gcc clang msvc nativo"),
        new("rust", "Rust", "Proyecto de Cargo con src/main.rs, listo para «cargo run».", "cargo",
            "main.rs", "cargo rs nativo"),
        new("java", "Java", "Proyecto Maven (Java 21) con su clase principal, listo para «mvn package».", null,
            "App.java", "maven jdk jvm"),
    ];
}
