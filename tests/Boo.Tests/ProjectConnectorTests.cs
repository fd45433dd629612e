/*
 * Tests ProjectConnector, which writes a marked boo block into CLAUDE.md, AGENTS.md and GEMINI.md.
 * It also registers the boo server at localhost:port/mcp in .mcp.json, .gemini/settings.json and
 * .claude/settings.local.json. Connect returns one log line per file, and a rerun replaces the
 * block in place, keeping the text around it and any other registered servers. A config file that
 * cannot be parsed is left byte for byte and flagged in the log. RefreshExisting rewrites only
 * guides that still hold the block and returns how many it changed; AiGuideExporter puts the guide
 * into an HTML page.
 */
using System.Text.Json.Nodes;
using Boo.Services;

namespace Boo.Tests;

public sealed class ProjectConnectorTests
{
    const string Start = "<!-- boo:start -->";

    /// <summary>
    /// Splitting on the marker gives one more piece than matches: "a&lt;m&gt;b" splits into 2,
    /// which counts as 1.
    /// </summary>
    static int Count(string text, string what) => text.Split(what).Length - 1;

    static JsonNode Json(string folder, string rel) => JsonNode.Parse(File.ReadAllText(Path.Combine(folder, rel)))!;

    [Fact]
    public void ConnectWritesTheBlockInEachGuideAndRegistersTheServer()
    {
        var folder = Temp.Folder();
        var log = ProjectConnector.Connect(folder, new AppSettings { Port = 6123 });

        // Six lines, one for each of the three guides and three config files.
        Assert.Equal(6, log.Count);
        Assert.DoesNotContain(log, l => l.Contains("NO modificado"));
        foreach (var md in new[] { "CLAUDE.md", "AGENTS.md", "GEMINI.md" })
        {
            var text = File.ReadAllText(Path.Combine(folder, md));
            Assert.StartsWith(Start, text);
            Assert.EndsWith("<!-- boo:end -->\n", text);
            Assert.Contains("http://localhost:6123/mcp", text);
            // The block names the project by its folder name, in backticks.
            Assert.Contains($"`{new DirectoryInfo(folder).Name}`", text);
        }
        Assert.Equal("http://localhost:6123/mcp", (string?)Json(folder, ".mcp.json")["mcpServers"]!["boo"]!["url"]);
        Assert.Equal("http", (string?)Json(folder, ".mcp.json")["mcpServers"]!["boo"]!["type"]);
        Assert.Equal("http://localhost:6123/mcp", (string?)Json(folder, ".gemini/settings.json")["mcpServers"]!["boo"]!["httpUrl"]);
        Assert.Equal("boo", (string?)Json(folder, ".claude/settings.local.json")["enabledMcpjsonServers"]![0]);
    }

    [Fact]
    public void ASecondRunReplacesTheBlockKeepingWhatSurroundsItAndWhatOthersRegistered()
    {
        var folder = Temp.Folder();
        var claude = Path.Combine(folder, "CLAUDE.md");
        // User text and a foreign server that exist before the runs must survive both of them.
        File.WriteAllText(claude, "# Mío\n\nnotas\n");
        File.WriteAllText(Path.Combine(folder, ".mcp.json"), """{ "mcpServers": { "otro": { "url": "x" } } }""");

        ProjectConnector.Connect(folder, new AppSettings { Port = 6001 });
        // Text added after the first block must stay after it when the second run replaces the
        // block.
        File.AppendAllText(claude, "\npie\n");
        ProjectConnector.Connect(folder, new AppSettings { Port = 6002 });

        var text = File.ReadAllText(claude);
        // The block follows the existing text after a blank line.
        Assert.StartsWith("# Mío\n\nnotas\n\n" + Start, text);
        Assert.EndsWith("<!-- boo:end -->\n\npie\n", text);
        Assert.Equal(1, Count(text, Start));
        Assert.Contains("localhost:6002", text);
        Assert.DoesNotContain("localhost:6001", text);

        var servers = Json(folder, ".mcp.json")["mcpServers"]!.AsObject();
        // Order matters: the existing server stays first and boo is added after it.
        Assert.Equal(["otro", "boo"], servers.Select(p => p.Key));
        var approved = Json(folder, ".claude/settings.local.json")["enabledMcpjsonServers"]!.AsArray();
        // After two runs, boo is approved just once.
        Assert.Equal("boo", (string?)Assert.Single(approved));
    }

    [Fact]
    public void AnMcpJsonThatIsNotJsonIsLeftAsItWasAndTheReportSaysSo()
    {
        var folder = Temp.Folder();
        var mcp = Path.Combine(folder, ".mcp.json");
        // Truncated JSON that cannot be parsed.
        byte[] broken = "{ \"mcpServers\": { roto"u8.ToArray();
        File.WriteAllBytes(mcp, broken);

        var log = ProjectConnector.Connect(folder, new AppSettings());

        Assert.Equal(broken, File.ReadAllBytes(mcp));
        Assert.Contains(log, l => l.StartsWith(".mcp.json NO modificado"));
        // A bad .mcp.json does not stop the guides from being written.
        Assert.True(File.Exists(Path.Combine(folder, "CLAUDE.md")));
    }

    [Fact]
    public void RefreshExistingOnlyRewritesGuidesThatAlreadyHadTheBlock()
    {
        var folder = Temp.Folder();
        ProjectConnector.Connect(folder, new AppSettings { Port = 6001 });
        // AGENTS.md loses its block and GEMINI.md is deleted, so only CLAUDE.md still has one.
        File.WriteAllText(Path.Combine(folder, "AGENTS.md"), "solo mío\n");
        File.Delete(Path.Combine(folder, "GEMINI.md"));

        // The first refresh rewrites CLAUDE.md for the new port; the second finds nothing to
        // change and reports 0.
        Assert.Equal(1, ProjectConnector.RefreshExisting(folder, new AppSettings { Port = 6002 }));
        Assert.Equal(0, ProjectConnector.RefreshExisting(folder, new AppSettings { Port = 6002 }));

        Assert.Contains("localhost:6002", File.ReadAllText(Path.Combine(folder, "CLAUDE.md")));
        Assert.Equal("solo mío\n", File.ReadAllText(Path.Combine(folder, "AGENTS.md")));
        // A deleted guide is not recreated.
        Assert.False(File.Exists(Path.Combine(folder, "GEMINI.md")));
    }

    [Fact]
    public void TheAiGuideIsAnHtmlPageWithTheEscapedGuideForThePort()
    {
        var path = Path.Combine(Temp.Folder(), "guia.html");
        AiGuideExporter.Export(new AppSettings { Port = 6123 }, path);

        var html = File.ReadAllText(path);
        Assert.StartsWith("<!DOCTYPE html>", html);
        Assert.Contains("http://localhost:6123/mcp", html);
        // The block's markers are HTML-escaped, so the raw comment marker never appears in the
        // page.
        Assert.Contains("&lt;!-- boo:start --&gt;", html);
        Assert.DoesNotContain(Start, html);
    }
}
