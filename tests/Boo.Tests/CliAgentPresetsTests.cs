/*
 * Checks that every agent preset and every npm-installed agent has an install hint, and that an
 * unknown command has none.
 */
using Boo.Ai;

namespace Boo.Tests;

public sealed class CliAgentPresetsTests
{
    [Fact]
    public void EveryPresetHasAnInstallHintAndItNamesTheSameNpmPackageTheInstallerUses()
    {
        foreach (var preset in CliAgentPresets.All.Where(p => p.Command != ""))
            Assert.NotNull(CliAgentPresets.InstallHint($" {preset.Command.ToUpperInvariant()} "));
        foreach (var agent in AgentInstaller.All.Where(a => a.NpmPackage is not null))
            Assert.Contains($"«npm install -g {agent.NpmPackage}»", CliAgentPresets.InstallHint(agent.Command));
        Assert.Null(CliAgentPresets.InstallHint("otro"));
    }
}
