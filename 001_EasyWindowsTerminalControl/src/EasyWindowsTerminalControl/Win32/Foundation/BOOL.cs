#pragma warning disable CS1591, CS0169, CS8981, IDE1006
#pragma warning disable CA1069 // Enums values should not be duplicated
#pragma warning restore CA1069 // Enums values should not be duplicated
#nullable enable
namespace Windows.Win32.Foundation
{
    [global::System.Diagnostics.DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.106+a37a0b4b70")]
    internal readonly struct BOOL : global::System.IEquatable<BOOL>
    {
        internal readonly int Value;

        internal BOOL(int value)
        {
            Value = value;
        }

        internal BOOL(bool value)
        {
            Value = value ? 1 : 0;
        }

        public static implicit operator bool(BOOL value) => value.Value != 0;

        public static implicit operator BOOL(bool value) => new BOOL(value);

        public static explicit operator BOOL(int value) => new BOOL(value);

        public static bool operator ==(BOOL left, BOOL right) => left.Value == right.Value;

        public static bool operator !=(BOOL left, BOOL right) => !(left == right);

        public bool Equals(BOOL other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is BOOL other && this.Equals(other);

        public override int GetHashCode() => this.Value.GetHashCode();

        public override string ToString() => $"0x{Value:x}";
    }
}
