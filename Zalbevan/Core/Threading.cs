namespace Zalbevan
{
    using System;
    using System.Threading;

    /// <summary>The object a group of fields is locked on (by the lock statement).</summary>
    public sealed class LockWithTimeout
    {
    }

    /// <summary>A Boolean read and written from several threads.</summary>
    public class ThreadSafeBoolean
    {
        private Int32 _value;

        public Boolean Get() => Volatile.Read(ref this._value) != 0;

        public void Set(Boolean value) => Volatile.Write(ref this._value, value ? 1 : 0);
    }
}
