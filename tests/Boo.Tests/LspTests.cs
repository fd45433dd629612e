/*
 * Tests LspClient and LspManager against a fake language server: a Python script installed as
 * pyright-langserver in a folder put first on PATH. For the "visto" item, the fake echoes the
 * document text, the version and the number of didChange messages as "text|vN|nM". Its detail is
 * "line:character:trigger", so tests can see exactly what the client sent. LspManager opens
 * documents from a text getter, debounces changes, reuses one client per language and restarts
 * dead or failed servers.
 */
using Boo.Workspace.Completion;
using Boo.Workspace.Lsp;

namespace Boo.Tests;

/// <summary>
/// Un servidor de lenguaje falso (python3) en el PATH con el nombre de Pyright. Todas las pruebas que
/// tocan el PATH van en esta clase: xunit las corre una tras otra.
/// </summary>
[Collection(PathCollection.Name)]
public sealed class LspTests : IDisposable
{
    // Contesta initialize (tras pedir workspace/configuration: si el cliente no contesta una respuesta por
    // ítem, se muere), guarda el texto de cada documento y lo devuelve en las completions.
    const string Server = """
        #!/usr/bin/env python3
        import sys, json
        inp, out = sys.stdin.buffer, sys.stdout.buffer
        def send(m):
            b = json.dumps(m).encode()
            out.write(b"Content-Length: %d\r\n\r\n" % len(b) + b); out.flush()
        def read():
            n = -1
            while True:
                l = inp.readline()
                if not l: sys.exit(0)
                l = l.strip()
                if not l: break
                if l.lower().startswith(b"content-length:"): n = int(l.split(b":")[1])
            return json.loads(inp.read(n))
        docs = {}
        while True:
            m = read(); meth = m.get("method"); p = m.get("params") or {}
            if meth == "initialize":
                send({"jsonrpc": "2.0", "method": "window/logMessage", "params": {"type": 3, "message": "hola"}})
                send({"jsonrpc": "2.0", "id": "cfg", "method": "workspace/configuration", "params": {"items": [{}, {}]}})
                r = read()
                if r.get("id") != "cfg" or r.get("result") != [None, None]: sys.exit(3)
                send({"jsonrpc": "2.0", "id": m["id"], "result": {"capabilities": {"completionProvider": {"triggerCharacters": [".", "::"]}}}})
            elif meth == "textDocument/didOpen":
                d = p["textDocument"]
                if d["text"] == "adiós": sys.exit(0)
                docs[d["uri"]] = [d["text"], d["version"], 0]
            elif meth == "textDocument/didChange":
                d = docs[p["textDocument"]["uri"]]
                d[0], d[1], d[2] = p["contentChanges"][0]["text"], p["textDocument"]["version"], d[2] + 1
            elif meth == "textDocument/didClose":
                docs.pop(p["textDocument"]["uri"], None)
            elif meth == "textDocument/completion":
                t, v, n = docs.get(p["textDocument"]["uri"], ["(cerrado)", 0, 0])
                pos, ctx = p["position"], p["context"]
                items = [
                    {"label": "visto", "insertText": "%s|v%d|n%d" % (t, v, n), "sortText": "b", "kind": 6, "documentation": "doc plano",
                     "detail": "%d:%d:%s" % (pos["line"], pos["character"], ctx.get("triggerCharacter", "-"))},
                    {"label": "snip", "insertText": "f(${1:x}, $2)", "insertTextFormat": 2, "sortText": "a", "kind": 3,
                     "documentation": {"kind": "markdown", "value": "doc md"}},
                    {"label": "edit", "insertText": "no", "textEdit": {"newText": "nuevo"}, "sortText": "c", "kind": 99},
                    {"label": ""}]
                send({"jsonrpc": "2.0", "id": m["id"], "result": {"isIncomplete": False, "items": items} if ctx["triggerKind"] == 2 else items})
            elif meth == "exit":
                open("salio", "w").write("si"); sys.exit(0)
            elif "id" in m:
                send({"jsonrpc": "2.0", "id": m["id"], "result": None})
        """;

    /// <summary>
    /// _dir holds the fake server, and _root is the workspace and the server's working folder,
    /// which is where it writes "salio" and "pid". _path restores PATH in Dispose.
    /// </summary>
    readonly string _dir = Temp.Folder();
    readonly string _root = Temp.Folder();
    readonly string? _path = Environment.GetEnvironmentVariable("PATH");
    static readonly LanguageInfo Python = LanguageInfo.For("x.py")!;

