/*
 * Mirrors the Win32 security-attributes layout: the structure's byte size, an untyped pointer to a
 * security descriptor, and an integer-boolean handle-inheritance flag.
 */
#pragma warning disable CS1591, CS0169, CS8981, IDE1006
#nullable enable
namespace Windows.Win32.Security
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.106+a37a0b4b70")]
    internal unsafe struct SECURITY_ATTRIBUTES
    {
        internal uint nLength;

        internal void* lpSecurityDescriptor;

        internal global::Windows.Win32.Foundation.BOOL bInheritHandle;
    }
}
