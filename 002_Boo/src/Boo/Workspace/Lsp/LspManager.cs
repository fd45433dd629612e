using System.Collections.Concurrent;
using Boo.Services;

namespace Boo.Workspace.Lsp;

/// <summary>
/// Owns the language server processes for a workspace and routes editor events to them.
/// One server per language, started on first use and shared by every pane editing that language.
/// </summary>
/// <remarks>
/// The document version is a plain integer per (server, document): every didChange sends a
/// complete new text and the next number, which is the simplest scheme a server still honours
/// mid-edit. Changes are debounced before they are sent, because a server re-parses on every one.
/// </remarks>
public sealed class LspManager : IAsyncDisposable
{
    /// <summary>
    /// Keyed by server name, holding the start task, so callers that arrive while a server is
    /// starting share that one start.
    /// </summary>
    readonly ConcurrentDictionary<string, Task<LspClient?>> _clients = new();
    readonly ConcurrentDictionary<string, DocState> _docs = new(StringComparer.OrdinalIgnoreCase);
    readonly string? _root;

    /// <summary>
    /// Raised when a configured server could not be started at all. Without this the language
    /// would silently act as if no server exists, with nothing pointing at the real cause.
    /// </summary>
    public event Action<LanguageServer, string>? ServerFailed;

    public LspManager(string? root) => _root = root;

    /// <summary>The server for a language, started if it is not already running.</summary>
    public Task<LspClient?> GetClientAsync(Completion.LanguageInfo lang)
    {
        var server = LanguageServers.For(lang.Id);
        var exe = server is null ? null : LanguageServers.Locate(server);
        if (server is null || exe is null) return Task.FromResult<LspClient?>(null);

        var task = _clients.GetOrAdd(server.Name, _ => StartAsync(server, exe));
        // A server that has died is restarted instead of being handed back as dead forever.
        if (task.IsCompleted && (task.Result is null or { IsAlive: false }))
        {
            _clients.TryRemove(server.Name, out _);
            task = _clients.GetOrAdd(server.Name, _ => StartAsync(server, exe));
        }
        return task;
    }

    async Task<LspClient?> StartAsync(LanguageServer server, string exe)
    {
        try
        {
            // Startup is limited to 90 seconds. A timeout surfaces as an exception below and turns
            // into ServerFailed and null.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            return await LspClient.StartAsync(server.Name, exe, server.Args, _root, cts.Token);
        }
        catch (Exception ex)
        {
            ServerFailed?.Invoke(server, ex.Message);
            return null;
        }
    }

    /// <summary>True when the language has a configured server and it is on the machine.</summary>
    public bool IsInstalled(Completion.LanguageInfo lang)
    {
        var server = LanguageServers.For(lang.Id);
        return server is not null && LanguageServers.Locate(server) is not null;
    }

    public async Task OpenAsync(string path, Completion.LanguageInfo lang, Func<string> getText)
    {
        var client = await GetClientAsync(lang);
        if (client is null) return;

        var state = new DocState { Client = client, GetText = getText };
        _docs[path] = state;
        // The document opens at version 1. Every later change sends the next number.
        await client.DidOpenAsync(path, lang.Id, state.Version, getText());
    }

    /// <summary>The document changed. Send it after the editor has been quiet for a moment.</summary>
    public void Changed(string path)
    {
        if (!_docs.TryGetValue(path, out var state)) return;

        // Each change cancels the previous pending send, so only the last change in a burst
        // reaches the server.
        state.PendingChange?.Cancel();
        var cts = state.PendingChange = new CancellationTokenSource();
        // The text is taken now, on the calling thread. The delayed send uses this copy and
        // doesn't call GetText.
        var snapshot = state.GetText();

        // This continuation also runs when the delay was cancelled, which is why cancellation is
        // checked again under the lock.
        _ = Task.Delay(250, cts.Token).ContinueWith(t =>
        {
            // Numbered here, on a background thread, but only after the quiet period — and never
            // if another change or a flush superseded this one, even while it was waking up.
            lock (state)
            {
                if (cts.IsCancellationRequested) return Task.CompletedTask;
                // The version is incremented under the same lock as in FlushAsync, so the numbers
                // sent stay strictly increasing.
                return state.Client.DidChangeAsync(path, ++state.Version, snapshot);
            }
        }, TaskScheduler.Default).Unwrap().ContinueWith(t => BooLog.Error("enviar un cambio al servidor de lenguaje", t.Exception!),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>Send any pending change right away, before asking for completions.</summary>
    public async Task FlushAsync(string path)
    {
        if (!_docs.TryGetValue(path, out var state) || state.PendingChange is null) return;
        Task send;
        lock (state)
        {
            state.PendingChange.Cancel();
            state.PendingChange = null;
            // A flush sends the editor's current text, not a snapshot.
            send = state.Client.DidChangeAsync(path, ++state.Version, state.GetText());
        }
        // Awaited outside the lock, so a debounced send can't wait on this one.
        await send;
    }

    public async Task CloseAsync(string path)
    {
        if (_docs.TryRemove(path, out var state)) await state.Client.DidCloseAsync(path);
    }

    public bool IsOpen(string path) => _docs.ContainsKey(path);

    public async ValueTask DisposeAsync()
    {
        foreach (var task in _clients.Values)
            if (await task is { } client)   // one still starting is waited for: StartAsync never throws
                await client.DisposeAsync();
        _clients.Clear();
    }

    sealed class DocState
    {
        public required LspClient Client;
        public CancellationTokenSource? PendingChange;
        public Func<string> GetText;
        public int Version = 1;
    }
}
