namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Threading;

    /// <summary>
    /// The base of every plugin: its identity and info, its client application, modes, actions
    /// and status. The service loads a plugin (InternalLoad, then TryLoad), runs its actions
    /// through EnqueueCommand / EnqueueAdjustment and the device-event methods, and listens to its
    /// events. A plugin assembly's action classes and client application are found in the
    /// assembly when it holds this one plugin.
    /// </summary>
    public abstract partial class Plugin
    {
        [ThreadStatic]
        private static INativeApi _loadingNativeApi;

        // The service's native API, once a plugin was given it: plugins created without
        // PluginLoader have it in their constructor too.
        private static INativeApi _serviceNativeApi;

        // The plugins loaded now, by name: actions and their images are found by full name.
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<String, Plugin> LoadedPlugins = new System.Collections.Concurrent.ConcurrentDictionary<String, Plugin>(StringComparer.OrdinalIgnoreCase);

        private PluginMode[] _modes = Array.Empty<PluginMode>();

        private PluginMode _currentMode;

        private PluginMode _currentSubMode;

        protected Plugin()
        {
            this.NativeApi = Plugin._loadingNativeApi ?? Plugin._serviceNativeApi;
            this.Name = this.GetType().Name.EndsWith("Plugin", StringComparison.Ordinal) && this.GetType().Name.Length > "Plugin".Length
                ? this.GetType().Name.Substring(0, this.GetType().Name.Length - "Plugin".Length)
                : this.GetType().Name;
            this.Info = new PluginInfo { Name = this.Name, DisplayName = this.Name };
            this.PluginPackage = new PluginPackage(this);
            this.Log = new PluginLogFile(this.Name);
            this.Localization = new PluginLocalization(this);
            this.PluginEvents = new PluginEvents(this);
            this.ServiceEvents = new PluginServiceEvents();
            this.PluginPreferences = new PluginPreferences(this);
            this._commandQueue = new PluginCommandQueue(this.Name, this.ProcessCommandQueue, this.MaxCommandQueueSize);
            this._adjustmentQueue = new PluginAdjustmentQueue(this.Name, this.ProcessAdjustmentQueue, this.MaxAdjustmentQueueSize, this.MinAdjustmentQueueLag);
        }

        /// <summary>
        /// The plugin's name: its class name without the "Plugin" ending, unless the plugin sets
        /// it otherwise.
        /// </summary>
        public String Name { get; protected set; }

        /// <summary>
        /// The name of the package the plugin came in (its metadata name).
        /// </summary>
        public String PackageName => String.IsNullOrEmpty(this.Info.Name) ? this.Name : this.Info.Name;

        public String ClassName => this.GetType().FullName;

        public PluginInfo Info { get; }

        public PluginPackage PluginPackage { get; }

        public Assembly Assembly => this.GetType().Assembly;

        public ClientApplication ClientApplication { get; private set; }

        /// <summary>
        /// The operating system's services; set before the plugin's constructor runs when the
        /// plugin is loaded from its assembly, otherwise when it is loaded.
        /// </summary>
        protected INativeApi NativeApi { get; private set; }

        /// <summary>
        /// Sends keys for plugins that run keyboard shortcuts.
        /// </summary>
        public PluginKeyboardApi KeyboardApi => new PluginKeyboardApi(this.NativeApi?.GetNativeKeyboard(), this.KeyboardShortcutSettings);

        internal INativeMethods GetNativeMethods() => this.NativeApi?.GetNativeMethods();

        public PluginLogFile Log { get; }

        public PluginLocalization Localization { get; }

        /// <summary>
        /// Set by the service through reflection when the plugin is initialised.
        /// </summary>
        private PluginLocalizationEngine LocalizationEngine
        {
            get => this.Localization.Engine;
            set => this.Localization.Engine = value;
        }

        public PluginEvents PluginEvents { get; }

        public PluginServiceEvents ServiceEvents { get; }

        public PluginPreferences PluginPreferences { get; }

        /// <summary>
        /// The file the plugin was loaded from (empty for plugins made by the service).
        /// </summary>
        public String AssemblyFilePath => this.Assembly.Location;

        /// <summary>
        /// How keys are sent for this plugin (set from the package metadata by the service).
        /// </summary>
        public KeyboardShortcutSettings KeyboardShortcutSettings { get; private set; }

        /// <summary>
        /// The accounts the plugin can sign in with (set from the package metadata by the service).
        /// </summary>
        public IReadOnlyList<IDictionary<String, Object>> Accounts { get; private set; }

        public DeviceType SupportedDevices { get; set; } = DeviceType.All;

        public Boolean IsUnloadable { get; set; }

        public PluginStatusMessage PluginStatus { get; private set; }

        public PluginConfiguration2 Configuration2 { get; protected set; }

        public virtual Boolean IsEnabled => true;

        /// <summary>
        /// True for a plugin that works without an application of its own (system plugins).
        /// </summary>
        public virtual Boolean HasNoApplication => true;

        /// <summary>
        /// True for a plugin that talks to its application through an API only (no keys).
        /// </summary>
        public virtual Boolean UsesApplicationApiOnly => false;

        public virtual Boolean IsRemotePlugin => false;

        /// <summary>
        /// A plugin can be added to a profile of another application.
        /// </summary>
        public virtual Boolean CanBeUsedAsAdditionalPlugin => this.HasNoApplication;

        /// <summary>
        /// Hidden plugins have no application entry of their own.
        /// </summary>
        public virtual Boolean IsHiddenPlugin => false;

        public virtual Int32 MaxCommandQueueSize => 100;

        public virtual Int32 MaxAdjustmentQueueSize => 100;

        /// <summary>
        /// The shortest time between two adjustment calls, in milliseconds; turns in between add up.
        /// </summary>
        public virtual Int32 MinAdjustmentQueueLag => 20;

        public PluginMode[] Modes
        {
            get => this._modes;
            protected set => this._modes = value ?? Array.Empty<PluginMode>();
        }

        public PluginMode CurrentModeOrSubmode => this._currentSubMode ?? this._currentMode;

        public virtual Boolean CanLoad() => true;

        public virtual void Load()
        {
        }

        public virtual void Unload()
        {
        }

        public virtual Boolean InstallAdmin() => true;

        public virtual Boolean UninstallAdmin() => true;

        protected virtual void LoadConfiguration()
        {
        }

        /// <summary>
        /// Reads the plugin's configuration file (Files.PluginFileName embedded in its assembly)
        /// when it has one: its info, commands and adjustments.
        /// </summary>
        protected virtual void LoadConfiguration2()
        {
            var configuration = PluginConfiguration2.TryReadFromAssembly(this.Assembly);
            if (configuration == null)
            {
                return;
            }

            this.Configuration2 = configuration;
            configuration.ApplyTo(this);
        }

        /// <summary>
        /// Gives the plugin its application and the native API; done once, before TryLoad.
        /// </summary>
        internal Boolean InternalLoad(ClientApplication clientApplication, INativeApi nativeApi)
        {
            this.NativeApi ??= nativeApi;
            if (nativeApi != null)
            {
                Plugin._serviceNativeApi ??= nativeApi;
            }

            this.ClientApplication = clientApplication ?? this.FindClientApplication() ?? new ClientApplication();
            this.ClientApplication.Plugin = this;
            this.OnInitialized();
            return true;
        }

        protected virtual void OnInitialized()
        {
        }

        /// <summary>
        /// Loads the plugin: configuration, its action classes, then its own Load. False when any
        /// of it throws (the error is logged).
        /// </summary>
        public virtual Boolean TryLoad()
        {
            try
            {
                if (this.ClientApplication == null)
                {
                    this.InternalLoad(null, null);
                }

                this.LoadConfiguration();
                this.LoadConfiguration2();
                this.AddActionClasses();
                this.Load();
                this.LoadDynamicActions();
                if (this._modes.Length > 0 && this._currentMode == null)
                {
                    this.SetCurrentMode(this._modes[0].Name);
                }

                this._commandQueue.Start();
                this._adjustmentQueue.Start();
                Plugin.LoadedPlugins[this.Name] = this;
                return true;
            }
            catch (Exception ex)
            {
                this.Log.Error(ex, $"Plugin {this.Name} did not load");
                return false;
            }
        }

        public virtual void TryUnload()
        {
            Plugin.LoadedPlugins.TryRemove(new System.Collections.Generic.KeyValuePair<String, Plugin>(this.Name, this));
            try
            {
                this._commandQueue.Stop();
                this._adjustmentQueue.Stop();
                this.UnloadDynamicActions();
                this.Unload();
            }
            catch (Exception ex)
            {
                this.Log.Error(ex, $"Plugin {this.Name} did not unload");
            }
        }

        /// <summary>
        /// A loaded plugin by name; false when no plugin of that name is loaded.
        /// </summary>
        internal static Boolean TryGetLoadedPlugin(String pluginName, out Plugin plugin) => Plugin.LoadedPlugins.TryGetValue(pluginName ?? "", out plugin);

        internal static T CreateWithNativeApi<T>(Func<T> create, INativeApi nativeApi)
        {
            var previous = Plugin._loadingNativeApi;
            Plugin._loadingNativeApi = nativeApi;
            try
            {
                return create();
            }
            finally
            {
                Plugin._loadingNativeApi = previous;
            }
        }

        private ClientApplication FindClientApplication()
        {
            var type = this.GetOwnTypes().FirstOrDefault(t => typeof(ClientApplication).IsAssignableFrom(t));
            return type == null ? null : (ClientApplication)Activator.CreateInstance(type);
        }

        /// <summary>
        /// The concrete public-constructible types of the plugin's assembly, when the assembly holds
        /// this plugin only (a service assembly with several plugins adds its actions by hand).
        /// </summary>
        private IEnumerable<Type> GetOwnTypes()
        {
            Type[] types;
            try
            {
                types = this.Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }

            var concrete = types.Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters).ToArray();
            if (concrete.Count(t => typeof(Plugin).IsAssignableFrom(t)) != 1)
            {
                return Array.Empty<Type>();
            }

            return concrete.Where(t => t.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null) != null);
        }

        // Modes

        public PluginMode[] GetFlatModes() => this._modes.SelectMany(m => new[] { m }.Concat(m.GetSubModes())).ToArray();

        public PluginMode GetMode(String modeName) => this._modes.FirstOrDefault(m => String.Equals(m.Name, modeName, StringComparison.OrdinalIgnoreCase));

        public PluginMode GetModeOrSubMode(String modeName) => this.GetFlatModes().FirstOrDefault(m => String.Equals(m.Name, modeName, StringComparison.OrdinalIgnoreCase));

        public Boolean TryGetModeOrSubMode(String modeName, out PluginMode mode)
        {
            mode = this.GetModeOrSubMode(modeName);
            return mode != null;
        }

        public void SetModes(IEnumerable<PluginMode> modes)
        {
            this.Modes = modes?.ToArray();
            this._currentMode = null;
            this._currentSubMode = null;
        }

        /// <summary>
        /// Makes a mode current (a top-level mode with its first sub-mode, a sub-mode under its
        /// parent); false for an unknown name.
        /// </summary>
        public virtual Boolean SetCurrentMode(String modeName)
        {
            if (!this.TryGetModeOrSubMode(modeName, out var mode))
            {
                return false;
            }

            if (String.IsNullOrEmpty(mode.ParentName))
            {
                this.OnModeChanged(mode, mode.HasSubModes ? mode.GetSubModes()[0] : null);
                return true;
            }

            if (this.TryGetModeOrSubMode(mode.ParentName, out var parent))
            {
                this.OnModeChanged(parent, mode);
                return true;
            }

            return false;
        }

        protected void OnModeChanged(PluginMode mode, PluginMode subMode)
        {
            this._currentMode = mode;
            this._currentSubMode = subMode;
            this.ModeChanged?.Invoke(this, new PluginModeChangedEventArgs(this, subMode ?? mode));
        }

        public Boolean IsSupportedByAnyDevice(DeviceType deviceTypes) => (this.SupportedDevices & deviceTypes) != 0;

        public Boolean IsModeCustomizable(String modeName) => this.GetModeOrSubMode(modeName)?.IsCustomizable ?? false;

        /// <summary>
        /// Whether the plugin's application is installed (always for a plugin without one).
        /// </summary>
        public virtual Boolean IsApplicationInstalled() => this.HasNoApplication || (this.ClientApplication?.IsInstalled() ?? false);

        // Status

        protected void OnPluginStatusChanged(Zalbevan.PluginStatus status, String message) => this.OnPluginStatusChanged(status, message, null, null);

        protected void OnPluginStatusChanged(Zalbevan.PluginStatus status, String message, String supportUrl, String supportUrlTitle)
        {
            this.PluginStatus = new PluginStatusMessage(this.Name, status, message, supportUrl, supportUrlTitle);
            this.PluginStatusChanged?.Invoke(this, new PluginStatusChangedEventArgs(this.PluginStatus));
        }

        /// <summary>
        /// A status with a second message line and its title.
        /// </summary>
        protected void OnPluginStatusChanged(Zalbevan.PluginStatus status, String message, String supportUrl, String supportUrlTitle, String additionalMessage, String additionalMessageTitle)
            => this.OnPluginStatusChanged(status, $"{message}{Environment.NewLine}{additionalMessageTitle}: {additionalMessage}", supportUrl, supportUrlTitle);

        // Localization

        public String LocalizeString(String text) => this.TryLocalizeString(text, out var result) ? result : text;

        public Boolean TryLocalizeString(String text, out String result) => this.Localization.TryGetString(text, out result);
    }
}
