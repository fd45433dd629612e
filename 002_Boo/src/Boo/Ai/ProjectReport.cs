namespace Boo.Ai;

/// <summary>Un informe de una herramienta sobre el proyecto, en Markdown, con cuándo y con qué modelo se hizo.</summary>
public sealed record ProjectReport(string Tool, string Markdown, DateTime CreatedAt, string? Model);
