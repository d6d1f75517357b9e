/*
 * Describes an event source and the events it offers. Capabilities is serialized through
 * FlagsEnumToStringListConverter with Newtonsoft.Json. The extension methods treat two sources as
 * the same when their Type is equal and their Name matches under EqualsNoCase.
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

        /// <summary>
        /// Starts as an empty list, so a newly constructed source can have events added without
        /// creating the list first.
        /// </summary>
        public List<EventSourceItem> Events { get; set; } = new List<EventSourceItem>();

        public String IconFile { get; set; }

        public String Icon { get; set; }

        public String IconType { get; set; }

        [JsonConverter(typeof(FlagsEnumToStringListConverter<EventSourceCapabilities>))]
        public EventSourceCapabilities Capabilities { get; set; }

        public String PluginDataDirectoryPath { get; set; }
    }

    public static class EventSourceExtensions
    {
        public static Boolean IsSameAs(this EventSource eventSource, EventSourceType eventSourceType, String eventSourceName)
            => eventSource.Type == eventSourceType && eventSource.Name.EqualsNoCase(eventSourceName);

        public static Boolean IsSameAs(this EventSource @this, EventSource that)
            => @this.IsSameAs(that.Type, that.Name);
    }

    public class EventSourceItem
    {
        public String Name { get; set; }

        public String DisplayName { get; set; }

        public String Description { get; set; }
    }
}
