namespace Boo.Workspace;

/// <summary>Un separador dentro de la conversación: su texto y una línea secundaria.</summary>
public sealed record ChatDivider(string Text, string Sub);
