using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Threading.Channels;

namespace Boo.Ai;

/// <summary>
/// Lanza los programas de consola que usa Boo (agentes, git, dotnet, npm…): les da su entrada,
/// pasa cada línea de su salida según llega y devuelve el código de salida con lo que dijeron
/// por la salida de error.
/// </summary>
public static class ProcessRunner
{
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    /// <summary>
    /// El PATH de ahora: en Windows el de la máquina y el del usuario tal como están en el
    /// registro (lo que se instaló con Boo abierto ya cuenta), y después el del proceso.
    /// </summary>
    public static string FreshPath()
    {
        var process = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!OperatingSystem.IsWindows()) return process;
        var parts = new[]
            {
                Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine),
                Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User),
                process,
            }
            .SelectMany(p => (p ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        return string.Join(Path.PathSeparator, parts);
    }

    /// <summary>
    /// Busca un comando como lo haría la consola: en cada carpeta del PATH, y en Windows con
    /// las extensiones de PATHEXT (.exe, .cmd…). Null si no está.
    /// </summary>
    public static string? FindOnPath(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        string[] exts = OperatingSystem.IsWindows() && !Path.HasExtension(name)
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD")
                .Split(';', StringSplitOptions.RemoveEmptyEntries)
            : [""];
        foreach (var dir in FreshPath().Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var ext in exts)
            {
                string candidate;
                try { candidate = Path.Combine(dir.Trim('"'), name + ext); }
                catch (ArgumentException) { continue; }
                if (File.Exists(candidate) && (OperatingSystem.IsWindows()
                        || (File.GetUnixFileMode(candidate) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0))
                    return candidate;
            }
        }
        return null;
    }

    /// <summary>La ruta relativa a <paramref name="root"/> para enseñarla; la de fuera, tal cual.</summary>
    public static string Rel(string? path, string root)
    {
        if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path)) return path ?? "";
        var rel = Path.GetRelativePath(root, path);
        return rel.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(rel) ? path : rel;
    }

    /// <summary>
    /// Ejecuta <paramref name="exe"/> en <paramref name="cwd"/> con <paramref name="stdin"/> como entrada y
    /// llama a <paramref name="onLine"/> con cada línea de su salida. Con <paramref name="live"/> la entrada
    /// sigue abierta y recibe cada línea que llegue por ese canal hasta que se complete. Cuando
    /// <paramref name="answeredEnough"/> dice que ya respondió todo y, cerrada la entrada, el proceso sigue
    /// vivo, se le cierra. Devuelve el código de salida y lo que escribió por la salida de error.
    /// </summary>
    public static async Task<(int Code, string Error)> RunAsync(
        string exe, IEnumerable<string> args, string cwd, string stdin, Action<string> onLine, CancellationToken ct,
        Func<bool>? answeredEnough = null, ChannelReader<string>? live = null,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        var psi = new ProcessStartInfo(exe)
        {
            WorkingDirectory = cwd,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = Utf8,
            StandardOutputEncoding = Utf8,
            StandardErrorEncoding = Utf8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["PATH"] = FreshPath();
        foreach (var (key, value) in environment ?? new Dictionary<string, string>())
            psi.Environment[key] = value;

        using var process = Process.Start(psi) ?? throw new InvalidOperationException($"No se pudo lanzar {exe}.");
        using var kill = ct.Register(() => Kill(process));
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        using var exited = CancellationTokenSource.CreateLinkedTokenSource(ct);

        var input = Task.Run(async () =>
        {
            try
            {
                await process.StandardInput.WriteAsync(stdin);
                await process.StandardInput.FlushAsync();
                if (live is not null)
                {
                    await foreach (var line in live.ReadAllAsync(exited.Token))
                    {
                        await process.StandardInput.WriteAsync(line);
                        await process.StandardInput.FlushAsync();
                    }
                }
                process.StandardInput.Close();
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
            {
                // El proceso ya no lee: ha terminado o se ha cancelado.
            }
        }, CancellationToken.None);

        // Si ya respondió todo y, con la entrada cerrada, sigue sin salir, no hay nada más que esperar.
        var linger = answeredEnough is null ? Task.CompletedTask : Task.Run(async () =>
        {
            await input;
            while (!process.HasExited)
            {
                await Task.WhenAny(process.WaitForExitAsync(CancellationToken.None), Task.Delay(TimeSpan.FromSeconds(3)));
                if (!process.HasExited && answeredEnough()) Kill(process);
            }
        }, CancellationToken.None);

        while (await process.StandardOutput.ReadLineAsync(CancellationToken.None) is { } line)
            onLine(line);

        await process.WaitForExitAsync(CancellationToken.None);
        exited.Cancel();
        await input;
        await linger;
        ct.ThrowIfCancellationRequested();
        return (process.ExitCode, (await error).Trim());
    }

    private static void Kill(Process process)
    {
        try { process.Kill(entireProcessTree: true); }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
    }
}
