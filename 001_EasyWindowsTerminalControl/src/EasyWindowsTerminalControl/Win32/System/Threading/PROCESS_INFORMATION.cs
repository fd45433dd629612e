/*
 * Receives what Win32 process creation hands back: handles to the new process and to its primary
 * thread, then their numeric ids, in native field order.
 */
#pragma warning disable CS1591, CS0169, CS8981, IDE1006
#nullable enable
namespace Windows.Win32.System.Threading
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.106+a37a0b4b70")]
    internal struct PROCESS_INFORMATION
    {
        internal global::Windows.Win32.Foundation.HANDLE hProcess;

        internal global::Windows.Win32.Foundation.HANDLE hThread;

        internal uint dwProcessId;

        internal uint dwThreadId;
    }
}
