namespace Boo.Tests;

/// <summary>Las pruebas que cambian el PATH: una tras otra y sin ninguna otra colección corriendo a la vez.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class PathCollection
{
    /// <summary>
    /// Tests that change PATH join this collection by this name.
    /// </summary>
    public const string Name = "PATH";
}

/// <summary>Una carpeta de ejecutables falsos delante del PATH (o sola, con <c>only</c>). Dispose deja el PATH como estaba.</summary>
sealed class FakeBin : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this holds PATH as it was before the
    /// change.
    /// </summary>
    readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    public string Dir { get; } = Temp.Folder();

    /// <summary>
    /// With only, Dir is the whole PATH, so nothing else can be found by bare name. That is why
    /// Claude uses /bin/cat.
    /// </summary>
    public FakeBin(bool only = false) =>
        Environment.SetEnvironmentVariable("PATH", only ? Dir : Dir + Path.PathSeparator + _path);

    public void Dispose() => Environment.SetEnvironmentVariable("PATH", _path);

    public string Script(string name, string body = "exit 0")
    {
        var path = Path.Combine(Dir, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // Owner read, write and execute. Without the execute bit the script cannot be run.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    /// <summary>Un claude que guarda sus argumentos y su entrada e imprime estas líneas de stream-json.</summary>
    public void Claude(params string[] lines) => Script("claude",
        $"printf '%s\\n' \"$@\" > '{Dir}/args'\n/bin/cat > '{Dir}/stdin'\n/bin/cat <<'EOF'\n{string.Join("\n", lines)}\nEOF");

    public string[] Args => File.ReadAllLines(Path.Combine(Dir, "args"));
    public string Stdin => File.ReadAllText(Path.Combine(Dir, "stdin"));

    public static readonly string[] PlanArgs =
        ["-p", "--permission-mode", "plan", "--strict-mcp-config", "--output-format", "stream-json", "--verbose"];
}
