/*
 * Lets a plugin declare the events it can raise and raise them through a receiver delegate the
 * service supplies. It also carries the argument types for online-file and URL-callback traffic, a
 * hub that dispatches those events to the plugin, and a list of user preferences that announces
 * each changed value. Declared events and preferences are both keyed by name, case-insensitively,
 * and adding an existing name replaces the old entry. Raising an event works only after the
 * service has set the receiver; until then RaiseEvent returns false.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// An event a plugin can raise for the event sources (feedback consumers).
    /// </summary>
    public class PluginEventSourceItem
    {
        /// <summary>
        /// DisplayName falls back to the name when null or empty.
        /// </summary>
        public PluginEventSourceItem(String name, String displayName, String description)
        {
            this.Name = name;
            this.DisplayName = String.IsNullOrEmpty(displayName) ? name : displayName;
            this.Description = description;
        }

        public String Name { get; }

        public String DisplayName { get; }

        public String Description { get; }
    }

    /// <summary>
    /// The events a plugin declares and raises. The service reads the declared events
    /// (EventsPropertyName) and hands in its receiver (EventSourceManagerPropertyName) by name.
    /// </summary>
    public class PluginEvents
    {
        /// <summary>
        /// nameof keeps these constants equal to the private property names. Renaming either
        /// property therefore changes the name the service uses to reach it.
        /// </summary>
        public const String EventsPropertyName = nameof(Events);

        public const String EventSourceManagerPropertyName = nameof(EventSourceManager);

        /// <summary>
        /// Used only for its Name, when building each raised event.
        /// </summary>
        private readonly Plugin _plugin;

        public PluginEvents(Plugin plugin)
        {
            this._plugin = plugin;
        }

        /// <summary>
        /// Private with a setter, so code outside this class reaches it only through
        /// EventsPropertyName. AddEvent recreates the list if it has been set to null.
        /// </summary>
        private List<PluginEventSourceItem> Events { get; set; } = new List<PluginEventSourceItem>();

        /// <summary>
        /// Null until the service sets it. While it is null, RaiseEvent returns false and nothing
        /// is sent.
        /// </summary>
        private Action<PluginEventSourceEvent> EventSourceManager { get; set; }

        public PluginEventSourceItem AddEvent(String name, String displayName, String description)
        {
            var item = new PluginEventSourceItem(name, displayName, description);
            this.Events ??= new List<PluginEventSourceItem>();
            // The match ignores case. Adding "Start" after "start" leaves only the new item, at
            // the end of the list.
            this.Events.RemoveAll(e => String.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            this.Events.Add(item);
            return item;
        }

        /// <summary>
        /// Raises a declared event of an event source (null for the plugin's default source).
        /// </summary>
        public Boolean RaiseEvent(String eventSourceName, String eventName)
        {
            // The delegate is read once into a local, so it cannot change to null between the
            // check and the call.
            var receiver = this.EventSourceManager;
            if (receiver == null)
            {
                return false;
            }

            // The event name is passed on as given; RaiseEvent does not look it up in Events.
            receiver(new PluginEventSourceEvent(this._plugin.Name, eventSourceName, eventName));
            return true;
        }

        public Boolean RaiseEvent(String eventName) => this.RaiseEvent(null, eventName);
    }

    public class GetOnlineFileContentEventArgs : PluginEventArgs
    {
        public GetOnlineFileContentEventArgs(String pluginName, String fileName)
            : base(pluginName)
        {
            this.FileName = fileName;
        }

        public String FileName { get; }
    }

    public class OnlineFileContentReceivedEventArgs : PluginEventArgs
    {
        public OnlineFileContentReceivedEventArgs(String pluginName, String fileName, Byte[] fileContent)
            : base(pluginName)
        {
            this.FileName = fileName;
            this.FileContent = fileContent;
        }

        public String FileName { get; }

        /// <summary>
        /// Null when the file could not be downloaded.
        /// </summary>
        public Byte[] FileContent { get; }
    }

    public class UrlCallbackReceivedEventArgs : EventArgs
    {
        public UrlCallbackReceivedEventArgs(Uri url, String payload)
        {
            this.Url = url;
            this.Payload = payload;
        }

        /// <summary>
        /// A string that is not an absolute URI, such as "/callback", gives a null Url while the
        /// payload is still kept.
        /// </summary>
        public UrlCallbackReceivedEventArgs(String url, String payload)
            : this(Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri : null, payload)
        {
        }

        public Uri Url { get; }

        public String Payload { get; }
    }

    public class OpenExternalEditorRequestReceivedEventArgs : EventArgs
    {
        public OpenExternalEditorRequestReceivedEventArgs(String payload)
        {
            this.Payload = payload;
        }

        public String Payload { get; }
    }

    /// <summary>
    /// What passes between a plugin and the service besides actions: online files and URL
    /// callbacks. The service raises these through the Raise/On methods by name.
    /// </summary>
    public class PluginServiceEvents
    {
        public event EventHandler<OnlineFileContentReceivedEventArgs> OnlineFileContentReceived;

        public event EventHandler<UrlCallbackReceivedEventArgs> UrlCallbackReceived;

        public event EventHandler<OpenExternalEditorRequestReceivedEventArgs> OpenExternalEditorRequestReceived;

        private event EventHandler<GetOnlineFileContentEventArgs> GetOnlineFileContentRequest;

        /// <summary>
        /// The raise methods are private and use this object as the sender. With no subscribers
        /// they do nothing.
        /// </summary>
        private void OnOnlineFileContentReceived(OnlineFileContentReceivedEventArgs e) => this.OnlineFileContentReceived?.Invoke(this, e);

        private void RaiseUrlCallbackReceived(UrlCallbackReceivedEventArgs e) => this.UrlCallbackReceived?.Invoke(this, e);

        private void RaiseOpenExternalEditorRequestReceived(OpenExternalEditorRequestReceivedEventArgs e) => this.OpenExternalEditorRequestReceived?.Invoke(this, e);
    }

    /// <summary>
    /// A setting a plugin offers the user (shown in its preferences).
    /// </summary>
    public class PluginPreference
    {
        public PluginPreference(String name, String displayName, String value)
        {
            this.Name = name;
            this.DisplayName = String.IsNullOrEmpty(displayName) ? name : displayName;
            this.Value = value;
        }

        public String Name { get; }

        public String DisplayName { get; }

        /// <summary>
        /// The setter is internal, so a plugin changes the value through
        /// PluginPreferences.SetValue, which also raises the change event.
        /// </summary>
        public String Value { get; internal set; }
    }

    public class PluginPreferenceChangedEventArgs : PluginEventArgs
    {
        public PluginPreferenceChangedEventArgs(String pluginName, PluginPreference preference)
            : base(pluginName)
        {
            this.Preference = preference;
        }

        public PluginPreference Preference { get; }
    }

    /// <summary>
    /// A plugin's preferences; a changed value is announced to the service.
    /// </summary>
    public class PluginPreferences : IEnumerable<PluginPreference>
    {
        /// <summary>
        /// Guards _preferences. The change event is raised outside this lock.
        /// </summary>
        private readonly Object _lock = new Object();

        private readonly List<PluginPreference> _preferences = new List<PluginPreference>();

        private readonly Plugin _plugin;

        public PluginPreferences(Plugin plugin)
        {
            this._plugin = plugin;
        }

        public event EventHandler<PluginPreferenceChangedEventArgs> PluginPreferenceChanged;

        /// <summary>
        /// An existing preference with the same name, in any case, is replaced. No change event is
        /// raised on Add.
        /// </summary>
        public PluginPreference Add(String name, String displayName, String value)
        {
            var preference = new PluginPreference(name, displayName, value);
            lock (this._lock)
            {
                this._preferences.RemoveAll(p => String.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                this._preferences.Add(preference);
            }

            return preference;
        }

        /// <summary>
        /// Sets a preference's value; false for an unknown preference or the same value.
        /// </summary>
        public Boolean SetValue(String name, String value)
        {
            PluginPreference preference;
            lock (this._lock)
            {
                preference = this._preferences.FirstOrDefault(p => String.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                // The name match ignores case, but the value comparison is ordinal. Changing "On"
                // to "on" counts as a change, and SetValue returns true.
                if (preference == null || String.Equals(preference.Value, value, StringComparison.Ordinal))
                {
                    return false;
                }

                preference.Value = value;
            }

            // Raised after the lock is released, so handlers run without holding it. The sender is
            // the plugin, not this collection.
            this.PluginPreferenceChanged?.Invoke(this._plugin, new PluginPreferenceChangedEventArgs(this._plugin.Name, preference));
            return true;
        }

        public IEnumerator<PluginPreference> GetEnumerator()
        {
            lock (this._lock)
            {
                // Enumerates a copy taken under the lock. Adds or changes made during the
                // enumeration neither show up in it nor make it throw.
                return this._preferences.ToList().GetEnumerator();
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
