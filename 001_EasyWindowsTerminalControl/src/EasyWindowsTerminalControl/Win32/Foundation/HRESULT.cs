#pragma warning disable CS1591, CS0169, CS8981, IDE1006
#pragma warning disable CA1069 // Enums values should not be duplicated
#pragma warning restore CA1069 // Enums values should not be duplicated
#nullable enable
namespace Windows.Win32.Foundation
{
    [global::System.Diagnostics.DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.106+a37a0b4b70")]
    internal readonly struct HRESULT : global::System.IEquatable<HRESULT>
    {
        internal readonly int Value;

        internal HRESULT(int value)
        {
            Value = value;
        }

        public static implicit operator int(HRESULT value) => value.Value;

        public static explicit operator HRESULT(int value) => new HRESULT(value);

        public static bool operator ==(HRESULT left, HRESULT right) => left.Value == right.Value;

        public static bool operator !=(HRESULT left, HRESULT right) => !(left == right);

        public bool Equals(HRESULT other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is HRESULT other && this.Equals(other);

        public override int GetHashCode() => this.Value.GetHashCode();

        public override string ToString() => $"0x{Value:x8}";

        internal bool Succeeded => Value >= 0;

        internal bool Failed => Value < 0;
    }
}
