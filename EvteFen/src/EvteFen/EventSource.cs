/*
 * Describes an event source and the events it offers as settable properties that Newtonsoft.Json
 * reads and writes, and compares two sources by their identity.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;

    public class EventSource
    {
        public EventSourceType Type { get; set; }

        public String Name { get; set; }

        public String DisplayName { get; set; }

        public String Description { get; set; }

        public Boolean IsDefault { get; set; }

        public String IconFile { get; set; }

        public String Icon { get; set; }

        public String IconType { get; set; }

        /// <summary>
        /// Uses a custom converter instead of Newtonsoft.Json's default enum handling.
        /// </summary>
        [JsonConverter(typeof(FlagsEnumToStringListConverter<EventSourceCapabilities>))]
        public EventSourceCapabilities Capabilities { get; set; }

        public String PluginDataDirectoryPath { get; set; }

        /// <summary>
        /// Starts as an empty list, so a new instance can take events without a null check.
        /// </summary>
        public List<EventSourceItem> Events { get; set; } = new List<EventSourceItem>();
    }

    public static class EventSourceExtensions
    {
        /// <summary>
        /// Two sources match when their types are equal and their names are equal ignoring case; no
        /// other property is compared.
        /// </summary>
        public static Boolean IsSameAs(this EventSource eventSource, EventSourceType eventSourceType, String eventSourceName) => eventSource.Type == eventSourceType && eventSource.Name.EqualsNoCase(eventSourceName);

        public static Boolean IsSameAs(this EventSource @this, EventSource that) => @this.IsSameAs(that.Type, that.Name);
    }

    public class EventSourceItem
    {
        public String Name { get; set; }

        public String DisplayName { get; set; }

        public String Description { get; set; }
    }
}
