/*
 * Lets derived wrappers call code that may throw, turning a null delegate or an exception into a
 * logged error and a failure value. The log line uses the runtime type name and, for exceptions,
 * the delegate's method name. The two core overloads return false on failure. The Func<bool> and
 * Func<string> overloads build on the generic one.
 */
namespace EvteFen
{
    using System;

    public class PluginWrapperBase
    {
        protected Boolean TryCallSafe(Action action)
        {
            if (action == null)
            {
                Tracer.Error($"{this.GetType().Name} Invalid method.");

                return false;
            }

            try
            {
                action();
                return true;
            }
            catch (Exception exception)
            {
                Tracer.Error($"{this.GetType().Name}.{action.Method.Name} failed", exception);

                return false;
            }
        }

        protected Boolean TryCallSafe<T>(Func<T> action, out T result)
        {
            // Set before the null check so the out value is always assigned, even on failure.
            result = default;

            if (action == null)
            {
                Tracer.Error($"{this.GetType().Name} Invalid method.");

                return false;
            }

            try
            {
                result = action();
                return true;
            }
            catch (Exception exception)
            {
                Tracer.Error($"{this.GetType().Name}.{action.Method.Name} failed", exception);
                return false;
            }
        }

        protected Boolean TryCallSafe(Func<bool> action)
        {
            // True only when the call did not throw and itself returned true; a thrown exception
            // and a false result both give false.
            return TryCallSafe(action, out var result) && result;
        }

        protected String TryCallSafe(Func<string> action)
        {
            // Null on failure, which callers cannot tell apart from the delegate returning null.
            return TryCallSafe(action, out var result) ? result : null;
        }
    }
}
