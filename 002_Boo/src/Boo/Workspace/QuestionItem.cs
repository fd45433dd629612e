using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Boo.Workspace;

/// <summary>Una pregunta de una tarjeta: la que pregunta y sus opciones.</summary>
public sealed partial class QuestionItem : ObservableObject
{
    public QuestionItem(JsonElement q)
    {
        // Returns "" for a missing or non-string property, never null.
        string S(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        Question = S(q, "question");
        // An empty or missing header falls back to "Pregunta".
        Header = S(q, "header") is { Length: > 0 } h ? h : "Pregunta";
        // Only a JSON true counts. A missing value or the string "true" means single choice.
        MultiSelect = q.TryGetProperty("multiSelect", out var m) && m.ValueKind == JsonValueKind.True;
        if (q.TryGetProperty("options", out var options) && options.ValueKind == JsonValueKind.Array)
            foreach (var o in options.EnumerateArray())
                Options.Add(new QuestionOption(S(o, "label"), S(o, "description")));
    }

    /// <summary>Lo que pregunta Claude, entero.</summary>
    public string Question { get; }

    /// <summary>El rótulo corto de la pregunta.</summary>
    public string Header { get; }

    /// <summary>Varias pueden ir a la vez.</summary>
    public bool MultiSelect { get; }

    /// <summary>Las opciones; si no viene ninguna, solo se responde con lo que se escriba.</summary>
    public ObservableCollection<QuestionOption> Options { get; } = new();

    /// <summary>«Elige una» o «Puedes elegir varias», bajo la pregunta.</summary>
    public string Hint => MultiSelect ? "Puedes elegir varias" : "Elige una";

    /// <summary>El «Otro», en letra libre por si ninguna opción encaja. Con selección
    /// única, si se escribe algo, las opciones marcadas se desmarcan.</summary>
    [ObservableProperty]
    private string _otherText = "";

    partial void OnOtherTextChanged(string value)
    {
        // Text that is only whitespace does not clear the options. With multiple choice, the
        // options and the free text coexist.
        if (!MultiSelect && value.Trim().Length > 0)
            foreach (var o in Options)
                o.IsSelected = false;
        AnswerChanged?.Invoke();
    }

    /// <summary>Avisa de que la respuesta ha cambiado (a la tarjeta, para que revise si se puede enviar).</summary>
    public event Action? AnswerChanged;

    [RelayCommand]
    private void Choose(QuestionOption? option)
    {
        // A null command parameter is ignored and raises no event.
        if (option is null) return;
        if (MultiSelect)
        {
            option.IsSelected = !option.IsSelected;
        }
        else
        {
            // Single choice: only the chosen option stays marked and the free text is cleared.
            // Clearing it raises AnswerChanged through OnOtherTextChanged, and it is raised again
            // below.
            foreach (var o in Options) o.IsSelected = ReferenceEquals(o, option);
            OtherText = "";
        }
        AnswerChanged?.Invoke();
    }

    /// <summary>
    /// This is not observable. The card asks for it through CanSubmit after each AnswerChanged.
    /// </summary>
    public bool IsAnswered => Answer.Length > 0;

    /// <summary>La respuesta: lo marcado más el «Otro» si se ha escrito, todo en una
    /// cadena separada por comas.</summary>
    public string Answer
    {
        get
        {
            // Labels appear in the order of Options, then the trimmed free text. For example, A
            // and B marked plus " x " gives "A, B, x".
            var answer = Options.Where(o => o.IsSelected).Select(o => o.Label).ToList();
            if (OtherText.Trim().Length > 0) answer.Add(OtherText.Trim());
            return string.Join(", ", answer);
        }
    }
}

/// <summary>Una opción de una pregunta: marcada o no, y su descripción.</summary>
public sealed partial class QuestionOption : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    public QuestionOption(string label, string description)
    {
        Label = label;
        Description = description;
    }

    public string Label { get; }
    public string Description { get; }
    public bool HasDescription => Description.Length > 0;
}
