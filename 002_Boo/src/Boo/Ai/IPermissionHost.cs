namespace Boo.Ai;

/// <summary>
/// Where a permission decision is shown to the user. An interface, and nothing more.
/// The connection is provided from outside: whoever builds the window passes in an
/// implementation of this interface.
/// </summary>
public interface IPermissionHost
{
    /// <summary>"Allow tool everywhere?": answered once, not per use.</summary>
    bool IsAlwaysAllowed(string toolName);

    /// <summary>
    /// Shows one request to the user; the standing per-tool answer comes from IsAlwaysAllowed, not
    /// from here.
    /// </summary>
    void Present(PermissionRequest request);
}
