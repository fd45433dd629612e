/*
 * Gives a pseudoconsole handle its own type so that it cannot be passed where another handle or
 * integer is expected. Converting from nint needs an explicit cast, while converting back is
 * implicit. Equality and hashing use the raw value, Null and default are both zero, and ToString
 * prints lowercase hex, for example 420 as 0x1a4.
 */
#pragma warning disable CS1591, CS0169, CS8981, IDE1006
#nullable enable
namespace Windows.Win32.System.Console
{
    [global::System.Diagnostics.DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.106+a37a0b4b70")]
    internal readonly struct HPCON : global::System.IEquatable<HPCON>
    {
        internal readonly nint Value;

        internal HPCON(nint value)
        {
            Value = value;
        }

        internal static HPCON Null => default;

        internal bool IsNull => Value == 0;

        public static implicit operator nint(HPCON value) => value.Value;

        public static explicit operator HPCON(nint value) => new HPCON(value);

        public static bool operator ==(HPCON left, HPCON right) => left.Value == right.Value;

        public static bool operator !=(HPCON left, HPCON right) => !(left == right);

        public bool Equals(HPCON other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is HPCON other && this.Equals(other);

        public override int GetHashCode() => this.Value.GetHashCode();

        public override string ToString() => $"0x{Value:x}";
    }
}
