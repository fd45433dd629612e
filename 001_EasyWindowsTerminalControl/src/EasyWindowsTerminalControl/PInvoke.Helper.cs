/*
 * Declares the kernel32 entry points needed to create pipes, pseudoconsoles and processes with
 * attribute lists, and to read and set console modes. It also adds overloads that take SafeHandle
 * arguments instead of raw handles. Each SafeHandle overload rejects null with
 * ArgumentNullException and takes a reference with DangerousAddRef before reading the raw value.
 * It then calls the raw declaration and drops the reference in finally, but only if the add-ref
 * succeeded. The CreatePseudoConsole overload also hands the new pseudoconsole handle back inside
 * a ClosePseudoConsoleSafeHandle that owns it.
 */
namespace Windows.Win32
{
    using global::System.Runtime.InteropServices;
    using Windows.Win32.Foundation;
    using Windows.Win32.Security;
    using Windows.Win32.System.Console;
    using Windows.Win32.System.Threading;

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.106+a37a0b4b70")]
    internal static class PInvoke
    {
        /// <summary>
        /// Attribute identifier passed as UpdateProcThreadAttribute's Attribute argument to attach
        /// a pseudoconsole to a process being created; the value is fixed by the Windows headers.
        /// </summary>
        internal const uint PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE = 131094;
        /// <summary>
        /// Control event code a handler registered through SetConsoleCtrlHandler receives when its
        /// console is being closed.
        /// </summary>
        internal const uint CTRL_CLOSE_EVENT = 2;

