/*
 * Checks how AgentInstaller finds each known agent on the PATH, builds the PowerShell install and
 * login scripts, and reads the login state from a credentials file. Each test sets up its own fake
 * bin or temporary folder, and the collection attribute keeps these tests from running alongside
 * others in the same collection.
 */
using Boo.Ai;

namespace Boo.Tests;

[Collection(PathCollection.Name)]
public sealed class AgentInstallerTests
{
    /// <summary>
    /// Looks up a known agent by its command; Single throws if no agent or more than one agent uses
    /// that command.
    /// </summary>
    static KnownAgent Agent(string command) => AgentInstaller.All.Single(a => a.Command == command);

    [Fact]
    public void AnAgentIsInstalledOnlyWhenItsCommandIsOnThePath()
    {
        using var bin = new FakeBin(only: true);
        var codex = bin.Script("codex");
        var claude = bin.Script("claude");

        Assert.Equal(codex, AgentInstaller.Locate(Agent("codex")));
        Assert.Equal(claude, AgentInstaller.Locate(Agent("claude")));
        // No gemini script was added, so it must not be found; with only: true the test expects
        // the fake bin alone to be searched.
        Assert.Null(AgentInstaller.Locate(Agent("gemini")));
    }

    [Fact]
    public void NpmAgentsInstallWithNpmAndAskForNodeFirstWhenNpmIsMissing()
    {
        using var bin = new FakeBin(only: true);

        // Before the npm script is added, HasNpm must be false, and the Codex script must install
        // Node.js with winget first and then run npm.
        Assert.False(AgentInstaller.HasNpm);
        var withoutNpm = AgentInstaller.InstallScript(Agent("codex"));
        Assert.StartsWith("Write-Host 'Primero instalo Node.js", withoutNpm);
        Assert.Contains("winget install -e --id OpenJS.NodeJS.LTS", withoutNpm);
        Assert.EndsWith("; npm install -g @openai/codex", withoutNpm);
        Assert.Equal("irm https://claude.ai/install.ps1 | iex", AgentInstaller.InstallScript(Agent("claude")));

        bin.Script("npm");
        // HasNpm is read again after the script is added and is expected to change, so the result
        // is not kept from the earlier read.
        Assert.True(AgentInstaller.HasNpm);
        Assert.Equal("npm install -g @openai/codex", AgentInstaller.InstallScript(Agent("codex")));
    }

    [Fact]
    public void TheLoginScriptRunsTheInstalledPathAndQuotesTheNote()
    {
        using var bin = new FakeBin(only: true);
        var codex = bin.Script("codex");

        var script = AgentInstaller.LoginScript(Agent("codex") with { LoginNote = "Entra con 'ChatGPT'" });

        // Single quotes in the note are doubled to stay inside PowerShell's single-quoted string,
        // and the installed path is run with the call operator followed by login.
        Assert.Equal($"Write-Host 'Entra con ''ChatGPT''' -ForegroundColor Yellow; Write-Host ''; & '{codex}' login", script);
        // Gemini is not on the PATH, so the script runs the bare command name, with no login
        // argument after it.
        Assert.EndsWith("Write-Host ''; & 'gemini'", AgentInstaller.LoginScript(Agent("gemini")));
    }

    [Fact]
    public void TheLoginStateComesFromTheCredentialsFile()
    {
        var codex = Agent("codex") with { CredentialsFile = Path.Combine(Temp.Folder(), "auth.json") };

        // Copilot gives null, meaning its state cannot be told, while a missing file for Codex
        // gives false.
        Assert.Null(AgentInstaller.IsLoggedIn(Agent("copilot")));
        Assert.False(AgentInstaller.IsLoggedIn(codex));
        Assert.Null(AgentInstaller.CredentialsWrittenAt(codex));

        File.WriteAllText(codex.CredentialsFile!, "{}");
        Assert.True(AgentInstaller.IsLoggedIn(codex));
        Assert.Equal(File.GetLastWriteTimeUtc(codex.CredentialsFile!), AgentInstaller.CredentialsWrittenAt(codex));
    }
}
