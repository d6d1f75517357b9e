/*
 * Deserializes JSON text or files with the shared camel-case settings.
 */
using System;
using Zalbevan;
using Newtonsoft.Json;

internal static class JsonHelper
{
    public static T DeserializeObject<T>(String json) => JsonConvert.DeserializeObject<T>(json, CamelCaseSettings.Instance);

    /// <summary>
    /// Returns default(T) when the file cannot be read.
    /// </summary>
    public static T DeserializeObjectFromFile<T>(String filePath) => IoHelpers.TryReadTextFile(filePath, out var text) ? DeserializeObject<T>(text) : default;
}