        /// <summary>
        /// SetLastError keeps the Win32 error code so that it can be read through
        /// Marshal.GetLastWin32Error after a FALSE result. Declarations without it, such as the
        /// pseudoconsole ones, report failure only through their HRESULT or not at all.
        /// </summary>
        [DllImport("KERNEL32.dll", EntryPoint = "CloseHandle", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        internal static extern BOOL CloseHandle(HANDLE hObject);

        [DllImport("KERNEL32.dll", EntryPoint = "GetConsoleMode", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe BOOL GetConsoleMode(HANDLE hConsoleHandle, CONSOLE_MODE* lpMode);

        [DllImport("KERNEL32.dll", EntryPoint = "SetConsoleMode", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern BOOL SetConsoleMode(HANDLE hConsoleHandle, CONSOLE_MODE dwMode);

        /// <summary>
        /// A null lpPipeAttributes gives handles that are not inheritable, and an nSize of 0 asks
        /// for the system's default buffer size.
        /// </summary>
        [DllImport("KERNEL32.dll", EntryPoint = "CreatePipe", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        internal static extern unsafe BOOL CreatePipe(HANDLE* hReadPipe, HANDLE* hWritePipe, [Optional] SECURITY_ATTRIBUTES* lpPipeAttributes, uint nSize);

        /// <summary>
        /// lpCommandLine is a writable PWSTR rather than PCWSTR because CreateProcessW may modify
        /// the command-line buffer in place, so a string literal's memory must not be passed.
        /// </summary>
        [DllImport("KERNEL32.dll", EntryPoint = "CreateProcessW", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.1.2600")]
        internal static extern unsafe BOOL CreateProcess(PCWSTR lpApplicationName, PWSTR lpCommandLine, [Optional] SECURITY_ATTRIBUTES* lpProcessAttributes, [Optional] SECURITY_ATTRIBUTES* lpThreadAttributes, BOOL bInheritHandles, PROCESS_CREATION_FLAGS dwCreationFlags, [Optional] void* lpEnvironment, PCWSTR lpCurrentDirectory, STARTUPINFOW* lpStartupInfo, PROCESS_INFORMATION* lpProcessInformation);

        /// <summary>
        /// Frees only what InitializeProcThreadAttributeList set up inside the list; the buffer
        /// itself stays owned by whoever allocated it.
        /// </summary>
        [DllImport("KERNEL32.dll", EntryPoint = "DeleteProcThreadAttributeList", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
        internal static extern void DeleteProcThreadAttributeList(LPPROC_THREAD_ATTRIBUTE_LIST lpAttributeList);

        [DllImport("KERNEL32.dll", EntryPoint = "UpdateProcThreadAttribute", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
        internal static extern unsafe BOOL UpdateProcThreadAttribute(LPPROC_THREAD_ATTRIBUTE_LIST lpAttributeList, uint dwFlags, nuint Attribute, [Optional] void* lpValue, nuint cbSize, [Optional] void* lpPreviousValue, [Optional] nuint* lpReturnSize);

        /// <summary>
        /// Used in two calls. The first passes a null list and receives the required size in lpSize
        /// while returning FALSE. The caller then allocates that many bytes and calls again to
        /// initialize the buffer.
        /// </summary>
        [DllImport("KERNEL32.dll", EntryPoint = "InitializeProcThreadAttributeList", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
        internal static extern unsafe BOOL InitializeProcThreadAttributeList(LPPROC_THREAD_ATTRIBUTE_LIST lpAttributeList, uint dwAttributeCount, uint dwFlags, nuint* lpSize);

        [DllImport("KERNEL32.dll", EntryPoint = "ClosePseudoConsole", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern void ClosePseudoConsole(HPCON hPC);

        [DllImport("KERNEL32.dll", EntryPoint = "ResizePseudoConsole", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern HRESULT ResizePseudoConsole(HPCON hPC, COORD size);

        [DllImport("KERNEL32.dll", EntryPoint = "SetConsoleCtrlHandler", ExactSpelling = true, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern BOOL SetConsoleCtrlHandler(PHANDLER_ROUTINE HandlerRoutine, BOOL Add);

        [DllImport("KERNEL32.dll", EntryPoint = "CreatePseudoConsole", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern unsafe HRESULT CreatePseudoConsole(COORD size, HANDLE hInput, HANDLE hOutput, uint dwFlags, HPCON* phPC);

        /// <summary>
        /// Pins the out parameter so that its address can be handed to native code, which writes
        /// the current mode into it.
        /// </summary>
        internal static unsafe BOOL GetConsoleMode(SafeHandle hConsoleHandle, out CONSOLE_MODE lpMode)
        {
            // Set by DangerousAddRef only when the reference is really taken. If the add-ref
            // throws because the handle is already closed, the flag stays false and finally
            // releases nothing.
            bool hConsoleHandleAddRef = false;
            try
            {
                fixed (CONSOLE_MODE* pLpModeLocal = &lpMode)
                {
                    Windows.Win32.Foundation.HANDLE hConsoleHandleLocal;
                    if (hConsoleHandle != null)
                    {
                        // The extra reference stops a concurrent Dispose from closing the handle
                        // while its raw value is in use below.
                        hConsoleHandle.DangerousAddRef(ref hConsoleHandleAddRef);
                        hConsoleHandleLocal = new Windows.Win32.Foundation.HANDLE(hConsoleHandle.DangerousGetHandle());
                    }
                    else
                    {
                        // Thrown inside try, but the flag is still false here, so the finally
                        // block does nothing.
                        throw new global::System.ArgumentNullException(nameof(hConsoleHandle));
                    }
                    return GetConsoleMode(hConsoleHandleLocal, pLpModeLocal);
                }
            }
            finally
            {
                if (hConsoleHandleAddRef)
                    hConsoleHandle.DangerousRelease();
            }
        }

        /// <summary>
        /// Same reference-counting pattern as GetConsoleMode, with no pinning because the mode goes
        /// in by value.
        /// </summary>
        internal static BOOL SetConsoleMode(SafeHandle hConsoleHandle, CONSOLE_MODE dwMode)
        {
            bool hConsoleHandleAddRef = false;
            try
            {
                Windows.Win32.Foundation.HANDLE hConsoleHandleLocal;
                if (hConsoleHandle != null)
                {
                    hConsoleHandle.DangerousAddRef(ref hConsoleHandleAddRef);
                    hConsoleHandleLocal = new Windows.Win32.Foundation.HANDLE(hConsoleHandle.DangerousGetHandle());
                }
                else
                {
                    throw new global::System.ArgumentNullException(nameof(hConsoleHandle));
                }
                return SetConsoleMode(hConsoleHandleLocal, dwMode);
            }
            finally
            {
                if (hConsoleHandleAddRef)
                    hConsoleHandle.DangerousRelease();
            }
        }

        /// <summary>
        /// Fixes the reserved dwFlags argument at 0 and pins lpSize so that the native call can
        /// read the size and write it back.
        /// </summary>
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows6.0.6000")]
        internal static unsafe BOOL InitializeProcThreadAttributeList(LPPROC_THREAD_ATTRIBUTE_LIST lpAttributeList, uint dwAttributeCount, ref nuint lpSize)
        {
            fixed (nuint* lpSizeLocal = &lpSize)
            {
                return InitializeProcThreadAttributeList(lpAttributeList, dwAttributeCount, 0, lpSizeLocal);
            }
        }

        /// <summary>
        /// Takes the new size in character cells as a COORD. Failure comes back only as the
        /// HRESULT, since this entry point sets no last error.
        /// </summary>
        internal static HRESULT ResizePseudoConsole(SafeHandle hPC, COORD size)
        {
            bool hPCAddRef = false;
            try
            {
                HPCON hPCLocal;
                if (hPC != null)
                {
                    hPC.DangerousAddRef(ref hPCAddRef);
                    hPCLocal = new HPCON(hPC.DangerousGetHandle());
                }
                else
                {
                    throw new global::System.ArgumentNullException(nameof(hPC));
                }
                return ResizePseudoConsole(hPCLocal, size);
            }
            finally
            {
                if (hPCAddRef)
                    hPC.DangerousRelease();
            }
        }

        /// <summary>
        /// Holds references on both pipe handles for the duration of the native call. It returns
        /// the HRESULT unchanged, so checking it is the caller's job.
        /// </summary>
        internal static unsafe HRESULT CreatePseudoConsole(COORD size, SafeHandle hInput, SafeHandle hOutput, uint dwFlags, out ClosePseudoConsoleSafeHandle phPC)
        {
            bool hInputAddRef = false;
            // Separate flags matter when hInput was add-ref'd and hOutput then turns out null:
            // finally releases hInput alone.
            bool hOutputAddRef = false;
            try
            {
                Windows.Win32.Foundation.HANDLE hInputLocal;
                if (hInput != null)
                {
                    hInput.DangerousAddRef(ref hInputAddRef);
                    hInputLocal = new Windows.Win32.Foundation.HANDLE(hInput.DangerousGetHandle());
                }
                else
                {
                    throw new global::System.ArgumentNullException(nameof(hInput));
                }
                Windows.Win32.Foundation.HANDLE hOutputLocal;
                if (hOutput != null)
                {
                    hOutput.DangerousAddRef(ref hOutputAddRef);
                    hOutputLocal = new Windows.Win32.Foundation.HANDLE(hOutput.DangerousGetHandle());
                }
                else
                {
                    throw new global::System.ArgumentNullException(nameof(hOutput));
                }
                HPCON phPCLocal;

                // Native code writes the new pseudoconsole handle into the local through its
                // address.
                var __result = CreatePseudoConsole(size, hInputLocal, hOutputLocal, dwFlags, &phPCLocal);
                // Wrapped whatever the HRESULT says. If the local is left at zero, the wrapper is
                // invalid and will never call ClosePseudoConsole on it.
                phPC = new ClosePseudoConsoleSafeHandle(phPCLocal, true);
                return __result;
            }
            finally
            {
                // References are dropped only after the native call has returned, so both handles
                // stay open for its whole duration.
                if (hInputAddRef)
                   hInput.DangerousRelease();
                if (hOutputAddRef)
                   hOutput.DangerousRelease();
            }
        }
    }
}
