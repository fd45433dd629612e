namespace Boo.Workspace;

/// <summary>Una tarjeta de «Herramientas»: qué hace, quién lo hace (su etiqueta), su icono (datos de un
/// Path) y lo que ejecuta al pulsarla.</summary>
public sealed record ToolItem(string Title, string Description, string Badge, string Icon, Func<Task> Run);
