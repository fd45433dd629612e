using System.IO;

namespace Boo.Ai;

/// <summary>Un agente que Boo conoce y sabe instalar / iniciar sesión.</summary>
public sealed record KnownAgent(
    string Name,           // "Codex"
    string Vendor,         // "OpenAI"
    string Command,         // "codex" (en PATH tras instalarlo)
    string? NpmPackage,     // "@openai/codex"
    string? InstallScript,  // script completo si NO es npm; null if it uses NpmPackage
    string LoginArgs,       // "login"
    string? CredentialsFile,  // ruta donde se guarda el inicio de sesión (null = no sabemos; el agente decide)
    string LoginNote);      // mensaje corto para el panel

/// <summary>
/// Builds install and login commands for the agents in All and runs them in a visible PowerShell
/// window.
/// </summary>
public static class AgentInstaller
{
    /// <summary>Dónde está el ejecutable del agente, o null si no está instalado.</summary>
    public static string? Locate(KnownAgent a)
    {
        // Instalado por Boo (script oficial) → sus carpetas, aunque el PATH de esta sesión aún no lo vea.
        if (a.Command == "claude") return ClaudeCodeProvider.Locate();
        // Every other command is resolved through the generic lookup.
        return GenericCliProvider.Resolve(a.Command);
    }

    /// <summary>¿Ya inició sesión? null = este agente no expone un archivo de credenciales.</summary>
    public static bool? IsLoggedIn(KnownAgent a) =>
        a.CredentialsFile is null ? null : File.Exists(a.CredentialsFile);

    /// <summary>Cuándo se guardó el inicio de sesión (para distinguir sesión nueva de credenciales de
    /// otra máquina). null si el agente no expone credenciales o no hay sesión.</summary>
    public static DateTime? CredentialsWrittenAt(KnownAgent a) =>
        a.CredentialsFile is not null && File.Exists(a.CredentialsFile) ? File.GetLastWriteTimeUtc(a.CredentialsFile) : null;

    /// <summary>¿La ruta del ejecutable está dentro de una carpeta «extensions» (la copia que trae la
    /// extensión de un editor)?</summary>
    public static bool IsEditorCopy(string? path) =>
        path is not null && path.Contains(Path.DirectorySeparatorChar + "extensions" + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);

    // ── Instalación y login desde la app ──────────────────────────────────
    // Casi todo pasa por node/npm. Si el usuario aún no tiene Node.js, el único requisito que
    // no se puede incluir es el propio runtime — Boo lo baja primero.
    public static bool HasNpm => ProcessRunner.FindOnPath("npm") is not null;

    public static string InstallScript(KnownAgent a)
    {
        // A custom install script overrides NpmPackage; Claude Code is set up this way.
        if (a.InstallScript is not null) return a.InstallScript;
        var npm = "npm install -g " + a.NpmPackage;
        // npm is checked on PATH when the script is built, not when it runs.
        if (HasNpm) return npm;
        // Sin Node.js todavía: el agente necesita Node y no se puede incluir dentro de la app,
        // así que primero lo pedimos con winget y luego seguimos con npm.
        return "Write-Host 'Primero instalo Node.js (lo necesita este agente)…' -ForegroundColor Yellow; "
             + "winget install -e --id OpenJS.NodeJS.LTS --accept-source-agreements --accept-package-agreements; "
             + "$env:Path = [Environment]::GetEnvironmentVariable('Path','Machine') + ';' + [Environment]::GetEnvironmentVariable('Path','User'); "
             + npm;
    }

    /// <summary>El comando de inicio de sesión, ya resuelto a ruta completa si hace falta.</summary>
    public static string LoginScript(KnownAgent a)
    {
        // If the agent cannot be located, this falls back to the bare command name and relies on
        // the fresh PATH that RunInTerminalAsync sets.
        var cmd = Locate(a) ?? a.Command;
        // Un inicio de sesión también abre el navegador; si no se abre de sí mismo, el eco lo muestra.
        return $"Write-Host '{Ps(a.LoginNote)}' -ForegroundColor Yellow; Write-Host ''; & '{Ps(cmd)}' {a.LoginArgs}".TrimEnd();
    }

