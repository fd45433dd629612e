/*
 * Runs a language server as a child process and speaks JSON-RPC to it over stdin/stdout, framing
 * each message with a Content-Length header. StartAsync launches the process; the constructor
 * starts a background read loop and an stderr drain, then StartAsync sends initialize and waits
 * for its reply before sending initialized. Each request gets an increasing id and a
 * TaskCompletionSource in a shared pending table; the read loop completes the matching entry when
 * a response arrives and cancels every pending one when the stream ends or fails. One write lock
 * serializes messages from concurrent callers, and the document notifications and completion
 * requests are built on these primitives.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Boo.Workspace.Lsp;

/// <summary>
/// Un servidor de lenguaje hablando LSP por su stdio: Content-Length framing, JSON-RPC 2.0.
/// Solo completions; un cliente mínimo.
/// </summary>
public sealed partial class LspClient : IAsyncDisposable
{
    private readonly Process _proc;
    private readonly Stream _in;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Requests awaiting a reply, keyed by id; RequestAsync removes its entry when it finishes,
    /// whether by reply, timeout or cancellation.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode?>> _pending = new();
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Last id handed out; Interlocked.Increment returns the new value, so the first request gets
    /// id 1.
    /// </summary>
    private int _nextId;
    private readonly Task _reader;

    public string Name { get; }
    public bool IsAlive => !_proc.HasExited;

    /// <summary>Trigger characters que anuncia el servidor (p. ej. "." y "::" en rust-analyzer).</summary>
    public HashSet<string> TriggerCharacters { get; } = [];

    private LspClient(string name, Process proc)
    {
        Name = name;
        _proc = proc;
        _in = proc.StandardInput.BaseStream;
        // The reader must be running before initialize is sent so its response can be matched to
        // the pending entry.
        _reader = Task.Run(ReadLoopAsync);
        // Stderr is read and discarded; exceptions are swallowed because the process may exit or
        // be disposed at any time.
        _ = Task.Run(async () =>
        {
            try
            {
                // Sin leer stderr un lsp que loguea puede bloquearse en un pipe lleno.
                while (await proc.StandardError.ReadLineAsync() != null) { }
            }
            catch { }
        });
    }

    public static async Task<LspClient> StartAsync(string name, string exe, IEnumerable<string> args,
                                                   string root, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(exe)
        {
            WorkingDirectory = root,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // The child's PATH comes from Ai.ProcessRunner.FreshPath instead of the value inherited
        // from this process.
        psi.Environment["PATH"] = Ai.ProcessRunner.FreshPath();

        var proc = Process.Start(psi) ?? throw new InvalidOperationException($"No se pudo arrancar {exe}.");
        var client = new LspClient(name, proc);

        var rootUri = ToUri(root);
        var initializing = client.RequestAsync("initialize", new JsonObject
        {
            ["processId"] = Environment.ProcessId,
            ["rootUri"] = rootUri,
            ["rootPath"] = root,
            ["workspaceFolders"] = new JsonArray(new JsonObject { ["uri"] = rootUri, ["name"] = Path.GetFileName(root) }),
            ["clientInfo"] = new JsonObject { ["name"] = "Boo" },
            ["capabilities"] = new JsonObject
            {
                ["textDocument"] = new JsonObject
                {
                    ["synchronization"] = new JsonObject { ["dynamicRegistration"] = false, ["didSave"] = false },
                    ["completion"] = new JsonObject
                    {
                        ["dynamicRegistration"] = false,
                        ["contextSupport"] = true,
                        ["completionItem"] = new JsonObject
                        {
                            ["snippetSupport"] = false,            // inserciones en texto plano, como el editor
                            ["documentationFormat"] = new JsonArray("plaintext", "markdown"),
                        },
                    },
                },
                ["workspace"] = new JsonObject { ["configuration"] = true, ["workspaceFolders"] = true },
            },
        }, TimeSpan.FromSeconds(60), ct);
        JsonNode? init;
        // The 60 s timeout is linked to ct; on timeout, cancellation or a dead server the process
        // is shut down before the exception propagates.
        try { init = await initializing; }
        catch { await client.DisposeAsync(); throw; }   // sin respuesta o cancelado: el servidor no se queda corriendo

        // Only completionProvider.triggerCharacters are read; empty strings are skipped, and if
        // the server omits the list the set stays empty.
        if (init?["capabilities"]?["completionProvider"]?["triggerCharacters"] is JsonArray tc)
            foreach (var n in tc)
                if (n?.GetValue<string>() is { Length: > 0 } s) client.TriggerCharacters.Add(s);

        // LSP requires initialized to follow the initialize response; only after it is the client
        // returned to the caller.
        await client.NotifyAsync("initialized", new JsonObject());
        client._ready.TrySetResult();
        return client;
    }

    /// <summary>
    /// Relative paths are resolved against the current directory first, so every method sends
    /// absolute file URIs.
    /// </summary>
    public static string ToUri(string path) => new Uri(Path.GetFullPath(path)).AbsoluteUri;

    /// <summary>
    /// The server must see didOpen for a path before changes or completion requests for it; version
    /// is passed through unchanged.
    /// </summary>
    public Task DidOpenAsync(string path, string languageId, int version, string text) =>
        NotifyAsync("textDocument/didOpen", new JsonObject
        {
            ["textDocument"] = new JsonObject
            {
                ["uri"] = ToUri(path), ["languageId"] = languageId, ["version"] = version, ["text"] = text,
            },
        });

    /// <summary>
    /// Sends the whole text as one change with no range, regardless of the sync kind the server
    /// announced.
    /// </summary>
    public Task DidChangeAsync(string path, int version, string text) =>
        NotifyAsync("textDocument/didChange", new JsonObject
        {
            ["textDocument"] = new JsonObject { ["uri"] = ToUri(path), ["version"] = version },
            ["contentChanges"] = new JsonArray(new JsonObject { ["text"] = text }),   // full sync
        });

    public Task DidCloseAsync(string path) =>
        NotifyAsync("textDocument/didClose", new JsonObject { ["textDocument"] = new JsonObject { ["uri"] = ToUri(path) } });

    /// <summary>line/character son 0-based. triggerChar null = invocación manual.</summary>
    public async Task<IReadOnlyList<LspCompletion>> CompletionAsync(string path, int line, int character,
                                                                    string? triggerChar, CancellationToken ct)
    {
        // LSP triggerKind 1 is an explicit invocation, 2 is a typed trigger character, which must
        // then be included.
        var context = triggerChar is null
            ? new JsonObject { ["triggerKind"] = 1 }
            : new JsonObject { ["triggerKind"] = 2, ["triggerCharacter"] = triggerChar };
        // After 8 s the request is canceled and the caller gets a cancellation exception rather
        // than an empty list.
        var result = await RequestAsync("textDocument/completion", new JsonObject
        {
            ["textDocument"] = new JsonObject { ["uri"] = ToUri(path) },
            ["position"] = new JsonObject { ["line"] = line, ["character"] = character },
            ["context"] = context,
        }, TimeSpan.FromSeconds(8), ct);

        // The server may reply with a bare item array or a CompletionList object with items; null,
        // an error reply or any other shape yields no items.
        var items = result switch
        {
            JsonArray a => a,
            JsonObject o when o["items"] is JsonArray a => a,
            _ => new JsonArray(),
        };

        var list = new List<LspCompletion>(items.Count);
        foreach (var node in items.OfType<JsonObject>())
        {
            var label = node["label"]?.GetValue<string>();
            if (string.IsNullOrEmpty(label)) continue;
            // Insert text precedence is textEdit.newText, then insertText, then the label; only
            // newText is read from a textEdit, not its range.
            var insert = node["textEdit"]?["newText"]?.GetValue<string>()
                         ?? node["insertText"]?.GetValue<string>() ?? label;
            // E.g. "push(${1:value})" becomes "push(value)" and "foo($0)" becomes "foo()".
            if (node["insertTextFormat"]?.GetValue<int>() == 2) insert = StripSnippet(insert);   // 2 = snippet
            // Documentation is either a plain string or a MarkupContent object; only its value is
            // kept, without rendering markdown.
            var doc = node["documentation"] switch
            {
                JsonValue v when v.TryGetValue<string>(out var s) => s,
                JsonObject o => o["value"]?.GetValue<string>(),
                _ => null,
            };
            // A missing kind becomes 0, which KindName maps to ""; a missing sortText falls back
            // to the label.
            list.Add(new LspCompletion(label, insert, node["detail"]?.GetValue<string>(), doc,
                                       KindName(node["kind"]?.GetValue<int>() ?? 0),
                                       node["sortText"]?.GetValue<string>() ?? label));
        }
        // Orden estable: sortText del servidor, como VS Code.
        return list.OrderBy(i => i.SortKey, StringComparer.Ordinal).ToList();
    }

    // ── JSON-RPC ────────────────────────────────────────────────────────

    private async Task<JsonNode?> RequestAsync(string method, JsonNode? @params, TimeSpan timeout, CancellationToken ct)
    {
        var id = Interlocked.Increment(ref _nextId);
        var tcs = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before sending so that a fast reply already finds it.
        _pending[id] = tcs;
        await SendAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = @params });
        // Either the caller's token or the timeout cancels the TaskCompletionSource, which
        // surfaces as a cancellation exception from the await below.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        await using var registration = timeoutCts.Token.Register(() => tcs.TrySetCanceled());
        // Removing in finally keeps timed-out or canceled ids from piling up; a late reply for
        // them is then ignored by Handle.
        try { return await tcs.Task; }
        finally { _pending.TryRemove(id, out _); }
    }

    /// <summary>
    /// Notifications carry no id, so the server sends no reply and nothing is added to the pending
    /// table.
    /// </summary>
    private Task NotifyAsync(string method, JsonNode? @params) =>
        SendAsync(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = @params });

    private async Task SendAsync(JsonNode message)
    {
        // Content-Length counts UTF-8 bytes, not characters: "é" adds 2 to the length.
        var body = Encoding.UTF8.GetBytes(message.ToJsonString());
        var header = Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n");
        // The lock covers header, body and flush so two messages never interleave on the pipe.
        await _writeLock.WaitAsync();
        try
        {
            await _in.WriteAsync(header);
            await _in.WriteAsync(body);
            await _in.FlushAsync();
        }
        catch (IOException) { }   // el proceso murió — el reader cancelará las pendientes
        finally { _writeLock.Release(); }
    }

    private async Task ReadLoopAsync()
    {
        var stream = _proc.StandardOutput.BaseStream;
        try
        {
            while (true)
            {
                int length = -1;
                string? line;
                // Headers are read until the blank line; any header other than Content-Length,
                // such as Content-Type, is ignored.
                while ((line = await ReadHeaderLineAsync(stream)) != null && line.Length > 0)
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        length = int.Parse(line["Content-Length:".Length..].Trim());
                // End of stream, or a header block without Content-Length, ends the loop.
                if (line == null || length < 0) break;
                var buffer = new byte[length];
                // ReadAsync may return fewer bytes than asked, so it loops until the whole body is
                // in; end of stream mid-body returns, and finally still runs.
                for (var read = 0; read < length;)
                {
                    var n = await stream.ReadAsync(buffer.AsMemory(read, length - read));
                    if (n == 0) return;
                    read += n;
                }
                Handle(JsonNode.Parse(buffer)!);
            }
        }
        catch (Exception) { }
        finally
        {
            // Wakes every caller still waiting, since no more replies can arrive.
            foreach (var tcs in _pending.Values) tcs.TrySetCanceled();
        }
    }

    /// <summary>
    /// Reads one byte at a time so no body bytes are consumed; each byte is cast straight to char,
    /// which suits only ASCII headers.
    /// </summary>
    private static async Task<string?> ReadHeaderLineAsync(Stream s)
    {
        var sb = new StringBuilder();
        var one = new byte[1];
        while (true)
        {
            if (await s.ReadAsync(one) == 0) return null;
            if (one[0] == '\n') return sb.ToString().TrimEnd('\r');
            sb.Append((char)one[0]);
        }
    }

    private void Handle(JsonNode msg)
    {
        if (msg is not JsonObject o) return;
        // A message with id and no method is a response, with both it is a server request, and
        // with no id it is a notification.
        var hasId = o["id"] != null;
        var method = o["method"]?.GetValue<string>();

        if (hasId && method == null)   // response
        {
            if (o["id"]?.GetValue<int>() is { } id && _pending.TryGetValue(id, out var tcs))
            {
                // An error reply resolves to null, so callers see it like an empty result;
                // DeepClone detaches the result from the parsed message.
                if (o["error"] != null) tcs.TrySetResult(null); else tcs.TrySetResult(o["result"]?.DeepClone());
            }
            return;
        }

        if (hasId && method != null)   // request del servidor
        {
            // workspace/configuration: contestar con una respuesta por ítem (null = defaults del
            // cliente); sin contestarlo, los servidores se quedan esperando y cada completion
            // tarda segundos. Las demás requests se contestan con null.
            JsonNode? result = method == "workspace/configuration"
                && o["params"]?["items"] is JsonArray items
                ? new JsonArray(items.Select(_ => (JsonNode?)null).ToArray())
                : null;
            // The id is echoed as received, string or number; the send is not awaited so the read
            // loop keeps reading.
            _ = SendAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = o["id"]!.DeepClone(), ["result"] = result });
            return;
        }
        // notifications are ignored
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (!_proc.HasExited)
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                // Follows the LSP shutdown request then exit notification sequence, giving
                // shutdown 2 s; failures are ignored so exit is still attempted.
                try { await RequestAsync("shutdown", new JsonObject(), TimeSpan.FromSeconds(2), cts.Token); } catch { }
                await NotifyAsync("exit", new JsonObject());
                // Waits synchronously up to 1.5 s, then kills the server and any processes it
                // started.
                if (!_proc.WaitForExit(1500)) _proc.Kill(entireProcessTree: true);
            }
        }
        catch { }
        _proc.Dispose();
    }

    // ── snippets → texto plano (el editor inserta texto, no templates) ──────

    [GeneratedRegex(@"\$\{\d+:(?<d>[^}]*)\}|\$\{\d+\}|\$\d+")]
    private static partial Regex Snippet();
    /// <summary>
    /// Replaces "${1:text}" with text, and "${2}" or "$3" with nothing; other text is left as is.
    /// </summary>
    private static string StripSnippet(string s) => Snippet().Replace(s, m => m.Groups["d"].Success ? m.Groups["d"].Value : "");

    /// <summary>
    /// Maps LSP CompletionItemKind numbers to Spanish labels; numbers not listed, such as 1 for
    /// plain text, give "".
    /// </summary>
    private static string KindName(int kind) => kind switch
    {
        2 => "método", 3 => "función", 4 => "constructor", 5 => "campo", 6 => "variable", 7 => "clase",
        8 => "interfaz", 9 => "módulo", 10 => "propiedad", 12 => "valor", 13 => "enum", 14 => "palabra clave",
        15 => "snippet", 17 => "archivo", 20 => "miembro de enum", 21 => "constante", 22 => "struct",
        23 => "evento", 25 => "tipo", _ => "",
    };
}
