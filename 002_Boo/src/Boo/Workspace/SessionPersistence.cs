using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Boo.Workspace;

/// <summary>A chat message at rest. <c>Role</c> is the <see cref="ChatRole"/> name rather than the enum.</summary>
/// <param name="Images">Absolute paths of pasted images.</param>
public sealed record SavedMessage(string Role, string Text, List<string>? Images = null, string? ChangeSet = null);

/// <summary>One row of the saved conversation list. <c>IsActive</c> marks the conversation that is currently open.</summary>
public sealed record HistoryItem(string Id, string Title, string When, string Provider, bool IsActive);

/// <summary>
/// One JSON file per workspace folder, under <c>%LOCALAPPDATA%\Boo\workspaces\</c>. Keyed by a hash of the full path,
/// which is itself the whole identity: two different repos that share a folder NAME can never collide, and the same
/// path always maps back to the same file. The folder's own name is baked into the filename only so the files are
/// recognisable when browsing them by hand.
///
/// Stored outside the project on purpose — history is local machine state, not something to commit, sync or get dragged
/// into a build's file globs.
/// </summary>
public static class WorkspaceSessionStore
{
    /// <summary>How many messages a conversation keeps.</summary>
    public const int MaxMessages = 400;

    /// <summary>How many conversations each workspace keeps.</summary>
    public const int MaxConversations = 50;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        // These files live under the user's own profile and nothing else reads them, so they are kept readable: the
        // default encoder escapes non-ASCII characters in message text. `UnsafeRelaxed` keeps them literal; it can't
        // produce invalid JSON (only `"`, `\` and control characters ever get escaped).
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// This is the per-user local profile; the history does not roam with the user.
    /// </summary>
    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Boo", "workspaces");

    /// <summary>Keyed by the FULL normalised path, not just the folder name, so two folders that happen to share a name
    /// can never collide or overwrite each other's state.</summary>
    private static string FileFor(string root)
    {
        // The path is normalised before hashing: full path, trailing backslash trimmed,
        // lower-cased. So "C:\Repo\" and "c:\repo" share one file. The name keeps 12 hex
        // characters (48 bits) of the hash.
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(Path.GetFullPath(root).TrimEnd('\\').ToLowerInvariant())));
        return Path.Combine(Dir, new DirectoryInfo(root).Name + "-" + hash[..12] + ".json");
    }

    /// <summary>Workspaces that have saved state, newest first.</summary>
    public static IReadOnlyList<string> KnownRoots() => [.. Recent().Select(r => r.Root)];

    /// <summary>Workspaces that have saved state, newest first, with WHEN they were last saved (the file's last-write
    /// time) — for the start page's recent list.</summary>
    public static IReadOnlyList<(string Root, DateTime When)> Recent()
    {
        var roots = new List<(string Root, DateTime When)>();
        try
        {
            if (!Directory.Exists(Dir)) return roots;
            // Newest first by write time. A file that fails to parse is skipped on its own without
            // stopping the scan.
            foreach (string file in Directory.GetFiles(Dir, "*.json").OrderByDescending(File.GetLastWriteTimeUtc))
            {
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(file));
                    // Only the "root" property is read. Roots whose folder no longer exists are
                    // dropped from the list.
                    if (doc.RootElement.TryGetProperty("root", out var r) && r.GetString() is { Length: > 0 } root && Directory.Exists(root))
                    {
                        roots.Add((root, File.GetLastWriteTime(file)));
                    }
                }
                catch (Exception ex) when (ex is IOException or JsonException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return roots;
    }

    /// <summary>Reads the saved state for a workspace, or null when there is none or it can't be read. A file in the
    /// older single-chat shape is migrated into one conversation.</summary>
    public static WorkspaceSessionData? Load(string root)
    {
        try
        {
            string file = FileFor(root);
            if (!File.Exists(file)) return null;
            var data = JsonSerializer.Deserialize<WorkspaceSessionData>(File.ReadAllText(file), Json);
            if (data is null) return null;

            // MIGRATE: a file WITHOUT `Conversations` (the legacy single-conversation shape) becomes a one-row list,
            // provided the user said something in it.
            if (data.Conversations.Count == 0 && data.Chat is { Count: > 0 } chat)
            {
                if (chat.Any(m => m.Role == nameof(ChatRole.User)))
                {
                    var migrated = new Conversation
                    {
                        Title = Conversation.TitleFrom(chat),
                        CreatedAt = data.SavedAt, UpdatedAt = data.SavedAt,
                        Provider = data.Provider, ProviderState = data.ProviderState,
                        Messages = chat,
                    };
                    data.Conversations.Add(migrated);
                    data.ActiveConversationId = migrated.Id;
                }
            }
            // The legacy fields are always cleared, so the next Save writes only the new shape.
            data.Chat = null; data.Provider = null; data.ProviderState = null; // legacy, now migrated above

            return data;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null; // a corrupt file just means starting cold, never failing to launch
        }
    }

    public static void Save(WorkspaceSessionData data)
    {
        // Save failures are swallowed; the in-memory state stays as it was.
        try
        {
            Directory.CreateDirectory(Dir);
            string file = FileFor(data.Root);
            // Written to a temporary file first, so an interrupted write never leaves a truncated file behind.
            string tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(data, Json));
            File.Move(tmp, file, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
