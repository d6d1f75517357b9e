namespace EvteFen
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Resources;
    using System.Security.Cryptography;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// Writes the strings of a plugin that translators localize into an XLIFF 1.2 file: one
    /// &lt;file&gt; element per section (the plugin, then each mode), groups inside it and one
    /// trans-unit per string, whose id is the string's action-string key. With the fake language,
    /// the targets are pseudo-translations that show in the user interface which strings are
    /// localized.
    /// </summary>
    public sealed class XliffFileWriter : IDisposable
    {
        public const String SourceLanguage = "en-US";
        public const String FakeLanguage = "qps-ploc";
        public const String FileExtension = ".xliff";
        public const String LocalizationDirectoryName = "Localization";

        private const String XliffNamespace = "urn:oasis:names:tc:xliff:document:1.2";

        private readonly XmlWriter _writer;
        private readonly Boolean _useFakeLanguage;
        private readonly HashSet<String> _writtenIds = new HashSet<String>(StringComparer.Ordinal);

        public XliffFileWriter(String pluginName, String filePath, Boolean useFakeLanguage)
        {
            this.PluginName = pluginName;
            this._useFakeLanguage = useFakeLanguage;

            IoHelpers.EnsureFileDirectoryExists(filePath);
            this._writer = XmlWriter.Create(filePath, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) });
            this._writer.WriteStartDocument();
            this._writer.WriteStartElement("xliff", XliffNamespace);
            this._writer.WriteAttributeString("version", "1.2");
        }

        public String PluginName { get; }

        public static String CreateXliffDirectoryPath(String pluginPackageDirectoryPath)
            => Path.Combine(pluginPackageDirectoryPath, LocalizationDirectoryName);

        /// <summary>
        /// &lt;plugin&gt;.xliff for the plugin's strings, &lt;plugin&gt;_&lt;image size&gt;.xliff for the short
        /// strings of one image size; the fake language adds its name before the extension.
        /// </summary>
        public static String CreateXliffFilePath(String xliffDirectoryPath, String pluginName, PluginImageSize imageSize, Boolean useFakeLanguage)
        {
            var fileName = imageSize == PluginImageSize.None ? pluginName : $"{pluginName}_{imageSize}";
            if (useFakeLanguage)
            {
                fileName += "." + FakeLanguage;
            }

            return Path.Combine(xliffDirectoryPath, fileName + FileExtension);
        }

        /// <summary>A stable id for a free text: the first 8 bytes of its SHA-256, in hex.</summary>
        public static String CreateStringHash(String text)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text ?? ""));
            return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
        }

        public void WriteStartSection(String sectionName)
        {
            this._writer.WriteStartElement("file", XliffNamespace);
            this._writer.WriteAttributeString("original", sectionName);
            this._writer.WriteAttributeString("source-language", SourceLanguage);
            if (this._useFakeLanguage)
            {
                this._writer.WriteAttributeString("target-language", FakeLanguage);
            }

            this._writer.WriteAttributeString("datatype", "plaintext");
            this._writer.WriteStartElement("body", XliffNamespace);
        }

        public void WriteEndSection()
        {
            this._writer.WriteEndElement(); // body
            this._writer.WriteEndElement(); // file
            this._writtenIds.Clear();
        }

        public void WriteStartGroup(String groupName)
        {
            this._writer.WriteStartElement("group", XliffNamespace);
            this._writer.WriteAttributeString("id", groupName);
        }

        public void WriteEndGroup() => this._writer.WriteEndElement();

        /// <summary>Writes one string; an empty text or an id already written in this section is skipped.</summary>
        public void WriteString(String id, String text)
        {
            if (String.IsNullOrEmpty(text) || String.IsNullOrEmpty(id) || !this._writtenIds.Add(id))
            {
                return;
            }

            this._writer.WriteStartElement("trans-unit", XliffNamespace);
            this._writer.WriteAttributeString("id", id);
            this._writer.WriteElementString("source", XliffNamespace, text);
            if (this._useFakeLanguage)
            {
                this._writer.WriteElementString("target", XliffNamespace, PseudoTranslate(text));
            }

            this._writer.WriteEndElement();
        }

        /// <summary>The plugin's own name, which the user interface shows for the plugin.</summary>
        public void WriteGeneralStrings()
        {
            this.WriteStartGroup("General");
            this.WriteString(ActionString.ToString(this.PluginName, nameof(ActionString.Plugin)), this.PluginName);
            this.WriteEndGroup();
        }

        public void WriteModeNames(IEnumerable<PluginMode> modes)
        {
            this.WriteStartGroup("ModeNames");
            foreach (var mode in modes)
            {
                this.WriteString(ActionString.ToString(this.PluginName, "Mode", mode.Name), mode.DisplayName);
            }

            this.WriteEndGroup();
        }

        public void WriteGroupNames(IEnumerable<String> groupNames)
        {
            this.WriteStartGroup("GroupNames");
            foreach (var groupName in groupNames)
            {
                this.WriteString(ActionString.ToString(this.PluginName, "Group", groupName), groupName);
            }

            this.WriteEndGroup();
        }

        /// <summary>The string resources compiled into the plugin's assembly.</summary>
        public void WriteResourceStrings(Assembly assembly, String pluginName)
        {
            if (assembly == null)
            {
                return;
            }

            this.WriteStartGroup("Resources");
            foreach (var resourceName in assembly.GetManifestResourceNames().Where(name => name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase)).OrderBy(name => name, StringComparer.Ordinal))
            {
                try
                {
                    using var stream = assembly.GetManifestResourceStream(resourceName);
                    using var reader = new ResourceReader(stream);
                    foreach (DictionaryEntry entry in reader)
                    {
                        if (entry.Value is String text)
                        {
                            this.WriteString(ActionString.ToString(pluginName, "Resource", (String)entry.Key), text);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Warning(ex, $"XliffFileWriter: cannot read the resources '{resourceName}' of plugin '{pluginName}'");
                }
            }

            this.WriteEndGroup();
        }

        public void Dispose()
        {
            this._writer.WriteEndElement(); // xliff
            this._writer.WriteEndDocument();
            this._writer.Dispose();
        }

        private static String PseudoTranslate(String text) => "[" + text + " !!!]";
    }
}