    public LspTests() => Environment.SetEnvironmentVariable("PATH", _dir + Path.PathSeparator + _path);

    public void Dispose() => Environment.SetEnvironmentVariable("PATH", _path);

    string Script(string text, UnixFileMode mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute)
    {
        var path = Path.Combine(_dir, "pyright-langserver");
        // Normalizes line endings, because a "\r" after the shebang would become part of the
        // interpreter name.
        File.WriteAllText(path, text.Replace("\r\n", "\n") + "\n");
        File.SetUnixFileMode(path, mode);
        return path;
    }

    /// <summary>
    /// Polls for up to ten seconds, then asserts, so a condition that never holds fails the test.
    /// </summary>
    static async Task Until(Func<bool> ok)
    {
        for (var i = 0; i < 200 && !ok(); i++) await Task.Delay(50);
        Assert.True(ok());
    }

    /// <summary>
    /// Asks for completions at 0:0 without a trigger and returns the "visto" insert text, which is
    /// the server's record of the document.
    /// </summary>
    static async Task<string> Seen(LspClient client, string path) =>
        (await client.CompletionAsync(path, 0, 0, null, CancellationToken.None)).Single(i => i.Label == "visto").InsertText;

    [Fact]
    public async Task TheClientOpensChangesAsksAndShutsTheServerDown()
    {
        var exe = Script(Server);
        var file = Path.Combine(_root, "a.py");

        var client = await LspClient.StartAsync("Pyright", exe, ["--stdio"], _root, CancellationToken.None);
        await client.DidOpenAsync(file, "python", 1, "uno");
        // Version 2 with one change must read "dos|v2|n1". TriggerCharacters comes from the
        // initialize capabilities.
        await client.DidChangeAsync(file, 2, "dos");

        Assert.True(client.TriggerCharacters.SetEquals([".", "::"]));
        Assert.Equal("dos|v2|n1", await Seen(client, file));
        Assert.True(client.IsAlive);
        await client.DisposeAsync();
        // The "salio" file exists only if disposing sent exit to the server.
        Assert.True(File.Exists(Path.Combine(_root, "salio")));
    }

    [Fact]
    public async Task CompletionItemsBecomePlainTextInTheServersOrder()
    {
        await using var client = await LspClient.StartAsync("Pyright", Script(Server), [], _root, CancellationToken.None);
        var file = Path.Combine(_root, "a.py");
        await client.DidOpenAsync(file, "python", 1, "x");

        var triggered = await client.CompletionAsync(file, 3, 7, ".", CancellationToken.None);   // {items: […]}
        var manual = await client.CompletionAsync(file, 3, 7, null, CancellationToken.None);     // […]

        // Sin el de etiqueta vacía; snippet sin marcas; textEdit antes que insertText; ordenado por sortText.
        Assert.Equal(["snip|f(x, )|función|doc md", "visto|x|v1|n0|variable|doc plano", "edit|nuevo||"],
            triggered.Select(i => $"{i.Label}|{i.InsertText}|{i.Kind}|{i.Documentation}"));
        // The triggered request arrives as a "{items}" object and the manual one as a bare list.
        // Both parse, and the detail shows the trigger character, or "-" when there is none.
        Assert.Equal("3:7:.", triggered[1].Detail);
        Assert.Equal("3:7:-", manual[1].Detail);
        // The empty-label item is dropped, leaving three of the four. Kind 3 reads "función", kind
        // 6 "variable" and the unknown 99 an empty kind.
        Assert.Equal(3, manual.Count);
    }

