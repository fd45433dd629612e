namespace Boo.Models;

/// <summary>
/// Campos que recibe el tool boo_explain del MCP. Proyecto, título, categoría, contexto, decisión y
/// razonamiento son obligatorios; el resto es opcional.
/// </summary>
public sealed record ExplanationInput(
    string Project,
    string Title,
    string Category,
    string Context,
    string Decision,
    string Reasoning,
    string? Alternatives = null,
    string? Tradeoffs = null,
    string[]? Files = null,
    string? CodeSnippet = null,
    string? CodeLanguage = null,
    string? Agent = null,
    string? Layer = null);
