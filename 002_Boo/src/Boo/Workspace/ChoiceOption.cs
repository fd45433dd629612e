namespace Boo.Workspace;

/// <summary>Una opción de un selector: la que devuelve al elegirla, la que va en el botón y la explicación del aviso.</summary>
public sealed record ChoiceOption(string Key, string Label, string Tooltip)
{
    /// <summary>
    /// Lists without an item template show ToString, so the Label appears.
    /// </summary>
    public override string ToString() => Label;
}
