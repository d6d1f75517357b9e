namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A page of actions that a plugin fills itself: for each kind of control (buttons, touch,
    /// encoder press and turn ...) the names of the actions it shows.
    /// </summary>
    public abstract class PluginDynamicPage
    {
        private readonly Dictionary<DeviceControlActionType, List<String>> _actionNames = new Dictionary<DeviceControlActionType, List<String>>();

        private String[] _supportedModes;

        protected PluginDynamicPage(String pluginName, String name, String displayName)
        {
            this.PluginName = pluginName;
            this.Name = name;
            this.DisplayName = String.IsNullOrEmpty(displayName) ? name : displayName;
        }

        public String PluginName { get; }

        public String Name { get; }

        public String DisplayName { get; set; }

        public Boolean IsVisible { get; set; } = true;

        public String Description { get; set; }

        public String GroupName { get; set; }

        public String SuperGroupName { get; set; }

        public DeviceType SupportedDevices { get; set; } = DeviceType.All;

        public Boolean IsDeviceSupported(DeviceType deviceType) => deviceType == DeviceType.None || (this.SupportedDevices & deviceType) != 0;

        public IEnumerable<String> SupportedModes => this._supportedModes;

        public void SetSupportedModes(IEnumerable<String> modeNames) => this._supportedModes = modeNames?.ToArray();

        /// <summary>
        /// Visible in the mode (every mode when none is named).
        /// </summary>
        public Boolean IsVisibleInMode(String modeName) => this.IsVisible && (this._supportedModes == null || this._supportedModes.Length == 0 || this._supportedModes.Any(m => String.Equals(m, modeName, StringComparison.OrdinalIgnoreCase)));

        public void SetActionNames(DeviceControlActionType controlActionType, IEnumerable<String> actionNames) => this._actionNames[controlActionType] = actionNames?.ToList() ?? new List<String>();

        public IEnumerable<String> GetActionNames(DeviceControlActionType controlActionType) => this._actionNames.TryGetValue(controlActionType, out var names) ? names.ToArray() : Array.Empty<String>();
    }

    public class PluginDynamicButtonPage : PluginDynamicPage
    {
        private const Char ParameterSeparator = '|';

        /// <summary>
        /// Whether the page's own button (that opens it) is left out of the page.
        /// </summary>
        public Boolean HidePageButton { get; set; }

        public PluginDynamicButtonPage(String pluginName, String name, String displayName)
            : base(pluginName, name, displayName)
        {
        }

        /// <summary>
        /// The parameter of the action that opens a dynamic page: "page|plugin".
        /// </summary>
        public static String MakeActionParameter(String pageName, String pluginName) => $"{pageName}{ParameterSeparator}{pluginName}";

        /// <summary>
        /// Splits an open-page parameter into page name and plugin name.
        /// </summary>
        public static String[] ParseActionParameter(String actionParameter) => String.IsNullOrEmpty(actionParameter) ? Array.Empty<String>() : actionParameter.Split(ParameterSeparator);
    }

    public class PluginDynamicEncoderPage : PluginDynamicPage
    {
        public PluginDynamicEncoderPage(String pluginName, String name, String displayName)
            : base(pluginName, name, displayName)
        {
        }
    }

    /// <summary>
    /// A folder of commands a plugin declares: the action names it shows on buttons, and more
    /// (on a wheel page) for each kind of control.
    /// </summary>
    public class PluginCommandFolder : PluginDynamicPage
    {
        /// <summary>
        /// The name of the wheel page a folder opens on.
        /// </summary>
        public const String WheelPageName = "FolderWheelPage";

        private readonly Dictionary<DeviceControlActionType, List<String>> _additionalActionNames = new Dictionary<DeviceControlActionType, List<String>>();

        public PluginCommandFolder(String pluginName, String name, String displayName)
            : base(pluginName, name, displayName)
        {
        }

        public void SetAdditionalActionNames(DeviceControlActionType controlActionType, IEnumerable<String> actionNames) => this._additionalActionNames[controlActionType] = actionNames?.ToList() ?? new List<String>();

        public IEnumerable<String> GetAdditionalActionNames(DeviceControlActionType controlActionType) => this._additionalActionNames.TryGetValue(controlActionType, out var names) ? names.ToArray() : Array.Empty<String>();
    }

    public class PluginDynamicPageCollection<T> where T : PluginDynamicPage
    {
        private readonly Object _lock = new Object();

        private readonly List<T> _pages = new List<T>();

        public void Add(T page)
        {
            lock (this._lock)
            {
                this._pages.RemoveAll(p => String.Equals(p.Name, page.Name, StringComparison.OrdinalIgnoreCase));
                this._pages.Add(page);
            }
        }

        public Boolean Remove(String pageName)
        {
            lock (this._lock)
            {
                return this._pages.RemoveAll(p => String.Equals(p.Name, pageName, StringComparison.OrdinalIgnoreCase)) > 0;
            }
        }

        public T[] GetPages()
        {
            lock (this._lock)
            {
                return this._pages.ToArray();
            }
        }

        public T[] GetVisiblePages(String modeName) => this.GetPages().Where(p => p.IsVisibleInMode(modeName)).ToArray();

        public Boolean TryGetPage(String pageName, ref T page)
        {
            var found = this.GetPages().FirstOrDefault(p => String.Equals(p.Name, pageName, StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                return false;
            }

            page = found;
            return true;
        }
    }

    public class PluginCommandFolderCollection : PluginDynamicPageCollection<PluginCommandFolder>
    {
    }
}
