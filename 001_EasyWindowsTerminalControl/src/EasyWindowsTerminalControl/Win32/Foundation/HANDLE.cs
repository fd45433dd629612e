/*
 * Wraps a pointer-sized native handle as its own type for interop signatures; it is built from an
 * nint and converts back implicitly, and neither direction checks the value.
 */
#pragma warning disable CS1591, CS0169, CS8981, IDE1006
#nullable enable
namespace Windows.Win32.Foundation
{
    [global::System.Diagnostics.DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.106+a37a0b4b70")]
    internal readonly struct HANDLE
    {
        internal readonly nint Value;

        internal HANDLE(nint value) => Value = value;

        public static implicit operator nint(HANDLE value) => value.Value;
    }
}
