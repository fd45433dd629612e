#pragma warning disable CS1591, CS0169, CS8981, IDE1006
#nullable enable
namespace Windows.Win32.Foundation
{
    /// <summary>
    /// A read-only view over a NUL-terminated UTF-16 pointer. Equality and hashing compare
    /// addresses, never contents, and nothing here owns or frees the memory.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{DebuggerDisplay}")]
    internal readonly unsafe struct PCWSTR : global::System.IEquatable<PCWSTR>
    {
        internal readonly char* Value;

        /// <param name="value">Type: <c>PCWSTR</c></param>
        internal PCWSTR(char* value)
        {
            Value = value;
        }

        /// <summary>Gets the value of the underlying <see cref="char*"/> value.</summary>
        public static explicit operator char*(PCWSTR value) => value.Value;

        /// <summary>Gets a <see cref="PCWSTR"/> with the underlying value of <paramref name="value"/>.</summary>
        public static implicit operator PCWSTR(char* value) => new PCWSTR(value);

        /// <inheritdoc cref="object.Equals(object)" />
        public bool Equals(PCWSTR other) => Value == other.Value;

        /// <inheritdoc cref="object.Equals(object)" />
        public override bool Equals(object? obj) => obj is PCWSTR other && this.Equals(other);

        /// <inheritdoc cref="object.GetHashCode" />
        public override int GetHashCode() => unchecked((int)Value);

        /// <summary>The length of the Unicode string (once converted to UTF-16), including any intermediate <c>NULL</c> characters. The specified length does not include the terminating null character.</summary>
        internal int Length
        {
            get
            {
                var p = Value;
                // A null pointer has length 0.
                if (p == null)
                    return 0;
                while (*p != '\0') p++;
                // Counts chars up to the first NUL, so "ab\0cd" yields 2. The checked cast throws
                // OverflowException past int.MaxValue chars.
                return checked((int)(p - Value));
            }
        }

        /// <summary>
        /// A null pointer gives a null string, not an empty one.
        /// </summary>
        public override string? ToString() => Value is null ? null : new string(Value);

        internal global::System.ReadOnlySpan<char> AsSpan()
        {
            // The span covers only the chars before the first NUL and is valid only while the
            // native buffer lives.
            return Value is null ? default : new global::System.ReadOnlySpan<char>(Value, Length);
        }

        private string? DebuggerDisplay => ToString();
    }
}
