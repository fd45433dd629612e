/*
 * Mirrors the wide-character Win32 startup-information layout that a process launch reads: cb
 * holds the structure's byte size, then desktop and title strings, window position and size,
 * console buffer size, fill attribute, flags, show state and the three standard handles. The
 * native side reads each field by offset, so the order and widths must stay exactly as declared.
 */
#pragma warning disable CS1591, CS0169, CS8981, IDE1006
#nullable enable
namespace Windows.Win32.System.Threading
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.106+a37a0b4b70")]
    internal unsafe struct STARTUPINFOW
    {
        internal uint cb;

        internal global::Windows.Win32.Foundation.PWSTR lpReserved;

        internal global::Windows.Win32.Foundation.PWSTR lpDesktop;

        internal global::Windows.Win32.Foundation.PWSTR lpTitle;

        internal uint dwX;

        internal uint dwY;

        internal uint dwXSize;

        internal uint dwYSize;

        internal uint dwXCountChars;

        internal uint dwYCountChars;

        internal uint dwFillAttribute;

        /// <summary>
        /// Under the Win32 convention, these bits pick which of the other fields the launch
        /// honours, for example whether the standard handles are used.
        /// </summary>
        internal uint dwFlags;

        internal ushort wShowWindow;

        internal ushort cbReserved2;

        internal byte* lpReserved2;

        internal global::Windows.Win32.Foundation.HANDLE hStdInput;

        internal global::Windows.Win32.Foundation.HANDLE hStdOutput;

        internal global::Windows.Win32.Foundation.HANDLE hStdError;
    }
}
