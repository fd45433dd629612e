using System.IO;
using System.Text.Json;

namespace Boo.Workspace.Lsp;

/// <summary>Un servidor de lenguaje conocido, cómo conseguirlo (instalarlo) y cómo arrancarlo.</summary>
public sealed record LanguageServer(
    string Name,
    string[] LanguageIds,
    string Command,
    string[] Args,
    string InstallScript,
    string? Requires = null,
    string? RequiresHint = null);

/// <summary>
/// Catálogo de los servidores de lenguaje más útiles para programar (la mayoría se consigue por npm o un
/// instalador).
/// </summary>
public static class LanguageServers
{
    /// <summary>
    /// For returns the first entry whose LanguageIds contains the id, so an id listed twice would
    /// only ever reach the earlier server. HTML, CSS and JSON share one npm package, so installing
    /// any of them also puts the other two commands on the PATH.
    /// </summary>
    public static readonly IReadOnlyList<LanguageServer> All =
    [
        new("csharp-ls", ["csharp"], "csharp-ls", [],
            InstallScript: "dotnet tool install --global csharp-ls",
            Requires: "dotnet", RequiresHint: "Necesita el SDK de .NET (dotnet)."),
        new("TypeScript", ["typescript", "typescriptreact", "javascript", "javascriptreact"],
            "typescript-language-server", ["--stdio"],
            InstallScript: Npm("typescript-language-server typescript")),
        new("Pyright", ["python"], "pyright-langserver", ["--stdio"],
            InstallScript: Npm("pyright")),
        new("gopls", ["go"], "gopls", [],
            InstallScript: "go install golang.org/x/tools/gopls@latest",
            Requires: "go", RequiresHint: "Necesita Go instalado (go.dev/dl)."),
        new("rust-analyzer", ["rust"], "rust-analyzer", [],
            InstallScript: "rustup component add rust-analyzer",
            Requires: "rustup", RequiresHint: "Necesita Rust instalado con rustup (rustup.rs)."),
        new("clangd", ["c", "cpp"], "clangd", [],
            InstallScript: "winget install -e --id LLVM.LLVM --accept-source-agreements --accept-package-agreements"),
        new("Intelephense", ["php"], "intelephense", ["--stdio"],
            InstallScript: Npm("intelephense")),
        new("Solargraph", ["ruby"], "solargraph", ["stdio"],
            InstallScript: "gem install solargraph",
            Requires: "gem", RequiresHint: "Necesita Ruby instalado (rubyinstaller.org)."),
        new("HTML", ["html"], "vscode-html-language-server", ["--stdio"],
            InstallScript: Npm("vscode-langservers-extracted")),
        new("CSS", ["css", "scss", "less"], "vscode-css-language-server", ["--stdio"],
            InstallScript: Npm("vscode-langservers-extracted")),
        new("JSON", ["json"], "vscode-json-language-server", ["--stdio"],
            InstallScript: Npm("vscode-langservers-extracted")),
        new("YAML", ["yaml"], "yaml-language-server", ["--stdio"],
            InstallScript: Npm("yaml-language-server")),
        new("Bash", ["shellscript"], "bash-language-server", ["start"],
            InstallScript: Npm("bash-language-server")),
    ];

    /// <summary>
    /// InstallScript detects npm installs by the exact "npm " prefix, so npm-based entries should
    /// be built through this helper to keep that prefix.
    /// </summary>
    private static string Npm(string packages) => "npm install -g " + packages;

    /// <summary>El servidor de un language id (p. ej. "csharp"), o null si no hay uno en el catálogo.</summary>
    public static LanguageServer? For(string languageId)
        => All.FirstOrDefault(s => s.LanguageIds.Contains(languageId));

    /// <summary>La ruta del ejecutable si está en el PATH; null si no se ha instalado todavía.</summary>
    public static string? Locate(LanguageServer s)
        => Ai.ProcessRunner.FindOnPath(s.Command);

    /// <summary>El script de instalación, anteponiendo los prerrequisitos que falten (y avisando si no se pueden conseguir solos).</summary>
    public static string InstallScript(LanguageServer s)
    {
        // A missing prerequisite yields a script that only prints the hint and installs nothing.
        // Doubling single quotes escapes them inside the PowerShell single-quoted string. A null
        // hint leaves just the fixed suffix, since concatenating null adds nothing.
        if (s.Requires is not null && Ai.ProcessRunner.FindOnPath(s.Requires) is null)
            return "Write-Host '" + (s.RequiresHint?.Replace("'", "''") + " Instálalo y vuelve a pulsar «Instalar».") + "' -ForegroundColor Yellow";
        // Lo que se instala vía npm necesita Node.js también.
        if (s.InstallScript.StartsWith("npm ", StringComparison.Ordinal) && !Ai.AgentInstaller.HasNpm)
            return
                "Write-Host 'Primero instalo Node.js (lo necesita este servidor)…' -ForegroundColor Yellow; " +
                "winget install -e --id OpenJS.NodeJS.LTS --accept-source-agreements --accept-package-agreements; " +
                "$env:Path = [Environment]::GetEnvironmentVariable('Path','Machine') + ';' + [Environment]::GetEnvironmentVariable('Path','User'); " +
                s.InstallScript;
        // Reached when prerequisites are present or none are declared; the catalog script runs
        // unchanged.
        return s.InstallScript;
    }
}
