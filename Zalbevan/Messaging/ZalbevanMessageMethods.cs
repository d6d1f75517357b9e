namespace Zalbevan
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.ExceptionServices;

    /// <summary>
    /// The dispatch of messages to a handler's methods: a message goes to the handler's method of the message's
    /// name (any case, any access) that takes one parameter of the message's type and returns Object (a request's
    /// answer) or nothing (an event); an event may also go to the method named after it with "Event" added.
    /// Methods of other shapes are the handler's helpers, which no message reaches.
    /// </summary>
    internal static class ZalbevanMessageMethods
    {
        private static readonly ConcurrentDictionary<(Type, Type), Dictionary<String, MethodInfo>> s_methods = new ConcurrentDictionary<(Type, Type), Dictionary<String, MethodInfo>>();

        /// <summary>The method answering a request of that name (returns Object).</summary>
        public static Boolean TryGetRequestMethod(Object handler, Type handlerBaseType, Type requestType, String name, out MethodInfo method)
            => TryGetMethod(handler, handlerBaseType, requestType, typeof(Object), name, out method);

        /// <summary>The method taking an event of that name (returns nothing).</summary>
        public static Boolean TryGetEventMethod(Object handler, Type handlerBaseType, Type eventType, String name, out MethodInfo method)
            => TryGetMethod(handler, handlerBaseType, eventType, typeof(void), name, out method);

        private static Boolean TryGetMethod(Object handler, Type handlerBaseType, Type messageType, Type returnType, String name, out MethodInfo method)
        {
            method = null;
            var methods = s_methods.GetOrAdd((handler.GetType(), messageType), key => FindMethods(key.Item1, handlerBaseType, key.Item2, returnType));
            return name != null && (methods.TryGetValue(name, out method) || methods.TryGetValue(name + "Event", out method));
        }

        /// <summary>Calls the method; what it throws comes out as thrown, not wrapped.</summary>
        public static Object Invoke(Object handler, MethodInfo method, ZalbevanMessageBase message)
        {
            try
            {
                return method.Invoke(handler, new Object[] { message });
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        private static Dictionary<String, MethodInfo> FindMethods(Type handlerType, Type handlerBaseType, Type messageType, Type returnType)
        {
            var methods = new Dictionary<String, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            for (var type = handlerType; type != null && type != handlerBaseType; type = type.BaseType)
            {
                foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var parameters = method.GetParameters();
                    if (parameters.Length == 1 && parameters[0].ParameterType == messageType && method.ReturnType == returnType
                        && !method.IsGenericMethodDefinition && !methods.ContainsKey(method.Name))
                    {
                        methods[method.Name] = method;
                    }
                }
            }

            return methods;
        }
    }
}
