/*
 * Tests the Boo server on a free local port, covering the plain HTTP API and the MCP endpoint at
 * /mcp. InitializeAsync starts a fresh host with a test rule before each test, and DisposeAsync
 * stops it afterwards. The permission test registers a fake IPermissionHost with PermissionHub so
 * the approve_permission tool has someone to ask.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Boo.Ai;
using Boo.Server;
using Boo.Services;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace Boo.Tests;

/// <summary>
/// El servidor de Boo en un puerto libre. El almacén de explicaciones necesita el Dispatcher de WPF,
/// que no carga en Linux: se le da uno sin construir, y se prueba lo que no lo toca.
/// </summary>
public sealed class McpServerTests : IAsyncLifetime
{
    private readonly McpServerHost _host = new();
    private readonly SettingsStore _settings = new(Temp.Folder());
    private readonly HttpClient _http = new();
    private int _port;

    public async Task InitializeAsync()
    {
        // Listening on port 0 lets the system pick a free port. The port is read and released,
        // then given to the settings the host starts with.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _settings.Current.Port = _port;
        // This rule text is what the tests look for in /api/rules, the MCP instructions and
        // get_rules.
        _settings.Current.Rules = "Norma de prueba: explica siempre.";
        var store = (ExplanationStore)RuntimeHelpers.GetUninitializedObject(typeof(ExplanationStore));
        await _host.StartAsync(store, _settings);
    }

    public async Task DisposeAsync() => await _host.DisposeAsync();

    private string Url(string path) => $"http://localhost:{_port}{path}";

    [Fact]
    public async Task TheHttpApiAnswersAndRefusesAnExplanationWithoutTitleOrReasoning()
    {
        Assert.Equal("Boo funcionando", await _http.GetStringAsync(Url("/")));
        // The /api/http text must include the questions URL built with the chosen port.
        Assert.Contains($"http://localhost:{_port}/api/questions", await _http.GetStringAsync(Url("/api/http")));
        Assert.Contains("Norma de prueba", await _http.GetStringAsync(Url("/api/rules")));

        var body = new StringContent("""{"project":"P","title":"","reasoning":"porque"}""", Encoding.UTF8, "application/json");
        var refused = await _http.PostAsync(Url("/api/explanations"), body);
        // An explanation with an empty title is answered with 400 Bad Request.
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
    }

    [Fact]
    public async Task TheMcpHandshakeCarriesTheInstructionsAndTheTools()
    {
        await using var client = await Connect();
        Assert.Contains("Norma de prueba", client.ServerInstructions);
        var tools = (await client.ListToolsAsync()).Select(t => t.Name).ToList();
        // Assert.Subset requires the server's tools to include these seven, and extra tools are
        // allowed.
        Assert.Subset(new HashSet<string>(tools),
            new HashSet<string> { "explain_decision", "get_pending_questions", "answer_question", "get_rules", "list_explanations", "approve_permission", "browser_screenshot" });

        var rules = await client.CallToolAsync("get_rules");
        Assert.Contains("Norma de prueba", Text(rules));
    }

    [Fact]
    public async Task ApprovePermissionAsksTheWorkspaceAndAnswersInClaudeCodesFormat()
    {
        await using var client = await Connect();
        var bash = new Dictionary<string, object?> { ["tool_name"] = "Bash", ["input"] = new { command = "rm -rf build" } };

        // Sin espacio de trabajo que pregunte: se deniega y se dice por qué.
        var none = Json(await client.CallToolAsync("approve_permission", bash));
        // With no host registered, the tool denies and its message mentions the workspace.
        Assert.Equal("deny", none.GetProperty("behavior").GetString());
        Assert.Contains("espacio de trabajo", none.GetProperty("message").GetString());

        var host = new FakeHost();
        // Register returns a disposable, and the fake host receives requests only inside this
        // using block.
        using (PermissionHub.Register(host))
        {
            host.Answer = r => r.Decision.TrySetResult(PermissionDecision.Deny);
            var denied = Json(await client.CallToolAsync("approve_permission", bash));
            Assert.Equal("deny", denied.GetProperty("behavior").GetString());
            // For Bash, the request's Subject is the command string from the input.
            Assert.Equal("rm -rf build", host.Seen!.Subject);

            host.Answer = r =>
            {
                // The answers are keyed by question text, and the server must return them in
                // updatedInput next to the original questions.
                r.Answers = new() { ["¿Qué base de datos?"] = "PostgreSQL" };
                r.Decision.TrySetResult(PermissionDecision.Allow);
            };
            var question = new Dictionary<string, object?>
            {
                ["tool_name"] = "AskUserQuestion",
                ["input"] = new { questions = new[] { new { question = "¿Qué base de datos?" } } },
            };
            var answered = Json(await client.CallToolAsync("approve_permission", question));
            Assert.Equal("allow", answered.GetProperty("behavior").GetString());
            var input = answered.GetProperty("updatedInput");
            Assert.Equal("PostgreSQL", input.GetProperty("answers").GetProperty("¿Qué base de datos?").GetString());
            Assert.Equal(1, input.GetProperty("questions").GetArrayLength());

            // Lo que el usuario permitió siempre no vuelve a preguntarse.
            host.Seen = null;
            host.Always = "Bash";
            var always = Json(await client.CallToolAsync("approve_permission", bash));
            Assert.Equal("allow", always.GetProperty("behavior").GetString());
            // When IsAlwaysAllowed matches, the tool allows without calling Present, so Seen stays
            // null.
            Assert.Null(host.Seen);
        }
    }

    private async Task<McpClient> Connect() =>
        await McpClient.CreateAsync(new HttpClientTransport(new() { Endpoint = new Uri(Url("/mcp")) }));

    /// <summary>
    /// Joins all text blocks of a tool result. Json parses that text, because approve_permission
    /// answers with a JSON object.
    /// </summary>
    private static string Text(CallToolResult result) =>
        string.Concat(result.Content.OfType<TextContentBlock>().Select(c => c.Text));

    private static JsonElement Json(CallToolResult result) => JsonDocument.Parse(Text(result)).RootElement;

    /// <summary>
    /// Present records the request and runs Answer synchronously. With the default Answer, no
    /// decision is ever set.
    /// </summary>
    private sealed class FakeHost : IPermissionHost
    {
        public Action<PermissionRequest> Answer { get; set; } = _ => { };
        public PermissionRequest? Seen { get; set; }
        public string? Always { get; set; }

        public bool IsAlwaysAllowed(string toolName) => toolName == Always;

        public void Present(PermissionRequest request)
        {
            Seen = request;
            Answer(request);
        }
    }
}
