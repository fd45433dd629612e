#pragma warning disable CS1591, CS0169, CS8981, IDE1006
#nullable enable
namespace Windows.Win32.Foundation
{
    /// <summary>
    /// The writable counterpart of PCWSTR. Unlike PCWSTR, it converts implicitly to char* as well
    /// as from it, and implicitly to PCWSTR.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.106+a37a0b4b70")]
    internal readonly unsafe struct PWSTR : global::System.IEquatable<PWSTR>
    {
        internal readonly char* Value;

        /// <param name="value">Type: <c>PWSTR</c></param>
        internal PWSTR(char* value)
        {
            Value = value;
        }

        /// <summary>Gets the value of the underlying <see cref="char*"/> value.</summary>
        public static implicit operator char*(PWSTR value) => value.Value;

        /// <summary>Gets a <see cref="PWSTR"/> with the underlying value of <paramref name="value"/>.</summary>
        public static implicit operator PWSTR(char* value) => new PWSTR(value);

        /// <summary>
        /// Compares addresses, so two equal strings at different addresses are not equal.
        /// </summary>
        public static bool operator ==(PWSTR left, PWSTR right) => left.Value == right.Value;

        public static bool operator !=(PWSTR left, PWSTR right) => !(left == right);

        /// <inheritdoc cref="object.Equals(object)" />
        public bool Equals(PWSTR other) => Value == other.Value;

        /// <inheritdoc cref="object.Equals(object)" />
        public override bool Equals(object? obj) => obj is PWSTR other && this.Equals(other);

        /// <inheritdoc cref="object.GetHashCode" />
        public override int GetHashCode() => unchecked((int)Value);

        /// <summary>
        /// Delegates to PCWSTR, so a null pointer also gives null here.
        /// </summary>
        public override string? ToString() => new PCWSTR(Value).ToString();

        public static implicit operator PCWSTR(PWSTR value) => new PCWSTR(value.Value);

        /// <summary>The length of the Unicode string (once converted to UTF-16), including any intermediate <c>NULL</c> characters. The specified length does not include the terminating null character.</summary>
        internal int Length
        {
            // Uses the same scan as PCWSTR and stops at the first NUL.
            get => new PCWSTR(Value).Length;
        }
        internal global::System.Span<char> AsSpan()
        {
            // The span writes straight into native memory. Writes cannot reach past the first NUL,
            // and the span is invalid once the buffer is freed.
            return Value is null ? default : new global::System.Span<char>(Value, Length);
        }

        private string? DebuggerDisplay => ToString();
    }
}
