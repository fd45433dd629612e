/*
 * Exercises the workspace session store. Save writes one JSON file per root, Load reads that file
 * back, and Recent and KnownRoots list the saved roots. The tests check three things: text and
 * image paths survive a round trip, a missing or unparsable file loads as null, and the older
 * single-chat file shape is turned into conversations on load.
 */
using Boo.Workspace;

namespace Boo.Tests;

/// <summary>El almacén escribe bajo $HOME/.local/share/Boo/workspaces (el HOME temporal de la ejecución).</summary>
public sealed class WorkspaceSessionStoreTests
{
    // El archivo de una carpeta ya guardada, buscado por su nombre.
    static string FileOf(string root) => Assert.Single(Directory.GetFiles(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Boo", "workspaces"),
        Path.GetFileName(root) + "-*.json"));

    [Fact]
    public void WhatIsSavedLoadsBackAndIsListedAsRecent()
    {
        var root = Temp.Folder();
        // The non-ASCII title and message text, plus an image path, check that content comes back
        // unchanged after encoding.
        var chat = new Conversation { Title = "¿Qué tal?", Provider = "claude", Messages = [new("User", "Hola ñandú", ["/img.png"])] };

        WorkspaceSessionStore.Save(new WorkspaceSessionData
        {
            Root = root, Mode = "chat", OpenFiles = [root + "/a.cs"], ActiveFile = root + "/a.cs",
            Conversations = [chat], ActiveConversationId = chat.Id,
        });
        // The ! is needed because Load returns null for a missing or corrupt file, as the next
        // test shows.
        var back = WorkspaceSessionStore.Load(root)!;

        Assert.Equal(("chat", root + "/a.cs", chat.Id), (back.Mode, back.ActiveFile, back.ActiveConversationId));
        Assert.Equal([root + "/a.cs"], back.OpenFiles);
        var c = Assert.Single(back.Conversations);
        Assert.Equal(("¿Qué tal?", "claude", "Hola ñandú", "/img.png"), (c.Title, c.Provider, c.Messages[0].Text, c.Messages[0].Images![0]));
        Assert.Contains(root, WorkspaceSessionStore.Recent().Select(r => r.Root));
        Assert.Contains("Hola ñandú", File.ReadAllText(FileOf(root)));   // legible a mano, sin escapar
    }

    [Fact]
    public void AMissingOrCorruptFileStartsColdAndIsNotListed()
    {
        var root = Temp.Folder();
        Assert.Null(WorkspaceSessionStore.Load(root));

        // Saving first creates the file, so FileOf can find it and overwrite it with invalid JSON.
        WorkspaceSessionStore.Save(new WorkspaceSessionData { Root = root });
        File.WriteAllText(FileOf(root), "{ esto no es json");

        Assert.Null(WorkspaceSessionStore.Load(root));
        // A corrupt file must also be dropped from the known roots, not just fail to load.
        Assert.DoesNotContain(root, WorkspaceSessionStore.KnownRoots());
    }

    [Fact]
    public void ALegacySingleChatBecomesOneConversationOnlyIfTheUserSpoke()
    {
        var root = Temp.Folder();
        var quiet = Temp.Folder();
        // These saves only create the per-root files. Their contents are then replaced with the
        // legacy shape, which has provider, providerState, savedAt and a flat chat array instead
        // of conversations.
        WorkspaceSessionStore.Save(new WorkspaceSessionData { Root = root });
        WorkspaceSessionStore.Save(new WorkspaceSessionData { Root = quiet });
        // In a $$ raw string, doubled braces are interpolation holes and single braces stay
        // literal JSON.
        string Legacy(string r, string chat) =>
            $$"""{ "root": "{{r}}", "savedAt": "2024-05-01T10:00:00+00:00", "provider": "codex", "providerState": "s1", "chat": [{{chat}}] }""";
        File.WriteAllText(FileOf(root), Legacy(root, """{ "role": "Assistant", "text": "Hola" }, { "role": "User", "text": "Arregla el login\nya" }"""));
        File.WriteAllText(FileOf(quiet), Legacy(quiet, """{ "role": "Assistant", "text": "Hola" }"""));

        var data = WorkspaceSessionStore.Load(root)!;
        var quietData = WorkspaceSessionStore.Load(quiet)!;

        var c = Assert.Single(data.Conversations);
        // The title is the user's message cut at its first newline. All messages are kept, the
        // assistant greeting included, giving 2. The converted conversation becomes the active
        // one.
        Assert.Equal(("Arregla el login", "codex", "s1", 2, c.Id), (c.Title, c.Provider, c.ProviderState, c.Messages.Count, data.ActiveConversationId));
        // CreatedAt is taken from the legacy savedAt value.
        Assert.Equal(new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.Zero), c.CreatedAt);
        Assert.True(data.Chat is null && data.Provider is null && data.ProviderState is null);   // lo antiguo no se vuelve a escribir
        // The quiet root has only an assistant message, so no conversation is created for it.
        Assert.Empty(quietData.Conversations);
    }
}
