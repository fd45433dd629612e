using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows.Threading;
using Boo.Models;

namespace Boo.Services;

/// <summary>
/// Las explicaciones y sus preguntas, guardadas en <c>explicaciones.json</c> de la carpeta de la app.
/// <see cref="Items"/> (lo que muestra la ventana, lo más nuevo primero) solo cambia en el hilo de la
/// interfaz: lo que llega del servidor pasa por el <see cref="Dispatcher"/>.
/// </summary>
public sealed class ExplanationStore(Dispatcher dispatcher, string folder)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _path = Path.Combine(folder, "explicaciones.json");
    private readonly SemaphoreSlim _writing = new(1, 1);

    public ObservableCollection<Explanation> Items { get; } = [];

    /// <summary>Una explicación nueva de un agente.</summary>
    public event Action<Explanation>? ExplanationAdded;

    /// <summary>Cambiaron sus preguntas o respuestas.</summary>
    public event Action<Explanation>? ExplanationUpdated;

    public void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            foreach (var e in JsonSerializer.Deserialize<List<Explanation>>(File.ReadAllText(_path), Json) ?? [])
                Items.Add(e);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            BooLog.Error("No se pudieron leer las explicaciones", ex);
        }
    }

    public Task AddAsync(Explanation e) => OnUi(() =>
    {
        Items.Insert(0, e);
        ExplanationAdded?.Invoke(e);
        return true;
    }, save: true);

    public Task AskAsync(Explanation e, string question) => OnUi(() =>
    {
        e.Questions.Add(new ExplanationQuestion { Text = question });
        ExplanationUpdated?.Invoke(e);
        return true;
    }, save: true);

    /// <summary>Las preguntas sin entregar (de un proyecto, o de todos): se entregan una sola vez.</summary>
    public Task<List<PendingQuestion>> TakePendingQuestionsAsync(string? project) => OnUi(() =>
    {
        return Pending(project)
            .Select(p =>
            {
                p.Question.Taken = true;
                return new PendingQuestion(p.Question.Id, p.Explanation.Id, p.Explanation.Title, p.Explanation.Project, p.Question.Text);
            })
            .ToList();
    }, save: true);

    public Task<int> CountPendingAsync(string? project) => OnUi(() => Pending(project).Count(), save: false);

    /// <summary>La respuesta de un agente a una pregunta. False si no existe esa pregunta.</summary>
    public Task<bool> AnswerAsync(string questionId, string answer) => OnUi(() =>
    {
        foreach (var e in Items)
        {
            if (e.Questions.FirstOrDefault(q => q.Id == questionId) is not { } q) continue;
            q.Taken = true;
            q.Answer = answer;
            ExplanationUpdated?.Invoke(e);
            return true;
        }
        return false;
    }, save: true);

    /// <summary>Las últimas explicaciones en una línea cada una, para que el agente no se repita.</summary>
    public Task<List<string>> RecentSummariesAsync(string? project, int limit) => OnUi(() =>
        Items.Where(e => Matches(e, project))
            .Take(limit)
            .Select(e => $"- [{e.CreatedAt:yyyy-MM-dd HH:mm}] {e.Project} · {e.Category}/{e.Layer} · {e.Title}")
            .ToList(), save: false);

    public Task DeleteAsync(Explanation e) => OnUi(() => Items.Remove(e), save: true);

    public Task SaveAsync() => OnUi(() => true, save: true);

    private IEnumerable<(Explanation Explanation, ExplanationQuestion Question)> Pending(string? project) =>
        Items.Where(e => Matches(e, project))
            .SelectMany(e => e.Questions.Where(q => !q.Taken && q.Answer is null).Select(q => (e, q)));

    private static bool Matches(Explanation e, string? project) =>
        string.IsNullOrWhiteSpace(project) || string.Equals(e.Project, project.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Hace el cambio en el hilo de la interfaz y, si toca, guarda lo que quedó.</summary>
    private async Task<T> OnUi<T>(Func<T> change, bool save)
    {
        var result = await dispatcher.InvokeAsync(() =>
        {
            var r = change();
            if (save) Interlocked.Exchange(ref _unsaved, JsonSerializer.Serialize(Items, Json));
            return r;
        });
        if (save) await WriteAsync();
        return result;
    }

    // Lo último que hay que guardar: siempre se escribe la foto más reciente, en orden.
    private string? _unsaved;

    private async Task WriteAsync()
    {
        await _writing.WaitAsync();
        try
        {
            if (Interlocked.Exchange(ref _unsaved, null) is not { } json) return;
            Directory.CreateDirectory(folder);
            var tmp = _path + ".tmp";
            await File.WriteAllTextAsync(tmp, json);
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            BooLog.Error("No se pudieron guardar las explicaciones", ex);
        }
        finally
        {
            _writing.Release();
        }
    }
}
