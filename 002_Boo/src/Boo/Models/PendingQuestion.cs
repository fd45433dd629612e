namespace Boo.Models;

/// <summary>Una pregunta pendiente: qué tarjeta la ha planteado, qué preguntó el lector y a qué proyecto pertenece.</summary>
public sealed record PendingQuestion(
    string QuestionId,
    string ExplanationId,
    string ExplanationTitle,
    string Project,
    string Question);
