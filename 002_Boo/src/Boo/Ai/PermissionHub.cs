namespace Boo.Ai;

public enum PermissionDecision
{
    Allow,
    AllowAlways,
    Deny,
}

public enum PermissionMode
{
    Edit,
    ReadOnly,
    Full,
    Safe,
}

/// <summary>
/// Los espacios de trabajo que esperan permisos: el que tiene un turno en marcha se registra y
/// <c>approve_permission</c> le pregunta al último que lo hizo.
/// </summary>
public static class PermissionHub
{
    private static readonly List<IPermissionHost> Hosts = [];

    public static IPermissionHost? Current
    {
        // The last host to register is the one asked, so the most recent turn wins. With none
        // registered this is null.
        get { lock (Hosts) return Hosts.LastOrDefault(); }
    }

    /// <summary>Registra el espacio mientras dura su turno: al soltar lo devuelto, deja de preguntarle.</summary>
    public static IDisposable Register(IPermissionHost host)
    {
        lock (Hosts) Hosts.Add(host);
        return new Registration(host);
    }

    private sealed class Registration(IPermissionHost host) : IDisposable
    {
        public void Dispose()
        {
            // List.Remove drops only the first matching entry, so a host registered twice stays
            // until both registrations are disposed.
            lock (Hosts) Hosts.Remove(host);
        }
    }
}
