namespace EvteFen
{
    using System;

    // Represents the base class for plugin wrappers
    public class PluginWrapperBase
    {
        // Safely invokes the specified action and logs any errors.
        // <param name="action">The action to invoke.</param>
        // <returns>True if the action was successfully invoked; otherwise false.</returns>
        protected Boolean TryCallSafe(Action action)
        {
            // A null delegate is logged and reported as failure instead of throwing.
            if (action == null)
            {
                Tracer.Error($"{this.GetType().Name} - {nameof(action)} can't be null.");
                return false;
            }

            try
            {
                action.Invoke();
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from plugin code is logged with the wrapper type and method name
                // and reported as failure; it never propagates.
                Tracer.Error($"{this.GetType().Name} - '{action.Method.Name}' call error.", ex);
                return false;
            }
        }

        // Safely invokes the specified function and logs any errors.
        // <typeparam name="T">The type of the function result.</typeparam>
        // <param name="action">The function to invoke.</param>
        // <param name="result">The result of the function.</param>
        // <returns>True if the function was successfully invoked; otherwise false.</returns>
        protected Boolean TryCallSafe<T>(Func<T> action, out T result)
        {
            // Result is reset first, so it holds default(T) whenever false is returned.
            result = default(T);
            if (action == null)
            {
                Tracer.Error($"{this.GetType().Name} - {nameof(action)} can't be null.");
                return false;
            }

            try
            {
                result = action.Invoke();
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error($"{this.GetType().Name} - '{action.Method.Name}' call error.", ex);
                return false;
            }
        }

        // Safely invokes the specified boolean function and logs any errors.
        // <param name="action">The boolean function to invoke.</param>
        // <returns>True if the function was successfully invoked; otherwise false.</returns>
        protected Boolean TryCallSafe(Func<Boolean> action)
        {
            // A failed call and a call that returns false look the same to the caller.
            return this.TryCallSafe<Boolean>(action, out var result) ? result : false;
        }

        // Safely invokes the specified string function and logs any errors.
        // <param name="action">The string function to invoke.</param>
        // <returns>The result of the function.</returns>
        protected String TryCallSafe(Func<String> action)
        {
            // Null means either a failed call or a call that returned null; callers cannot tell
            // the two apart.
            return this.TryCallSafe<String>(action, out var result) ? result : null;
        }
    }
}
