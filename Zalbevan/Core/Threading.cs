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

    /// <summary>Runs an action on the caller's thread unless it is already running; a call that comes meanwhile is dropped.</summary>
    public class RunSingle
    {
        private Int32 _running;

        public Boolean Execute(Action action)
        {
            if (Interlocked.CompareExchange(ref this._running, 1, 0) != 0)
            {
                return false;
            }

            try
            {
                action();
                return true;
            }
            finally
            {
                Volatile.Write(ref this._running, 0);
            }
        }
    }
}