    /// <summary>Corre el comando ya armado (login o instalación) en una ventana de PowerShell
    /// visible, y espera a que termine. Es lo que hace que el login no sea una orden "manual":
    /// el propio agente abre el navegador desde ahí.</summary>
    public static async Task RunInTerminalAsync(string title, string script)
    {
        // The caller's script is inserted as raw PowerShell code, while the echoed copy and the
        // literals go through Ps. For example, title "Codex" gives the window title "Boo · Codex".
        string full =
            // Título + PATH fresco (para que el agente recién instalado se encuentre).
            $"$host.UI.RawUI.WindowTitle = 'Boo · {Ps(title)}'; "
            + $"$env:Path = '{Ps(ProcessRunner.FreshPath())}'; "
            // Se ve qué se ejecuta.
            + $"Write-Host '> {Ps(script)}' -ForegroundColor DarkGray; Write-Host ''; {script}; "

            // Avisa y deja la ventana abierta para que se vea cómo terminó.
            + "Write-Host ''; Write-Host 'Listo. Ya puedes volver a Boo.' -ForegroundColor Green; "
            + "Read-Host 'Pulsa Enter para cerrar esta ventana' | Out-Null";

        var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = false,
            WorkingDirectory = Home,
        };
        // ArgumentList quotes each entry on its own, so the whole of full reaches -Command as a
        // single argument. Bypass stops the execution policy from blocking the scripts that the
        // command runs.
        foreach (var arg in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-Command", full })
            psi.ArgumentList.Add(arg);
        // Process.Start can return null, so that case is turned into an exception here.
        using var proc = System.Diagnostics.Process.Start(psi)
            ?? throw new System.InvalidOperationException("No se pudo abrir PowerShell.");
        // This only returns after the user presses Enter at the Read-Host prompt, so callers can
        // check the login state again once the window has closed.
        await proc.WaitForExitAsync();
    }

    /// <summary>
    /// This is only for single-quoted PowerShell literals, where doubling the quote is the only
    /// escape. For example, it's becomes it''s.
    /// </summary>
    private static string Ps(string s) => s.Replace("'", "''");   // escapa para un bloque de comillas simples

    /// <summary>
    /// Must stay declared above All: static initializers run in text order, and All's credential
    /// paths combine with Home.
    /// </summary>
    private static readonly string Home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);

    /// <summary>Los agentes que Boo sabe instalar y con los que sabe iniciar sesión.</summary>
    public static readonly IReadOnlyList<KnownAgent> All =
    [
        new KnownAgent("Claude Code", "Anthropic", "claude", null, "irm https://claude.ai/install.ps1 | iex", "auth login",
            Path.Combine(Home, ".claude", ".credentials.json"),
            "Se abre el navegador para que entres con tu cuenta de Claude. Cuando termine, cierra esta ventana."),
        new KnownAgent("Codex", "OpenAI · ChatGPT", "codex", "@openai/codex", null, "login",
            Path.Combine(Home, ".codex", "auth.json"),
            "Elige «Sign in with ChatGPT» y entra con tu cuenta de ChatGPT."),
        new KnownAgent("Gemini CLI", "Google", "gemini", "@google/gemini-cli", null, "",
            Path.Combine(Home, ".gemini", "oauth_creds.json"),
            "Elige «Login with Google» y entra con tu cuenta de Google."),
        new KnownAgent("GitHub Copilot CLI", "GitHub", "copilot", "@github/copilot", null, "", null,
            "Escribe /login y sigue los pasos con tu cuenta de GitHub (necesitas Copilot activo)."),
        new KnownAgent("Qwen Code", "Alibaba", "qwen", "@qwen-code/qwen-code", null, "", null,
            "Elige el inicio de sesión que te ofrezca y sigue los pasos."),
        new KnownAgent("OpenCode", "SST", "opencode", "opencode-ai", null, "auth login", null,
            "Elige el proveedor (Anthropic, OpenAI…) e inicia sesión o pega tu key."),
    ];
}
