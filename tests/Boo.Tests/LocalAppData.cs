using System.Runtime.CompilerServices;

namespace Boo.Tests;

/// <summary>
/// En Linux, LocalApplicationData es "" mientras no exista ~/.local/share (un HOME recién creado): la app
/// guardaría entonces en rutas relativas a bin/, donde «Boo» es el ejecutable. Se crea antes de cualquier prueba.
/// </summary>
static class LocalAppData
{
    /// <summary>
    /// The module initializer runs once when the test assembly loads. SpecialFolderOption.Create
    /// creates the folder if it is missing.
    /// </summary>
    [ModuleInitializer]
    internal static void Create() =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
}
