namespace Boo.Services;

/// <summary>Comando rápido del chat.</summary>
public sealed record SlashCommand(string Name, string Description, string Kind)
{
    /// <summary>
    /// Name is stored without the slash, so "help" shows as "/help".
    /// </summary>
    public string Display => "/" + Name;
}
