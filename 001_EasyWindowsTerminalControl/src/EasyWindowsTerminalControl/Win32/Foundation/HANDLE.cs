#pragma warning disable CS1591, CS0169, CS8981, IDE1006
#pragma warning disable CA1069 // Enums values should not be duplicated
#pragma warning restore CA1069 // Enums values should not be duplicated
#nullable enable
namespace Windows.Win32.Foundation
{
    [global::System.Diagnostics.DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.106+a37a0b4b70")]
    internal readonly struct HANDLE : global::System.IEquatable<HANDLE>
    {
        internal readonly nint Value;

        internal HANDLE(nint value)
        {
            Value = value;
        }

        public static implicit operator nint(HANDLE value) => value.Value;

        public static explicit operator HANDLE(nint value) => new HANDLE(value);

        public static bool operator ==(HANDLE left, HANDLE right) => left.Value == right.Value;

        public static bool operator !=(HANDLE left, HANDLE right) => !(left == right);

        public bool Equals(HANDLE other) => Value == other.Value;

        public override bool Equals(object? obj) => obj is HANDLE other && this.Equals(other);

        public override int GetHashCode() => this.Value.GetHashCode();

        public override string ToString() => $"0x{Value:x}";
    }
}
