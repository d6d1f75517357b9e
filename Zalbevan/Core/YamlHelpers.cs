namespace Zalbevan
{
    using System;
    using System.IO;
    using Newtonsoft.Json;
    using YamlDotNet.Serialization;

    /// <summary>
    /// Reads YAML files into objects: the YAML is turned into JSON and read with the program's JSON settings,
    /// so that property names match in any case and the types' JSON converters apply.
    /// </summary>
    public static class YamlHelpers
    {
        public static Boolean TryDeserializeFromFile<T>(String filePath, out T value)
        {
            value = default;
            try
            {
                using (var reader = new StreamReader(filePath))
                {
                    var yamlObject = new DeserializerBuilder().Build().Deserialize(reader);
                    var json = new SerializerBuilder().JsonCompatible().Build().Serialize(yamlObject);
                    value = JsonConvert.DeserializeObject<T>(json, new ZalbevanJsonSettings());
                    return value != null;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is YamlDotNet.Core.YamlException || ex is JsonException)
            {
                Tracer.Warning(ex, $"Cannot read YAML file '{filePath}'");
                return false;
            }
        }
    }
}
