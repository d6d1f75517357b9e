// Stand-in for Apple's ObjCRuntime namespace (.NET for macOS): the native handle type.
namespace ObjCRuntime
{
    using System;

    public readonly struct NativeHandle : IEquatable<NativeHandle>
    {
        private readonly IntPtr _handle;

        public NativeHandle(IntPtr handle) => this._handle = handle;

        public static NativeHandle Zero => default;

        public IntPtr Handle => this._handle;

        public static implicit operator IntPtr(NativeHandle value) => value._handle;

        public static implicit operator NativeHandle(IntPtr value) => new NativeHandle(value);

        public static Boolean operator ==(NativeHandle left, NativeHandle right) => left._handle == right._handle;

        public static Boolean operator !=(NativeHandle left, NativeHandle right) => left._handle != right._handle;

        public Boolean Equals(NativeHandle other) => this._handle == other._handle;

        public override Boolean Equals(Object obj) => obj is NativeHandle other && this.Equals(other);

        public override Int32 GetHashCode() => this._handle.GetHashCode();

        public override String ToString() => $"0x{(Int64)this._handle:X}";
    }
}
