namespace Zalbevan
{
    using Newtonsoft.Json;

    /// <summary>JSON settings for objects of any type: type names where the declared type does not fix them, nulls left out.</summary>
    public class AnyObjectJsonSerializerSettings : JsonSerializerSettings
    {
        private static readonly AnyObjectJsonSerializerSettings Instance = new AnyObjectJsonSerializerSettings();

        public AnyObjectJsonSerializerSettings()
        {
            this.TypeNameHandling = TypeNameHandling.Auto;
            this.NullValueHandling = NullValueHandling.Ignore;
        }

        public static AnyObjectJsonSerializerSettings This => Instance;
    }
}
