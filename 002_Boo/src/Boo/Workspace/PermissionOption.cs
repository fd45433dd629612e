using Boo.Ai;

namespace Boo.Workspace;

/// <summary>Una manera de decidir ante un permiso: el modo, su rótulo, su ayuda y su icono.</summary>
public sealed record PermissionOption(
    PermissionMode Mode,
    string Label,
    string Tooltip,
    string Icon);
