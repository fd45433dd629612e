using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Boo.Models;

/// <summary>Una decisión que explicó un agente, tal como se guarda y se muestra.</summary>
public sealed partial class Explanation : ObservableObject
{
    public string Id { get; init; } = "";
    public DateTime CreatedAt { get; init; }
    public string Project { get; init; } = "";
    public string Title { get; init; } = "";
    public string Category { get; init; } = "otro";
    public string Layer { get; init; } = "sin-indicar";
    public string? Context { get; init; }
    public string? Decision { get; init; }
    public string Reasoning { get; init; } = "";
    public string? Alternatives { get; init; }
    public string? Tradeoffs { get; init; }
    public string[] Files { get; init; } = [];
    public string? CodeSnippet { get; init; }
    public string? CodeLanguage { get; init; }
    public string? Agent { get; init; }

    /// <summary>Ya vista por el desarrollador.</summary>
    [ObservableProperty]
    private bool _isRead;

    /// <summary>Lo que el desarrollador ha preguntado sobre ella, con las respuestas del agente.</summary>
    public ObservableCollection<ExplanationQuestion> Questions { get; init; } = [];

    /// <summary>La explicación nueva de lo que manda un agente: categoría y capa normalizadas, y el
    /// agente por el User-Agent de la petición cuando no lo dice.</summary>
    public static Explanation Create(ExplanationInput input, string? userAgent) => new()
    {
        Id = Guid.NewGuid().ToString("N")[..12],
        CreatedAt = DateTime.Now,
        Project = string.IsNullOrWhiteSpace(input.Project) ? "Sin proyecto" : input.Project.Trim(),
        Title = input.Title.Trim(),
        Category = Categories.Normalize(input.Category),
        Layer = Layers.Normalize(input.Layer),
        Context = input.Context,
        Decision = input.Decision,
        Reasoning = input.Reasoning ?? "",
        Alternatives = input.Alternatives,
        Tradeoffs = input.Tradeoffs,
        Files = input.Files ?? [],
        CodeSnippet = input.CodeSnippet,
        CodeLanguage = input.CodeLanguage,
        Agent = string.IsNullOrWhiteSpace(input.Agent) ? userAgent : input.Agent.Trim(),
    };
}

/// <summary>Una pregunta del desarrollador sobre una explicación: pendiente hasta que un agente
/// la recoge (una sola vez) y la contesta.</summary>
public sealed partial class ExplanationQuestion : ObservableObject
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N")[..8];
    public string Text { get; init; } = "";
    public DateTime AskedAt { get; init; } = DateTime.Now;

    /// <summary>Ya se le entregó a un agente: no se vuelve a entregar.</summary>
    public bool Taken { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAnswered))]
    private string? _answer;

    public bool IsAnswered => Answer is not null;
}
