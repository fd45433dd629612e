namespace Boo;

/// <summary>Datos fijos de la app.</summary>
public static class AppInfo
{
    public const string Name = "Boo";
}
