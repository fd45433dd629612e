using System.IO;
using System.Text.Json;

namespace Boo.Workspace;

/// <summary>Snapshots a disco de los cambios de UN turno (no los acumulados de la pestaña)
/// para poder revisarlos después (lista "Cambios recientes" de la carátula): en cada
/// turno que soltó cambios se guarda el contenido antes y después de cada fichero tocado,
/// y luego la miniatura de la card y "Revisar cambios" sirven el diff completo desde
/// disco.
///
/// Cada turno va en su propia subcarpeta bajo <c>Boo/changes</c> (<see cref="Save"/>);
/// la id es el nombre de esa carpeta, para poder leerla luego con <see cref="Load"/>.
/// Las subcarpetas con más de 90 días se purgan en cada guardado.</summary>
public static class ChangeStore
{
    private static readonly TimeSpan KeepFor = TimeSpan.FromDays(90);

    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Boo", "changes");

    /// <summary>Snapshotea <paramref name="changes"/> y devuelve la id del registro que
    /// agrupa este turno (nombre de su subcarpeta); o null si no se pudo escribir (ruta
    /// larga, disco, permisos) — el registro simplemente queda sin reseñas
    /// ("Cambios recientes"), sin bloquear nada.</summary>
    public static string Save(IReadOnlyList<FileChange> changes)
    {
        try
        {
            // The timestamp and dash are 16 characters, so the cut keeps only the first 8 hex
            // digits of the GUID. Ids sort by time, and the GUID part keeps two saves in the same
            // second apart.
            string id = $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..24];
            string dir = Path.Combine(Dir, id);
            Directory.CreateDirectory(dir);
            var entries = new List<Entry>();
            for (int i = 0; i < changes.Count; i++)
            {
                var c = changes[i];
                string? before = null, after = null;
                if (c.Before is not null)
                {
                    // Snapshot files are named by list index, not by RelPath, so nested paths and
                    // repeated names never collide.
                    before = $"{i}.before";
                    File.WriteAllBytes(Path.Combine(dir, before), c.Before);
                }
                // Sin After en memoria se toma el contenido actual del fichero, si existe.
                byte[]? afterBytes = c.After
                    ?? (File.Exists(c.FullPath) ? File.ReadAllBytes(c.FullPath) : null);
                // Null when the change has no After and the file is gone; the entry then has no
                // after file.
                if (afterBytes is not null)
                {
                    after = $"{i}.after";
                    File.WriteAllBytes(Path.Combine(dir, after), afterBytes);
                }
                entries.Add(new Entry(c.RelPath, c.Kind, c.Added, c.Removed, before, after));
            }
            // The manifest is written after every snapshot file. Load treats a folder without it
            // as not yet written.
            File.WriteAllText(Path.Combine(dir, "manifest.json"), JsonSerializer.Serialize(entries));
            Prune();
            return id;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Reconstruye los cambios de la id indicada (la que guarda ChangeSet.Id) bajo
    /// la raíz indicada. Devuelve null si no hay manifiesto (purgado o aún no escrito) o no
    /// se puede leer; un Before ausente viene como null y un After ausente como array
    /// vacío.</summary>
    public static List<FileChange> Load(string id, string root)
    {
        try
        {
            string dir = Path.Combine(Dir, id);
            string manifest = Path.Combine(dir, "manifest.json");
            if (!File.Exists(manifest)) return null;
            byte[] Read(string name) => name is null ? null : File.ReadAllBytes(Path.Combine(dir, name));
            return (JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(manifest)) ?? [])
                .Select(e => new FileChange(root, e.RelPath, e.Kind, Read(e.Before), e.Added, e.Removed, Read(e.After) ?? [])).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private static void Prune()
    {
        foreach (string sub in Directory.GetDirectories(Dir))
        {
            try
            {
                // Age is taken from the folder's creation time. A folder that fails to delete is
                // skipped so the rest are still purged.
                if (DateTime.Now - Directory.GetCreationTime(sub) > KeepFor) Directory.Delete(sub, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Before and After hold file names inside the turn's folder, or null when there is no file.
    /// The property names are the JSON keys of saved manifests.
    /// </summary>
    private sealed record Entry(string RelPath, ChangeKind Kind, int Added, int Removed, string Before, string After);
}
