/*
 * Runs the OpenAI-compatible provider against an HttpListener on a free loopback port. The
 * listener records each request body and Authorization header and answers with queued assistant
 * messages, or with plain text when the queue is empty. Each test queues answers and runs turns
 * through RunTurnAsync with a progress collector. It then checks both the reported events and the
 * JSON the provider sent. A turn with tool calls takes two requests: the first answer asks for
 * tools, the provider runs them in the temp folder and sends their results back, and the second
 * answer ends the turn.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Boo.Ai;
using Boo.Services;

namespace Boo.Tests;

/// <summary>Una API de chat falsa en 127.0.0.1. explain_decision no se prueba: su ExplanationStore pide un
/// Dispatcher de WPF, así que aquí va uno sin construir que nunca se toca.</summary>
public sealed class OpenAiCompatibleProviderTests : IDisposable
{
    readonly HttpListener _listener = new();
    /// <summary>
    /// Filled by the server loop on a pool thread; both lists are appended together under the
    /// _requests lock, so entry n of one belongs to entry n of the other.
    /// </summary>
    readonly List<JsonNode> _requests = [];
    readonly List<string?> _auth = [];
    /// <summary>
    /// Handed out in order, one per incoming request; Calls builds a tool-call answer and Say a
    /// text answer.
    /// </summary>
    readonly Queue<object> _answers = new();
    readonly string _url;
    /// <summary>
    /// Working folder of every TurnRequest; files the model is asked to read are written here.
    /// </summary>
    readonly string _dir = Temp.Folder();

    public OpenAiCompatibleProviderTests()
    {
        // Binding to port 0 lets the OS pick a free port, which is read back and released so the
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The provider gets the /v1 base, while the listener prefix is the bare origin, so it
        // receives any path the provider appends.
        _url = $"http://127.0.0.1:{port}/v1";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // The serving loop runs in the background for the life of the test and ends when Dispose
        // closes the listener.
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => _listener.Close();

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // Closing the listener makes the pending GetContextAsync throw one of these, which
            // ends the loop quietly.
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            // The body is read and recorded before any reply is written, so when the provider gets
            // its answer the request is already in the lists.
            using (var reader = new StreamReader(ctx.Request.InputStream))
                lock (_requests) { _requests.Add(JsonNode.Parse(reader.ReadToEnd())!); _auth.Add(ctx.Request.Headers["Authorization"]); }
            // With nothing queued the reply is plain text, so a test that queues nothing still
            // gets an answer.
            object message = _answers.TryDequeue(out var a) ? a : new { role = "assistant", content = "sin guion" };
            // Shaped like a chat-completions response: one choice holding the message, plus fixed
            // usage of 120 prompt and 7 completion tokens.
            byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
            {
                choices = new[] { new { message } },
                usage = new { prompt_tokens = 120, completion_tokens = 7 },
            }));
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        }
    }

    /// <summary>
    /// One tool call per pair, with ids c0, c1, …, and the arguments serialized to a JSON string
    /// inside the function object.
    /// </summary>
    static object Calls(params (string Tool, object Args)[] calls) => new
    {
        role = "assistant",
        content = (string?)null,
        tool_calls = calls.Select((c, i) => new { id = "c" + i, type = "function", function = new { name = c.Tool, arguments = JsonSerializer.Serialize(c.Args) } }),
    };

    static object Say(string text) => new { role = "assistant", content = text };

    /// <summary>
    /// Keeps every reported event in order; Activity projects just the ActivityEvent texts.
    /// </summary>
    sealed class Collect : IProgress<AgentEvent>
    {
        public List<AgentEvent> Events { get; } = [];
        public void Report(AgentEvent value) => Events.Add(value);
        public List<string> Activity => [.. Events.OfType<ActivityEvent>().Select(e => e.Text)];
    }

    /// <summary>
    /// The provider name Falso is what the DoneEvent summary is expected to start with.
    /// </summary>
    OpenAiCompatibleProvider Provider() => new("Falso", _url, "clave", "modelo-x",
        (ExplanationStore)RuntimeHelpers.GetUninitializedObject(typeof(ExplanationStore)), () => new AppSettings());

    /// <summary>
    /// Runs one Edit-mode turn for project demo in the temp folder and returns the events once
    /// RunTurnAsync completes.
    /// </summary>
    async Task<Collect> Turn(OpenAiCompatibleProvider provider, string prompt)
    {
        var events = new Collect();
        await provider.RunTurnAsync(new TurnRequest(_dir, "demo", prompt, PermissionMode.Edit), events, CancellationToken.None);
        return events;
    }

    /// <summary>Los contenidos de los mensajes de un rol en la petición n.</summary>
    List<string> Contents(int n, string role) =>
        [.. _requests[n]["messages"]!.AsArray().Where(m => (string?)m!["role"] == role).Select(m => (string?)m!["content"] ?? "")];

    [Fact]
    public async Task ReadsAFileForTheModelAnswersAndTheConversationSurvivesSaveAndLoad()
    {
        File.WriteAllText(Path.Combine(_dir, "notas.txt"), "contenido secreto 42");
        // First answer asks to read the file; the second, sent after the tool result, is the final
        // text.
        _answers.Enqueue(Calls(("read_file", new { path = "notas.txt" })));
        _answers.Enqueue(Say("El archivo dice 42."));

        var provider = Provider();
        var events = await Turn(provider, "¿Qué pone en notas.txt?");

        Assert.Equal("El archivo dice 42.", Assert.Single(events.Events.OfType<TextEvent>()).Text);
        Assert.Equal(["Leyó notas.txt"], events.Activity);
        Assert.Empty(events.Events.OfType<ErrorEvent>());
        Assert.StartsWith("Falso · ", Assert.IsType<DoneEvent>(events.Events[^1]).Summary);
        // One request for the prompt and one carrying the read_file result.
        Assert.Equal(2, _requests.Count);
        Assert.Equal("Bearer clave", _auth[0]);
        Assert.Equal("modelo-x", (string?)_requests[0]["model"]);
        Assert.Contains("demo", Contents(0, "system")[0]);
        Assert.Contains(_requests[0]["tools"]!.AsArray(), t => (string?)t!["function"]!["name"] == "edit_file");
        Assert.Equal(["contenido secreto 42"], Contents(1, "tool"));

        // A provider restored from SaveState must send the earlier user, tool and assistant
        // messages along with the new prompt in request 2.
        _answers.Enqueue(Say("Sigo aquí."));
        var restored = Provider();
        restored.LoadState(provider.SaveState()!);
        await Turn(restored, "¿Y ahora?");

        Assert.Equal(["¿Qué pone en notas.txt?", "¿Y ahora?"], Contents(2, "user"));
        Assert.Equal(["contenido secreto 42"], Contents(2, "tool"));
        Assert.Contains("El archivo dice 42.", Contents(2, "assistant"));

        var empty = Provider();
        // Text that is not valid state loads nothing, so SaveState then gives null.
        empty.LoadState("esto no es json");
        Assert.Null(empty.SaveState());
    }

    [Fact]
    public async Task AttachedImagesGoToTheModelAsPartsOfTheUserMessage()
    {
        var image = Path.Combine(_dir, "captura.png");
        File.WriteAllBytes(image, [1, 2, 3]);

        await Provider().RunTurnAsync(new TurnRequest(_dir, "demo", "¿Qué ves?", PermissionMode.Edit, Images: [image]),
            new Collect(), CancellationToken.None);

        // The last message is the user's, and its content is an array of parts instead of a
        // string.
        var parts = _requests[0]["messages"]!.AsArray()[^1]!["content"]!.AsArray();
        Assert.Equal(["text", "image_url"], parts.Select(p => (string?)p!["type"]));
        Assert.Equal("¿Qué ves?", (string?)parts[0]!["text"]);
        // The image is inlined as a data URL: bytes 1, 2, 3 are AQID in base64, with an image/png
        // type for the .png file.
        Assert.Equal("data:image/png;base64,AQID", (string?)parts[1]!["image_url"]!["url"]);
    }

    [Fact]
    public async Task AnAmbiguousEditAndAPathOutsideTheFolderAreRefusedAndTheModelIsTold()
    {
        var file = Path.Combine(_dir, "a.txt");
        // The same line twice makes old_text match two places.
        File.WriteAllText(file, "x = 1;\nx = 1;\n");
        // Another folder under boo-tests, a sibling of the project, reached with ../ from inside
        // it.
        var outside = Temp.Folder();
        File.WriteAllText(Path.Combine(outside, "fuera.txt"), "no debe leerse");
        _answers.Enqueue(Calls(
            ("edit_file", new { path = "a.txt", old_text = "x = 1;", new_text = "x = 2;" }),
            ("read_file", new { path = $"../{Path.GetFileName(outside)}/fuera.txt" })));
        _answers.Enqueue(Say("Vale."));

        var events = await Turn(Provider(), "Cambia x");

        // Both tool calls were refused, so the file is unchanged and no activity is reported.
        Assert.Equal("x = 1;\nx = 1;\n", File.ReadAllText(file));
        Assert.Empty(events.Activity);
        // Both refusals come back as tool results in request 1, in call order, and the outside
        // file's text never appears.
        var results = Contents(1, "tool");
        Assert.Equal(2, results.Count);
        Assert.Contains("aparece 2 veces", results[0]);
        Assert.Contains("fuera de la carpeta del proyecto", results[1]);
        Assert.DoesNotContain("no debe leerse", results[1]);
        Assert.Equal("Vale.", Assert.Single(events.Events.OfType<TextEvent>()).Text);
    }
}
