/*
 * Keeps key-value pairs in an ordinary generic dictionary that can round-trip through
 * XmlSerializer with its own reading and writing code. WriteXml writes each entry as an item
 * element holding a key and a value element, and each of those is serialized for its own type.
 * ReadXml walks back through the same nesting, so the element names and their order must match in
 * both methods.
 */
namespace EvteFen.Devices.Zalbevan1Devices
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    /// <summary>
    /// A dictionary the XML serializer reads and writes (layout files): one &lt;item&gt; per entry,
    /// holding &lt;key&gt; and &lt;value&gt;, each serialized as its own type.
    /// </summary>
    [XmlRoot("dictionary")]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        private const String ItemElement = "item";

        private const String KeyElement = "key";

        private const String ValueElement = "value";

        public XmlSchema GetSchema() => null;

        public void ReadXml(XmlReader reader)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));

            // Taken before Read, which moves past the start tag: an empty dictionary element then
            // returns with nothing added and no end tag left to consume.
            var isEmpty = reader.IsEmptyElement;
            reader.Read();
            if (isEmpty)
            {
                return;
            }

            reader.MoveToContent();
            // Stops at the wrapper's closing tag or at the end of input.
            while (reader.NodeType != XmlNodeType.EndElement && reader.NodeType != XmlNodeType.None)
            {
                reader.ReadStartElement(ItemElement);
                reader.ReadStartElement(KeyElement);
                var key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadStartElement(ValueElement);
                var value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadEndElement();

                // The indexer is used, so a duplicate key in the XML keeps its last value instead
                // of throwing.
                this[key] = value;
                reader.MoveToContent();
            }

            // Consumes the wrapper's closing tag, leaving the reader just after the dictionary.
            reader.ReadEndElement();
        }

        /// <summary>
        /// Writes only the items; as for any IXmlSerializable, the enclosing element is written by
        /// the caller.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));

            foreach (var entry in this)
            {
                writer.WriteStartElement(ItemElement);
                writer.WriteStartElement(KeyElement);
                keySerializer.Serialize(writer, entry.Key);
                writer.WriteEndElement();
                writer.WriteStartElement(ValueElement);
                valueSerializer.Serialize(writer, entry.Value);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }
    }
}
