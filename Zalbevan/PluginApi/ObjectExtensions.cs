/*
 * Finds instance fields, properties and methods by name through reflection, public or not, and
 * reads, writes or calls them. The search starts at the object's own type and walks up its base
 * types. Setters convert the value to the member's type first. Calls pick the first method whose
 * parameter count and argument types fit. The Try forms turn a missing member or a thrown
 * exception into false, and the timeout forms run the call on a thread-pool task and stop waiting
 * after the given milliseconds.
 */
namespace Zalbevan
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;

    /// <summary>
    /// Reaching members by name, public or not: the service and plugins set and call members of
    /// each other's objects that the other side does not expose.
    /// </summary>
    public static class ObjectExtensions
    {
        /// <summary>
        /// Both visibilities are included so non-public members are found. The lookups add
        /// DeclaredOnly and walk the base types themselves, because a search on a derived type does
        /// not return private members declared in a base type.
        /// </summary>
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static Boolean SetFieldValue(this Object target, String fieldName, Object value)
        {
            // A null target gives a null type, so FindField returns null and the call returns
            // false instead of throwing.
            var field = ObjectExtensions.FindField(target?.GetType(), fieldName);
            if (field == null)
            {
                return false;
            }

            // ConvertTo adapts the value first, for example an Int64 5 into an Int32 field. A
            // value that cannot be converted throws here rather than giving false.
            field.SetValue(target, ObjectExtensions.ConvertTo(value, field.FieldType));
            return true;
        }

        public static Boolean SetPropertyValue(this Object target, String propertyName, Object value)
        {
            var property = ObjectExtensions.FindProperty(target?.GetType(), propertyName);
            // A getter-only auto property has no SetMethod and gives false; a non-public setter is
            // still used.
            if (property == null || property.SetMethod == null)
            {
                return false;
            }

            property.SetValue(target, ObjectExtensions.ConvertTo(value, property.PropertyType));
            return true;
        }

        public static Boolean TryGetPropertyValue(this Object target, String propertyName, out Object value)
        {
            var property = ObjectExtensions.FindProperty(target?.GetType(), propertyName);
            // An exception in the getter is not caught here; it reaches the caller wrapped in a
            // TargetInvocationException.
            value = property?.GetMethod == null ? null : property.GetValue(target);
            return property?.GetMethod != null;
        }

        public static Boolean TryGetPropertyValue<T>(this Object target, String propertyName, out T value)
        {
            value = default;
            // False when the property is missing or its value is not a T. A null value fails the
            // is-test too, so a property holding null gives false with value at default.
            if (!target.TryGetPropertyValue(propertyName, out Object result) || !(result is T typed))
            {
                return false;
            }

            value = typed;
            return true;
        }

        /// <summary>
        /// Calls a method by name with the arguments; throws when there is none that takes them.
        /// </summary>
        public static Object InvokeMethod(this Object target, String methodName, params Object[] arguments)
        {
            // A null target finds no method, so MissingMethodException is thrown with a null type
            // name.
            var method = ObjectExtensions.FindMethod(target?.GetType(), methodName, arguments) ?? throw new MissingMethodException(target?.GetType().FullName, methodName);
            try
            {
                return method.Invoke(target, arguments);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                // Rethrows the inner exception so callers see the called method's own exception
                // type, not the reflection wrapper.
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// Calls a method by name; false when there is none or it throws (it is traced).
        /// </summary>
        public static Boolean TryInvokeMethod(this Object target, String methodName, params Object[] arguments) => target.TryInvokeMethod<Object>(methodName, out _, arguments);

        public static Boolean TryInvokeMethod<T>(this Object target, String methodName, out T result, params Object[] arguments)
        {
            result = default;
            try
            {
                // Checking first makes a missing method return false quietly, without the
                // MissingMethodException that InvokeMethod would throw and the catch below would
                // trace.
                if (ObjectExtensions.FindMethod(target?.GetType(), methodName, arguments) == null)
                {
                    return false;
                }

                var value = target.InvokeMethod(methodName, arguments);
                // A result that is not a T, such as null from a void method, still returns true
                // with result left at default. TryInvokeBooleanMethod therefore reads a void
                // method as false.
                if (value is T typed)
                {
                    result = typed;
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Calling {target?.GetType().Name}.{methodName} failed");
                return false;
            }
        }

        /// <summary>
        /// Calls a method that returns Boolean; its result, or false when there is no such method
        /// or it throws.
        /// </summary>
        public static Boolean TryInvokeBooleanMethod(this Object target, String methodName, params Object[] arguments) => target.TryInvokeMethod<Boolean>(methodName, out var result, arguments) && result;

        /// <summary>
        /// Calls a method and waits at most timeout milliseconds for it; false when there is no
        /// such method, it throws or it takes longer.
        /// </summary>
        public static Boolean TryInvokeMethodWithTimeout<T>(this Object target, String methodName, Int32 timeout, out T result, params Object[] arguments)
        {
            T value = default;
            // The lambda writes value, which is read only after the task has completed. On a
            // timeout the call keeps running on its thread and its result is dropped; a timeout of
            // -1 waits without limit.
            var task = Task.Run(() => target.TryInvokeMethod(methodName, out value, arguments));
            // task.Result is read only after Wait returned true, so it does not block.
            // TryInvokeMethod catches every exception, so the task does not fault.
            if (!task.Wait(timeout) || !task.Result)
            {
                result = default;
                return false;
            }

            result = value;
            return true;
        }

        /// <summary>
        /// Calls a method that returns Boolean; its result, or false on a failure or timeout.
        /// </summary>
        public static Boolean TryInvokeBooleanMethodWithTimeout(this Object target, String methodName, Int32 timeout, params Object[] arguments)
            => target.TryInvokeMethodWithTimeout<Boolean>(methodName, timeout, out var result, arguments) && result;

        private static FieldInfo FindField(Type type, String name)
        {
            // The most derived declaration wins: a field that hides a base field of the same name
            // is the one found.
            for (; type != null; type = type.BaseType)
            {
                var field = type.GetField(name, ObjectExtensions.AnyInstance | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return field;
                }
            }

            return null;
        }

        private static PropertyInfo FindProperty(Type type, String name)
        {
            for (; type != null; type = type.BaseType)
            {
                var property = type.GetProperty(name, ObjectExtensions.AnyInstance | BindingFlags.DeclaredOnly);
                if (property != null)
                {
                    return property;
                }
            }

            return null;
        }

        private static MethodInfo FindMethod(Type type, String name, Object[] arguments)
        {
            // A null array, as from passing a single null to the params parameter, counts as no
            // arguments.
            arguments ??= Array.Empty<Object>();
            for (; type != null; type = type.BaseType)
            {
                // Matches the name and parameter count, then checks each argument. Null fits a
                // reference or Nullable parameter; any other argument must be an instance of the
                // parameter type. There is no widening, so an Int32 5 does not match an Int64
                // parameter. Among overloads, the first that fits in reflection order is taken.
                var method = type.GetMethods(ObjectExtensions.AnyInstance | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name == name && m.GetParameters().Length == arguments.Length)
                    .FirstOrDefault(m => m.GetParameters().Select((p, i) => arguments[i] == null ? !p.ParameterType.IsValueType || Nullable.GetUnderlyingType(p.ParameterType) != null : p.ParameterType.IsInstanceOfType(arguments[i])).All(ok => ok));
                if (method != null)
                {
                    return method;
                }
            }

            return null;
        }

        private static Object ConvertTo(Object value, Type type)
        {
            // A value already of the target type, or null, needs no conversion.
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }

            // A Nullable target converts to its underlying type. Enums go through Enum.ToObject,
            // so an Int32 2 gives the member with value 2. Other types go through
            // Convert.ChangeType, so the String "5" into Int32 gives 5.
            var target = Nullable.GetUnderlyingType(type) ?? type;
            return target.IsEnum ? Enum.ToObject(target, value) : Convert.ChangeType(value, target);
        }
    }
}