    [Fact]
    public async Task TheManagerDebouncesChangesFlushesThemAndCloses()
    {
        Script(Server);
        await using var lsp = new LspManager(_root);
        var file = Path.Combine(_root, "a.py");
        var text = "uno";

        // The manager reads the text through the getter, so later edits to text reach it without
        // an extra argument.
        await lsp.OpenAsync(file, Python, () => text);
        var client = (await lsp.GetClientAsync(Python))!;
        Assert.True(lsp.IsOpen(file));
        Assert.Same(client, await lsp.GetClientAsync(Python));
        Assert.Equal("uno|v1|n0", await Seen(client, file));

        // Dos cambios seguidos: solo llega el último, pasado el rato de calma.
        text = "dos"; lsp.Changed(file);
        text = "tres"; lsp.Changed(file);
        Assert.Equal("uno|v1|n0", await Seen(client, file));
        await Task.Delay(600);
        // n1 after two Changed calls shows that only one didChange was sent, carrying version 2
        // and the latest text.
        Assert.Equal("tres|v2|n1", await Seen(client, file));

        // FlushAsync lo manda ya, y el cambio pendiente no llega después.
        text = "cuatro"; lsp.Changed(file);
        await lsp.FlushAsync(file);
        Assert.Equal("cuatro|v3|n2", await Seen(client, file));
        await Task.Delay(600);
        Assert.Equal("cuatro|v3|n2", await Seen(client, file));

        await lsp.CloseAsync(file);
        Assert.False(lsp.IsOpen(file));
        // After didClose the fake forgets the document and answers with "(cerrado)".
        Assert.StartsWith("(cerrado)", await Seen(client, file));
    }

    [Fact]
    public async Task AServerThatCannotStartIsReportedAndTriedAgainNextTime()
    {
        // A shebang pointing at a missing interpreter makes every start fail.
        Script("#!/no/existe/interprete");
        await using var lsp = new LspManager(_root);
        var failed = new List<string>();
        lsp.ServerFailed += (server, error) => failed.Add($"{server.Name}:{error.Length > 0}");

        Assert.Null(await lsp.GetClientAsync(Python));
        var first = failed.Count;
        await lsp.OpenAsync(Path.Combine(_root, "a.py"), Python, () => "x");

        // OpenAsync raises ServerFailed again after the failed GetClientAsync, so a failure is not
        // cached. Every report names the server and carries a non-empty error.
        Assert.True(first > 0 && failed.Count > first);
        Assert.All(failed, f => Assert.Equal("Pyright:True", f));
        Assert.False(lsp.IsOpen(Path.Combine(_root, "a.py")));
    }

    [Fact]
    public async Task AServerThatDoesNotAnswerInitializeIsNotLeftRunning()
    {
        // exec keeps the shell's process id, so the pid file names the process that never answers
        // initialize.
        var exe = Script("#!/bin/sh\necho $$ > pid\nexec cat > /dev/null");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => LspClient.StartAsync("Pyright", exe, [], _root, cts.Token));

        var pid = File.ReadAllText(Path.Combine(_root, "pid")).Trim();
        // Once the start is cancelled, the process must exit. The test watches /proc, so it relies
        // on Linux.
        await Until(() => !Directory.Exists("/proc/" + pid));
    }

    [Fact]
    public async Task ADeadServerIsStartedAgain()
    {
        Script(Server);
        await using var lsp = new LspManager(_root);
        // The fake exits on didOpen when the text is "adiós", so this client dies right after
        // opening.
        await lsp.OpenAsync(Path.Combine(_root, "a.py"), Python, () => "adiós");   // el falso se va con este texto
        var dead = (await lsp.GetClientAsync(Python))!;
        await Until(() => !dead.IsAlive);

        var fresh = await lsp.GetClientAsync(Python);

        Assert.NotSame(dead, fresh);
        Assert.True(fresh!.IsAlive);
    }

    [Fact]
    public async Task IsInstalledOnlyWhenTheCatalogHasAServerAndItRunsFromThePath()
    {
        // PATH is narrowed to the test folder alone, so servers installed on the machine do not
        // affect IsInstalled. Dispose restores the original PATH.
        Environment.SetEnvironmentVariable("PATH", _dir);
        await using var lsp = new LspManager(_root);
        var java = LanguageInfo.For("A.java")!;
        var rust = LanguageInfo.For("a.rs")!;

        Script(Server);
        Assert.True(lsp.IsInstalled(Python));
        Script(Server, UnixFileMode.UserRead | UnixFileMode.UserWrite);   // sin permiso de ejecución
        Assert.False(lsp.IsInstalled(Python));
        Assert.False(lsp.IsInstalled(rust));                             // no está en el PATH
        Assert.False(lsp.IsInstalled(java));                             // sin servidor en el catálogo
        Assert.Null(await lsp.GetClientAsync(java));
    }
}
