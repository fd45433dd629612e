/*
 * Gives a pointer to a process or thread attribute list its own type so that the kernel32
 * declarations do not take a bare void*. It owns no memory. Equality, hashing and formatting all
 * work on the pointer address.
 */
#pragma warning disable CS1591, CS0169, CS8981, IDE1006
#nullable enable
namespace Windows.Win32.System.Threading
{
    [global::System.Diagnostics.DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.106+a37a0b4b70")]
    internal readonly unsafe struct LPPROC_THREAD_ATTRIBUTE_LIST : global::System.IEquatable<LPPROC_THREAD_ATTRIBUTE_LIST>
    {
        internal readonly void* Value;

        internal LPPROC_THREAD_ATTRIBUTE_LIST(void* value)
        {
            Value = value;
        }

        public static implicit operator void*(LPPROC_THREAD_ATTRIBUTE_LIST value) => value.Value;

        public static explicit operator LPPROC_THREAD_ATTRIBUTE_LIST(void* value) => new LPPROC_THREAD_ATTRIBUTE_LIST(value);

        public static bool operator ==(LPPROC_THREAD_ATTRIBUTE_LIST left, LPPROC_THREAD_ATTRIBUTE_LIST right) => left.Value == right.Value;

        public static bool operator !=(LPPROC_THREAD_ATTRIBUTE_LIST left, LPPROC_THREAD_ATTRIBUTE_LIST right) => !(left == right);

        public bool Equals(LPPROC_THREAD_ATTRIBUTE_LIST other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is LPPROC_THREAD_ATTRIBUTE_LIST other && this.Equals(other);

        /// <summary>
        /// The pointer is truncated to 32 bits here, so on 64-bit systems different addresses can
        /// share a hash, while Equals still compares the full address.
        /// </summary>
        public override int GetHashCode() => unchecked((int)Value);

        /// <summary>
        /// Formats the address as unsigned hex, so 496 prints as 0x1f0.
        /// </summary>
        public override string ToString() => $"0x{(nuint)Value:x}";

        public static implicit operator nint(LPPROC_THREAD_ATTRIBUTE_LIST value) => new nint(value.Value);

        /// <summary>
        /// Lets an address held as nint, such as an allocated buffer, be wrapped without an unsafe
        /// pointer cast by the caller. The nuint overload below does the same for unsigned values.
        /// </summary>
        public static explicit operator LPPROC_THREAD_ATTRIBUTE_LIST(nint value) => new LPPROC_THREAD_ATTRIBUTE_LIST(value.ToPointer());

        public static explicit operator LPPROC_THREAD_ATTRIBUTE_LIST(nuint value) => new LPPROC_THREAD_ATTRIBUTE_LIST(value.ToPointer());
    }
}
