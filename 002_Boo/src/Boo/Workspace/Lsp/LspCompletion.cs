namespace Boo.Workspace.Lsp;

/// <summary>Una finalización del servidor de lenguaje (Language Server Protocol), ya lista para mostrar.</summary>
public sealed record LspCompletion(string Label, string InsertText, string Detail, string Documentation, string Kind, string SortKey);
