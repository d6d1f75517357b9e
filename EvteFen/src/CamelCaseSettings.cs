/*
 * Json.NET settings with camel-case property names, the allow-list binder and automatic type
 * names, shared as one lazily built instance.
 */
using System;
using System.Reflection;
using Zalbevan;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

internal sealed class CamelCaseSettings : ZalbevanJsonSettings
{
    public static JsonSerializerSettings Instance => LazyInstance.Value;

    public CamelCaseSettings()
    {
        this.ContractResolver = new ObjectPropertyIgnoringResolver();
        this.SerializationBinder = AllowListSerializationBinder.Instance;
        this.TypeNameHandling = TypeNameHandling.Auto; // the binder checks the type names the profile files carry (abstract layouts, pages)
    }

    /// <summary>
    /// Lazy&lt;T&gt; builds the instance once, through the parameterless constructor, on first
    /// access to Instance.
    /// </summary>
    private static readonly Lazy<CamelCaseSettings> LazyInstance = new Lazy<CamelCaseSettings>();

    private sealed class ObjectPropertyIgnoringResolver : CamelCasePropertyNamesContractResolver
    {
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            // Properties declared exactly as Object are skipped when reading and writing, so no
            // untyped value goes through the type-name handling.
            if (typeof(Object) == property.PropertyType)
            {
                property.Ignored = true;
            }

            return property;
        }
    }
}
