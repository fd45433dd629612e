/*
 * Wraps a pseudoconsole handle in a SafeHandle so that the runtime closes it through
 * ClosePseudoConsole when it is released. A zero handle counts as invalid, so nothing is closed
 * for it.
 */
using System.Runtime.InteropServices;

namespace Windows.Win32.System.Console;

internal class ClosePseudoConsoleSafeHandle : SafeHandle
{
    public ClosePseudoConsoleSafeHandle() : base(0, true)
    {
    }

    /// <param name="handle"></param>
    /// <param name="ownsHandle"></param>
    public ClosePseudoConsoleSafeHandle(nint handle, bool ownsHandle) : base(handle, ownsHandle)
    {
    }

    protected override bool ReleaseHandle()
    {
        PInvoke.ClosePseudoConsole((HPCON)this.handle);
        // Reports success unconditionally, since ClosePseudoConsole returns nothing that could be
        // checked.
        return true;
    }

    public override bool IsInvalid
    {
        get
        {
            return handle == 0;
        }
    }
}
