// Stand-in for Apple's Core Foundation framework (.NET for macOS binding): the CFString type.
namespace CoreFoundation
{
    using System;

    using MacFrameworks;

    public class CFString
    {
        /// <summary>The type id Core Foundation gives strings.</summary>
        public const Int32 TypeId = 7;

        private readonly String _value;

        public CFString(String value) => this._value = value ?? "";

        public IntPtr Handle => MacHandles.GetHandle(this);

        public static nint GetTypeID() => TypeId;

        public static String FromHandle(IntPtr handle)
        {
            switch (MacHandles.Get(handle))
            {
                case null:
                    return null;
                case CFString s:
                    return s._value;
                case var other:
                    return other.ToString();
            }
        }

        public override String ToString() => this._value;
    }
}
