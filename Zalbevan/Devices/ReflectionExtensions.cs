namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Finds and creates the classes the service loads by name: device discoveries, detectors,
    /// screen savers, wheel tools, profile converters (Type.CreateInstance creates them).
    /// </summary>
    public static class ReflectionExtensions
    {
        /// <summary>
        /// The concrete classes of the assembly that derive from (or implement) the type with the
        /// given full name; a name ending with '.' asks for the classes of that namespace instead.
        /// </summary>
        public static IEnumerable<Type> GetClasses(this Assembly assembly, String baseTypeOrNamespace)
        {
            if (assembly == null || String.IsNullOrEmpty(baseTypeOrNamespace))
            {
                return Enumerable.Empty<Type>();
            }

            var isNamespace = baseTypeOrNamespace.EndsWith(".", StringComparison.Ordinal);
            return GetLoadableTypes(assembly)
                .Where(type => type.IsClass && !type.IsAbstract && !type.IsGenericTypeDefinition)
                .Where(type => isNamespace
                    ? (type.FullName ?? "").StartsWith(baseTypeOrNamespace, StringComparison.Ordinal)
                    : DerivesFrom(type, baseTypeOrNamespace))
                .ToArray();
        }

        /// <summary>The concrete class of the assembly with this name (short or full); null if none.</summary>
        public static Type GetClass(this Assembly assembly, String className)
            => assembly == null || String.IsNullOrEmpty(className)
                ? null
                : GetLoadableTypes(assembly).FirstOrDefault(type => type.IsClass && !type.IsAbstract && IsNamed(type, className));

        /// <summary>
        /// The concrete class of the assembly with this name that lives in the given namespace or
        /// derives from the type with that full name; null if none.
        /// </summary>
        public static Type GetClass(this Assembly assembly, String className, String namespaceOrBaseType)
            => assembly == null || String.IsNullOrEmpty(className)
                ? null
                : GetLoadableTypes(assembly).FirstOrDefault(type => type.IsClass && !type.IsAbstract && IsNamed(type, className)
                    && (String.Equals(type.Namespace, namespaceOrBaseType, StringComparison.Ordinal) || DerivesFrom(type, namespaceOrBaseType)));

        private static Boolean IsNamed(Type type, String className)
            => String.Equals(type.Name, className, StringComparison.OrdinalIgnoreCase) || String.Equals(type.FullName, className, StringComparison.OrdinalIgnoreCase);

        private static Boolean DerivesFrom(Type type, String baseTypeFullName)
        {
            for (var baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
            {
                if (baseType.FullName == baseTypeFullName)
                {
                    return true;
                }
            }

            return type.GetInterfaces().Any(i => i.FullName == baseTypeFullName);
        }

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(type => type != null);
            }
        }
    }
}
