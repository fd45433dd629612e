using System.Collections.ObjectModel;
using System.Text.Json;
using Boo.Ai;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Boo.Workspace;

/// <summary>Una tarjeta con las preguntas que hace Claude, a la espera de respuesta.</summary>
public sealed partial class QuestionCard : ObservableObject
{
    /// <summary>Sigue pendiente hasta que se contesta o se salta: es la que lleva las
    /// respuestas de vuelta a la petición.</summary>
    [ObservableProperty] private bool _isPending = true;

    /// <summary>El resumen de cómo se resolvió.</summary>
    [ObservableProperty] private string? _result;

    public QuestionCard(PermissionRequest request)
    {
        Request = request;
        // If Input is not an object or has no "questions" array, the card has no questions.
        // CanSubmit then stays false, and only Skip or Resolve can release the request.
        if (request.Input.ValueKind == JsonValueKind.Object
            && request.Input.TryGetProperty("questions", out var qs)
            && qs.ValueKind == JsonValueKind.Array)
        {
            foreach (var q in qs.EnumerateArray())
            {
                var item = new QuestionItem(q);
                // Each answer change re-evaluates CanSubmit, so Submit becomes enabled once every
                // question has an answer.
                item.AnswerChanged += () => SubmitCommand.NotifyCanExecuteChanged();
                Questions.Add(item);
            }
        }
    }

    /// <summary>La petición de la que salen las preguntas y a la que se devuelve la decisión.</summary>
    public PermissionRequest Request { get; }

    /// <summary>Las preguntas de la tarjeta.</summary>
    public ObservableCollection<QuestionItem> Questions { get; } = new();

    /// <summary>«Claude te pregunta» con una pregunta, «Claude te hace N preguntas» con varias.</summary>
    public string Title => Questions.Count == 1 ? "Claude te pregunta" : $"Claude te hace {Questions.Count} preguntas";

    private bool CanSubmit() => IsPending && Questions.Count > 0 && Questions.All(q => q.IsAnswered);

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    private void Submit()
    {
        // The answers are keyed by question text, so two questions with the same text make
        // ToDictionary throw. Answers are set before Resolve completes Decision, so the waiting
        // side already sees them.
        Request.Answers = Questions.ToDictionary(q => q.Question, q => q.Answer);
        Resolve(PermissionDecision.Allow,
            string.Join("\n", Questions.Select(q => q.Header + ": " + q.Answer)));
    }

    /// <summary>Deja las preguntas sin contestar: la petición se rechaza.</summary>
    [RelayCommand]
    private void Skip() => Resolve(PermissionDecision.Deny, "Sin contestar");

    /// <summary>Cierra la tarjeta y libera la petición. Un clic doble no se responde dos veces.</summary>
    public void Resolve(PermissionDecision decision, string result)
    {
        // A second call is a no-op, so the first decision and result are the ones kept.
        if (!IsPending) return;
        IsPending = false;
        Result = result;
        // IsPending is now false, so Submit has to be re-evaluated to disable itself.
        SubmitCommand.NotifyCanExecuteChanged();
        Request.Decision.TrySetResult(decision);
    }
}
