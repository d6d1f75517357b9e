/*
 * Serves plugin information to clients and manages the list of plugins allowed through
 * AllowUnsafePlugin. PluginInfo2 is built in one pass from a plugin and the EvteFen instance,
 * combining plugin info, package metadata, plugin context, localized status, modes and language
 * data into one object for the client. LanguageInfoModel gives display, English and native names
 * for each language code. The event handlers turn plugin load, unload and status events into
 * client events, and they rebuild PluginInfo2 or localize the status before sending.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    using Newtonsoft.Json;
    using EvteFen = global::Zalbevan.EvteFen;

    public partial class PluginManagementMessageHandler : EvteFenMessageHandler
    {
        /// <summary>
        /// A snapshot of one plugin, filled entirely in the constructor. The get-only properties
        /// can be set only there.
        /// </summary>
        private class PluginInfo2
        {
            public Boolean IsEnabled { get; set; }

            public DisabledPluginReason DisableReason { get; set; }

            public String Name { get; set; }

            public String DisplayName { get; set; }

            public String Description { get; set; }

            public String Author { get; set; }

            public String Copyright { get; set; }

            public String Version { get; set; }

            public String Homepage { get; set; }

            public String Icon16x16 { get; set; }

            public String Icon32x32 { get; set; }

            public String Icon48x48 { get; set; }

            public String Icon256x256 { get; set; }

            public PluginStatusMessage PluginStatus { get; set; }

            public IEnumerable<PluginPreference> PluginPreferences { get; set; }

            public PluginMode[] Modes { get; set; }

            public String CurrentLanguage { get; set; }

            public String[] SupportedLanguages { get; set; }

            public Dictionary<String, LanguageInfoModel> LanguageInfo { get; set; }

            public String DefaultApplicationLanguage { get; set; }

            public String CurrentApplicationLanguage { get; set; }

            public String[] SupportedApplicationLanguages { get; set; }

            public Boolean IsApplicationPlugin { get; set; }

            public Boolean IsAdditionalPlugin { get; set; }

            public Boolean IsVirtualPlugin { get; set; }

            public DeviceType SupportedDevices { get; set; }

            public Boolean CanBeUninstalled { get; set; }

            public Boolean IsAvailableInMarketplace { get; }

            /// <summary>
            /// These five flags stay false unless TryGetPluginLibraryPackageMetadata finds package
            /// metadata for the plugin.
            /// </summary>
            public Boolean RequiresAdminInstall { get; }

            public Boolean RequiresAdminUninstall { get; }

            public Boolean RequireApplicationCloseOnInstall { get; }

            public Boolean HasHapticMapping { get; }

            public Boolean RequestsUserFeedback { get; }

            /// <summary>
            /// Stays null when the plugin manager has no context for the plugin.
            /// </summary>
            public PluginConditionInfo PluginCondition { get; }

            public PluginInfo2(Plugin plugin, EvteFen evteFen)
            {
                var pluginName = plugin.Name;
                this.Name = pluginName;
                this.DisplayName = plugin.Info.DisplayName;
                this.Description = plugin.Info.Description;
                this.Author = plugin.Info.Author;
                this.Copyright = plugin.Info.Copyright;
                this.Version = plugin.Info.Version;
                this.Homepage = plugin.Info.Homepage;
                this.Icon16x16 = plugin.Info.Icon16x16?.ToBase64String();
                this.Icon32x32 = plugin.Info.Icon32x32?.ToBase64String();
                this.Icon48x48 = plugin.Info.Icon48x48?.ToBase64String();
                this.Icon256x256 = plugin.Info.Icon256x256?.ToBase64String();
                this.IsAvailableInMarketplace = evteFen.LibraryPackageManager.IsPackageAvailableInMarketplace(this.Name);
                if (evteFen.PluginManager.TryGetPluginLibraryPackageMetadata(plugin.Info.Name, out var pluginLibraryPackageMetadata))
                {
                    this.RequiresAdminInstall = pluginLibraryPackageMetadata.RequiresAdminInstall;
                    this.RequiresAdminUninstall = pluginLibraryPackageMetadata.RequiresAdminUninstall;
                    this.RequireApplicationCloseOnInstall = pluginLibraryPackageMetadata.RequireApplicationCloseOnInstall;
                    this.HasHapticMapping = pluginLibraryPackageMetadata.HasHapticMapping;
                    this.RequestsUserFeedback = pluginLibraryPackageMetadata.RequestsUserFeedback;
                }

                // A plugin counts as enabled only if its IsEnabled flag is set and it is not a
                // DisabledPlugin instance.
                this.IsEnabled = plugin.IsEnabled && plugin is not DisabledPlugin;
                // DisableReason is always filled. A plugin that is not a DisabledPlugin, including
                // an enabled one, reports DependencyOrConditionNotMet, so clients should read it
                // only when IsEnabled is false.
                this.DisableReason = (plugin as DisabledPlugin)?.DisableReason ?? DisabledPluginReason.DependencyOrConditionNotMet;
                if (evteFen.PluginManager.TryGetPluginContext(plugin.Name, out var ctx))
                {
                    this.PluginCondition = ctx.PluginCondition;
                }

                this.PluginStatus = plugin.PluginStatus.Localize(evteFen);

                this.PluginPreferences = plugin.PluginPreferences;
                // Modes are flattened into one array, and each mode's display name and description
                // are localized through the plugin.
                this.Modes = plugin.GetFlatModes().Select(mode => new PluginMode(
                    mode.PluginName,
                    mode.Name,
                    plugin.LocalizeString(mode.DisplayName),
                    plugin.LocalizeString(mode.Description),
                    mode.IsCustomizable,
                    mode.ParentName,
                    mode.GetSubModes())).ToArray();

                // Without plugin localization, CurrentLanguage, SupportedLanguages and
                // LanguageInfo stay null unless the virtual-plugin branch below fills
                // LanguageInfo.
                if (plugin.Localization != null)
                {
                    this.CurrentLanguage = plugin.Localization.CurrentLanguage;
                    this.SupportedLanguages = plugin.Localization.SupportedLanguages.ToArray();

                    this.LanguageInfo = this.SupportedLanguages.ToDictionary(a => a, a => new LanguageInfoModel(a));
                    this.CurrentLanguage = plugin.Localization.CurrentLanguage;
                    this.SupportedLanguages = plugin.Localization.SupportedLanguages.ToArray();
                }

                this.IsApplicationPlugin = !plugin.HasNoApplication;
                this.IsAdditionalPlugin = plugin.CanBeUsedAsAdditionalPlugin;
                // A virtual plugin also lists its application languages. LanguageInfo is created
                // if localization left it null, and a language gets a new entry only if it is not
                // already a key. For example, with plugin languages en and de and application
                // languages de and fr, only fr is added.
                if (plugin is VirtualPlugin virtualPlugin)
                {
                    this.IsVirtualPlugin = true;
                    this.DefaultApplicationLanguage = virtualPlugin.DefaultApplicationLanguage;
                    this.CurrentApplicationLanguage = virtualPlugin.CurrentApplicationLanguage;
                    this.SupportedApplicationLanguages = virtualPlugin.SupportedApplicationLanguages.ToArray();
                    this.LanguageInfo ??= new Dictionary<String, LanguageInfoModel>();
                    foreach (var language in virtualPlugin.SupportedApplicationLanguages)
                    {
                        if (!this.LanguageInfo.ContainsKey(language))
                        {
                            this.LanguageInfo[language] = new LanguageInfoModel(language);
                        }
                    }
                }
                else
                {
                    this.IsVirtualPlugin = false;
                }

                this.SupportedDevices = plugin.SupportedDevices;
                this.CanBeUninstalled = plugin.IsUnloadable;
                // Localization runs last, on the raw display name and description copied from
                // plugin.Info at the start.
                this.DisplayName = plugin.LocalizeString(this.DisplayName);
                this.Description = plugin.LocalizeString(this.Description);
            }
        }

        /// <summary>
        /// Names for one language code. The parameterless constructor leaves every name null.
        /// </summary>
        public class LanguageInfoModel
        {
            public String Name { get; set; }

            public String DisplayName { get; set; }

            public String EnglishName { get; set; }

            public String NativeName { get; set; }

            public LanguageInfoModel()
            {
            }

            public LanguageInfoModel(String name)
            {
                this.Name = name;
                try
                {
                    // Names come from the neutral language: the parent culture for a regional
                    // name such as "en-US", the culture itself for a neutral name such as "en".
                    var cultureInfo = new CultureInfo(name);
                    cultureInfo = cultureInfo.IsNeutralCulture ? cultureInfo : cultureInfo.Parent;
                    this.DisplayName = cultureInfo.DisplayName.FirstCharToUpper();
                    this.EnglishName = cultureInfo.EnglishName.FirstCharToUpper();
                    this.NativeName = cultureInfo.NativeName.FirstCharToUpper();
                }
                catch (CultureNotFoundException ex)
                {
                    Tracer.Warning(ex, $"Culture '{name}' was not found");
                    this.DisplayName = name;
                    this.EnglishName = name;
                    this.NativeName = name;
                }
            }
        }

        private Object GetPlugins(ZalbevanMessageRequest request)
        {
            // A new PluginInfo2 is built for every plugin on each call, so the reply reflects the
            // state at the time of the request.
            return this.EvteFen.PluginManager.Plugins.Select(a => new PluginInfo2(a, this.EvteFen)).ToList();
        }

        private Object GetPlugin(ZalbevanMessageRequest request)
        {
            var pluginName = request.GetPluginName();
            // An unknown plugin name is reported to the client as a ZalbevanMetadataError.
            if (!this.EvteFen.PluginManager.TryGetPlugin(pluginName, out var plugin))
            {
                throw new ZalbevanException($"No plugin with '{pluginName}' name was found", ZalbevanErrorCodes.ZalbevanMetadataError);
            }

            return new PluginInfo2(plugin, this.EvteFen);
        }

        private void OnPluginLoaded(Object sender, PluginLoadedEventArgs e)
        {
            // If the plugin can no longer be found when the event is handled, no event is sent.
            if (this.EvteFen.PluginManager.TryGetPlugin(e.PluginName, out var pluginFound))
            {
                var pluginToSend = new
                {
                    pluginName = e.PluginName,
                    plugin = new PluginInfo2(pluginFound, this.EvteFen),
                    applicationName = e.ApplicationName
                };

                this.SendEvent(ServiceStrings.PluginLoadedEvent, pluginToSend);
            }
        }

        private void OnPluginUnloaded(Object sender, PluginUnloadedEventArgs e)
        {
            var dataToSend = new { pluginName = e.PluginName, applicationName = e.ApplicationName };
            this.SendEvent(ServiceStrings.PluginUnloadedEvent, dataToSend);
        }

        /// <summary>
        /// Announces the requested paths first, then tries each path and splits them by
        /// AllowUnsafePlugin's result, then announces both lists. For example, with paths a and b
        /// where only a succeeds, allowedPaths is [a] and notAllowedPaths is [b]. The return value
        /// is true whatever the per-path outcome.
        /// </summary>
        private Object AllowUnsafePlugins(ZalbevanMessageRequest request)
        {
            var paths = request.GetDataAsNonEmptyStringArray();

            this.SendEvent(ServiceStrings.UnsafePluginAllowRequestedEvent, new { paths });

            var allowedPaths = new List<String>();
            var notAllowedPaths = new List<String>();

            foreach (var pluginPath in paths)
            {
                if (this.EvteFen.PluginManager.AllowUnsafePlugin(pluginPath))
                {
                    allowedPaths.Add(pluginPath);
                }
                else
                {
                    notAllowedPaths.Add(pluginPath);
                }
            }

            this.SendEvent(ServiceStrings.UnsafePluginAllowedEvent, new { allowedPaths, notAllowedPaths });
            return true;
        }

        private Object DisallowUnsafePlugins(ZalbevanMessageRequest request)
        {
            // No per-path outcome is reported, and the return value is always true.
            var paths = request.GetDataAsNonEmptyStringArray();

            foreach (var pluginPath in paths)
            {
                this.EvteFen.PluginManager.DisallowUnsafePlugin(pluginPath);
            }

            return true;
        }

        private void OnPluginStatusChanged(Object sender, PluginStatusChangedEventArgs e)
        {
            // The status is localized first and sent wrapped in new event arguments, not the
            // incoming ones.
            this.SendEvent(ServiceStrings.PluginStatusChanged, new PluginStatusChangedEventArgs(e.PluginStatus.Localize(this.EvteFen)));
        }
    }
}
