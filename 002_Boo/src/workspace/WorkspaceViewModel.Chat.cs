using Boo.Ai;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Boo.Workspace;

/// <summary>El chat del espacio de trabajo con los agentes.</summary>
public sealed partial class WorkspaceViewModel
{
    private static readonly IReadOnlyList<ChoiceOption> ClaudeModels =
    [
        new("", "Por defecto", "El modelo que tenga configurado Claude Code."),
        new("opus", "Opus", "El más capaz: para tareas largas o difíciles."),
        new("sonnet", "Sonnet", "Equilibrado: rápido y capaz."),
        new("haiku", "Haiku", "El más rápido, para cambios sencillos."),
    ];

    private static readonly IReadOnlyList<ChoiceOption> ClaudeEfforts =
    [
        new("low", "Bajo", "Piensa poco: respuestas rápidas."),
        new("medium", "Medio", "Piensa lo normal."),
        new("high", "Alto", "Piensa más antes de actuar."),
        new("xhigh", "Muy alto", "Piensa mucho: tareas difíciles."),
        new("max", "Máximo", "Todo el razonamiento que pueda."),
    ];

    /// <summary>El agente elegido en el menú del chat.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsClaudeCode), nameof(Models), nameof(Efforts))]
    private ProviderOption? _selectedProvider;

    public bool IsClaudeCode => SelectedProvider?.Name == "Claude Code";

    private bool IsCodex => SelectedProvider?.Name == "Codex";

    /// <summary>Los modelos entre los que elegir: solo Claude Code los cambia desde aquí.</summary>
    public IReadOnlyList<ChoiceOption> Models => IsClaudeCode ? ClaudeModels : [];

    /// <summary>El esfuerzo de razonamiento: Claude Code y Codex (que lleva hasta «alto»).</summary>
    public IReadOnlyList<ChoiceOption> Efforts => IsClaudeCode ? ClaudeEfforts : IsCodex ? ClaudeEfforts.Take(3).ToList() : [];

    [ObservableProperty]
    private ChoiceOption? _selectedModel;

    [ObservableProperty]
    private ChoiceOption? _selectedEffort;

    partial void OnSelectedProviderChanged(ProviderOption? value)
    {
        SelectedModel = Models.FirstOrDefault();
        SelectedEffort = Efforts.FirstOrDefault(e => e.Key == "medium");
    }
}
