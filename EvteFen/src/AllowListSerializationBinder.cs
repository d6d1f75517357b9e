/*
 * Resolves type names found in JSON only when the type and every assembly it names pass fixed
 * allow-lists. BindToType first parses the assembly-qualified name and checks the assemblies it
 * names, recursing into element types and generic arguments, before anything is loaded. It then
 * lets the default Json.NET binder resolve the Type and checks that Type structurally against the
 * allowed type sets. Each rejection is traced and raised as a JsonSerializationException, while
 * BindToName simply delegates to the default binder.
 */
using System;
using System.Collections.Generic;
using Zalbevan;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

internal sealed class AllowListSerializationBinder : ISerializationBinder
{
    public static AllowListSerializationBinder Instance { get; } = new();

    private readonly DefaultSerializationBinder DefaultBinder = new DefaultSerializationBinder();

    private AllowListSerializationBinder()
    {
    }

    public Type BindToType(String assemblyName, String typeName)
    {
        // With no assembly name the type name is parsed alone, so the top-level assembly check
        // passes and only the IsTypeAllowed check on the resolved Type limits it.
        var assemblyQualifiedTypeName = String.IsNullOrEmpty(assemblyName) ? typeName : typeName + StringResources.GetString(59358) + assemblyName;
        // The assembly check runs before DefaultBinder resolves anything, so a type from an
        // unlisted assembly is refused without being loaded; an unparseable name is refused too.
        if (!System.Reflection.Metadata.TypeName.TryParse(assemblyQualifiedTypeName, out var name) || !AreAssembliesAllowed(name))
        {
            throw CreateNotAllowedException(assemblyQualifiedTypeName);
        }

        // Assembly checks alone would admit every type in a trusted assembly; this second check
        // narrows those to the listed types and generic definitions.
        var allowedType = this.DefaultBinder.BindToType(assemblyName, typeName);
        if (!IsTypeAllowed(allowedType))
        {
            throw CreateNotAllowedException(assemblyQualifiedTypeName);
        }

        return allowedType;
    }

    public void BindToName(Type serializedType, out String assemblyName, out String typeName) => this.DefaultBinder.BindToName(serializedType, out assemblyName, out typeName);

    /// <summary>
    /// Example: List&lt;Int32[]&gt; passes because List&lt;&gt; is in BuiltInGenericTypes and
    /// Int32[] reduces to Int32, which is in AllowedTypes; a constructed generic fails as soon as
    /// one of its arguments fails.
    /// </summary>
    internal static Boolean IsTypeAllowed(Type type)
    {
        if (type is null || type.IsPointer || type.IsByRef || type.IsGenericTypeDefinition)
        {
            return false;
        }

        if (type.IsArray)
        {
            return IsTypeAllowed(type.GetElementType());
        }

        if (type.IsConstructedGenericType)
        {
            var genericTypeDefinition = type.GetGenericTypeDefinition();

            if (!IsLpsType(genericTypeDefinition) && !BuiltInGenericTypes.Contains(genericTypeDefinition))
            {
                return false;
            }

            foreach (var typeArgument in type.GetGenericArguments())
            {
                if (!IsTypeAllowed(typeArgument))
                {
                    return false;
                }
            }

            return true;
        }

        if (IsLpsType(type))
        {
            return true;
        }

        return AllowedTypes.Contains(type);
    }

    /// <summary>
    /// Compares only the simple assembly name, ignoring case.
    /// </summary>
    private static Boolean IsLpsType(Type type) => LpsAssemblies.Contains(type.Assembly.GetName().Name);

    private static Boolean AreAssembliesAllowed(System.Reflection.Metadata.TypeName typeName)
    {
        if (typeName.IsArray || typeName.IsPointer)
        {
            // Pointer names pass here through their element type, but IsTypeAllowed rejects the
            // resolved pointer type afterwards.
            return AreAssembliesAllowed(typeName.GetElementType());
        }

        if (typeName.IsByRef)
        {
            return false;
        }

        // A missing assembly name passes this check.
        var assemblyName = typeName.AssemblyName?.Name;
        if (assemblyName is { } && !LpsAssemblies.Contains(assemblyName) && !TrustedAssemblies.Contains(assemblyName))
        {
            return false;
        }

        if (typeName.IsConstructedGenericType)
        {
            foreach (var typeArgument in typeName.GetGenericArguments())
            {
                if (!AreAssembliesAllowed(typeArgument))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so callers write throw at the point of
    /// rejection.
    /// </summary>
    private static JsonSerializationException CreateNotAllowedException(String assemblyQualifiedTypeName)
    {
        Tracer.Error(StringResources.GetString(59311) + assemblyQualifiedTypeName + StringResources.GetString(59095));
        return new JsonSerializationException(StringResources.GetString(59068) + assemblyQualifiedTypeName + StringResources.GetString(59095));
    }

    /// <summary>
    /// Every type in these assemblies is accepted, and so is every generic definition from them,
    /// provided its arguments are accepted.
    /// </summary>
    private static readonly HashSet<String> LpsAssemblies = new(StringComparer.OrdinalIgnoreCase)
    {
        CommonStrings.PluginApiAssemblyName,
        CommonStrings.EvteFenAssemblyName,
        CommonStrings.ZalbevanSharedAssemblyName,
        StringResources.GetString(59037),
        StringResources.GetString(58840),
    };

    /// <summary>
    /// These assemblies pass only the name check; their types must still appear in AllowedTypes or
    /// BuiltInGenericTypes.
    /// </summary>
    private static readonly HashSet<String> TrustedAssemblies = new(StringComparer.OrdinalIgnoreCase)
    {
        StringResources.GetString(58838),
        StringResources.GetString(58797)
    };

    /// <summary>
    /// Matched exactly, so types derived from these are not covered.
    /// </summary>
    private static readonly HashSet<Type> AllowedTypes = new HashSet<Type>
    {
        typeof(Boolean),
        typeof(Byte),
        typeof(SByte),
        typeof(Char),
        typeof(Int16),
        typeof(UInt16),
        typeof(Int32),
        typeof(UInt32),
        typeof(Int64),
        typeof(UInt64),
        typeof(Single),
        typeof(Double),
        typeof(Decimal),
        typeof(String),
        typeof(System.Guid),
        typeof(DateTime),
        typeof(DateTimeOffset),
        typeof(TimeSpan),
    };

    /// <summary>
    /// Open generic definitions; the arguments of each constructed type are checked separately.
    /// </summary>
    private static readonly HashSet<Type> BuiltInGenericTypes = new HashSet<Type>
    {
        typeof(Dictionary<,>),
        typeof(List<>),
        typeof(HashSet<>),
        typeof(Nullable<>),
    };
}
