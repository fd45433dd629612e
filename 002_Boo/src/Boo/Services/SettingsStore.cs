using System.Text.Json;

namespace Boo.Services;

/// <summary>
/// Guarda y lee <see cref="AppSettings"/> en <c>settings.json</c> dentro de la carpeta de la app.
/// Lo que le falte al archivo se queda con su valor por defecto.
/// </summary>
public sealed class SettingsStore(string folder)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _path = Path.Combine(folder, "settings.json");

    /// <summary>Primera vez: todavía no hay archivo de ajustes.</summary>
    public bool IsFirstRun => !File.Exists(_path);

    public AppSettings Current { get; private set; } = new();

    public void Load()
    {
        try
        {
            Current = File.Exists(_path)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), Json) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            BooLog.Error("No se pudieron leer los ajustes", ex);
            Current = new();
        }
    }

    public void Save(AppSettings settings)
    {
        Current = settings;
        Directory.CreateDirectory(folder);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, Json));
    }
}
