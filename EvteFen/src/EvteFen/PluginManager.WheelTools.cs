/*
 * Finds, creates and lists wheel tool types from the plugin API assembly, the executing assembly
 * and loaded plugin assemblies, and adds plugin loading, logging and approval helpers to the
 * partial PluginManager. CreateWheelTool resolves a type from a one-part or two-part template
 * name, instantiates it, hands it action and image lookup delegates and then calls Init with the
 * native API, the plugin and the owner. GetWheelToolTemplates fills one dictionary keyed by
 * template name, first from the generic assemblies and then from plugin assemblies, so a later
 * entry with the same name replaces an earlier one. LoadPlugin reports failures with a scrubbed
 * log attached, and PluginApprovalState calls Save whenever an approval flag changes.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;

    using Zalbevan.Devices.Zalbevan2Devices;

    using Newtonsoft.Json;

    public partial class PluginManager
    {
        /// <summary>
        /// Each failure path returns null instead of throwing: no type is found, the instance is
        /// not a WheelTool, or creation or Init throws (caught below and logged).
        /// </summary>
        public WheelTool CreateWheelTool(
            String pluginName, String templateName, Dictionary<String, String> parameters, ApplicationProfile applicationProfile, Object owner)
        {
            try
            {
                Type wheelToolType = null;
                var wheelToolName = new CombinedString(templateName);
                // A one-part name is tried in the API assembly, then the executing assembly, then
                // the caller's plugin, and the first non-null type wins. A two-part name skips the
                // shared assemblies and searches only the plugin named by its first part.
                if (1 == wheelToolName.PartsCount)
                {
                    wheelToolType = this.FindWheelToolInAssembly(templateName, Helpers.GetPluginApiAssembly())
                                    ?? this.FindWheelToolInAssembly(templateName, Assembly.GetExecutingAssembly())
                                    ?? this.FindWheelToolInPlugin(pluginName, templateName);
                }
                else
                {
                    // Overwriting pluginName here means the plugin passed to Init and the name in
                    // the warnings are both the one taken from the template name, not the
                    // argument.
                    pluginName = wheelToolName.String1;
                    wheelToolType = this.FindWheelToolInPlugin(pluginName, wheelToolName.String2);
                }
                if (null == wheelToolType)
                {
                    Tracer.Warning($"{nameof(PluginManager)}.{nameof(this.CreateWheelTool)}: Could not create {templateName} tool for plugin {pluginName}");
                    return null;
                }
                
                // The pattern fails both when CreateInstance returns null and when the object does
                // not derive from WheelTool, and both cases return null.
                if (!(wheelToolType.CreateInstance() is WheelTool wheelTool))
                {
                    Tracer.Warning($"{nameof(PluginManager)}.{nameof(this.CreateWheelTool)}: Could not create {templateName} tool for plugin {pluginName}. The parent class does not implement the {nameof(WheelTool)} interface.");
                    return null;
                }
                // The tool gets delegates rather than resolved values; each call forwards the
                // name, and the size where given, to the static PluginAction.GetAction,
                // PluginImage.GetImage or PluginImage.GetImageString.
                wheelTool.SetActions(name => PluginAction.GetAction(name), (name, size) => PluginImage.GetImage(name, size), (name, size) => PluginImage.GetImageString(name, size));
                
                // A null or empty plugin name, as for a shared tool called without a plugin, gives
                // Init a null plugin instead of a failed lookup.
                var plugin = String.IsNullOrEmpty(pluginName) ? null : this.GetPlugin(pluginName);

                wheelTool.Init(this.nativeApi, plugin, owner, parameters);
                return wheelTool;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"{nameof(PluginManager)}.{nameof(this.CreateWheelTool)}: Could not create {templateName} tool for plugin {pluginName}");
                return null;
            }
        }

        /// <summary>
        /// GetClass matches the class name together with the WheelTool base type name, and a null
        /// assembly gives null through the ?. operator.
        /// </summary>
        private Type FindWheelToolInAssembly(String wheelToolName, Assembly assembly)
        {
            // By base type, as the versions PluginManager_PluginColors.cs and PluginManager.ActionEditorSession.2.cs look them up: no wheel tool lives in
            // the API namespace constants (StandardAPINamespace, StandardUIAPINamespaceDot) name.
            return assembly?.GetClass(wheelToolName, typeof(WheelTool).FullName);
        }
        
        /// <summary>
        /// An unknown plugin name yields null, so the ?? chain in CreateWheelTool ends without a
        /// type instead of throwing.
        /// </summary>
        private Type FindWheelToolInPlugin(String pluginName, String wheelToolName)
        {
            if (!this.TryGetPlugin(pluginName, out var plugin))
            {
                return null;
            }
            return this.FindWheelToolInAssembly(wheelToolName, plugin.Assembly);
        }

        /// <summary>
        /// Collection order decides which template wins a shared name: generic templates first,
        /// then the native plugin, then each additional plugin in list order, since later
        /// assignments overwrite earlier ones. If an exception is thrown, whatever was gathered
        /// before it is still returned.
        /// </summary>
        public WheelToolTemplate[] GetWheelToolTemplates(String nativePluginName, String modeName, List<String> additionalNativePluginNames)
        {
            var wheelToolTemplates = new Dictionary<String, WheelToolTemplate>();
            try
            {
                var nativePlugin = this.GetPlugin(nativePluginName);
                //Collect the templates that are part of the API
                this.GetGenericWheelToolTemplates(wheelToolTemplates, nativePlugin);

                // If we get a native plugin let's see if it has its our tools
                if (null != nativePlugin)
                {
                    // The native plugin's own templates are tagged with nativePluginName, while
                    // the generic ones are tagged with null.
                    this.GetAssemblyWheelToolTemplates(nativePlugin.Assembly, nativePluginName, wheelToolTemplates, nativePlugin);
                }
                
                // A null list is allowed, and names that match no loaded plugin are skipped
                // without logging.
                if (additionalNativePluginNames != null)
                {
                    foreach (var additionalNativePluginName in additionalNativePluginNames)
                    {
                        if (this.TryGetPlugin(additionalNativePluginName, out var additionalNativePlugin))
                        {
                            this.GetAssemblyWheelToolTemplates(additionalNativePlugin.Assembly, additionalNativePluginName, wheelToolTemplates, additionalNativePlugin);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"{nameof(PluginManager)}.{nameof(this.GetWheelToolTemplates)}: Failed");
            }
            return wheelToolTemplates.Values.ToArray();
        }

        /// <summary>
        /// Shared templates are built with a null plugin name but keep nativePlugin as their
        /// parent, so each template still has the current plugin context.
        /// </summary>
        private void GetGenericWheelToolTemplates(Dictionary<String, WheelToolTemplate> templates, Plugin nativePlugin)
        {
            try
            {
                //Get the templates defined in the api
                var apiAssembly = Helpers.GetPluginApiAssembly();
                // The API assembly is scanned before the executing assembly, so a class in the
                // executing assembly with the same template name replaces the API one.
                this.GetAssemblyWheelToolTemplates(apiAssembly, null, templates, nativePlugin);
                
                var evteFenAssembly = Assembly.GetExecutingAssembly();
                this.GetAssemblyWheelToolTemplates(evteFenAssembly, null, templates, nativePlugin);
                
                // These four names are removed only from the generic set. A plugin assembly
                // scanned later in GetWheelToolTemplates can still add a template under one of
                // them.
                var keysToRemove = new[]
                {
                    Constants.KDialTemplateName,
                    Constants.EncoderUpDownTemplateName,
                    Constants.EncoderCycle2Name,
                    Constants.EncoderStepsName,
                };
                for (var i = 0; i < keysToRemove.Length; i++)
                {
                    var key = keysToRemove[i];
                    templates.Remove(key);
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"{nameof(PluginManager)}.{nameof(this.GetGenericWheelToolTemplates)}: Failed");
            }
        }
        
        /// <summary>
        /// Every class found with WheelTool as its base type is instantiated once just to build its
        /// template. A failing type is logged and skipped without stopping the loop, and the outer
        /// catch handles a failure to enumerate the assembly at all.
        /// </summary>
        private void GetAssemblyWheelToolTemplates(Assembly assembly, String pluginName, Dictionary<String, WheelToolTemplate> templates, Plugin parentPlugin)
        {
            try
            {
                var apiTemplateTypes = assembly.GetClasses(typeof(WheelTool).FullName);
                foreach (var apiTemplateType in apiTemplateTypes)
                {
                    try
                    {
                        Tracer.Verbose($"{nameof(PluginManager)}.{nameof(this.GetAssemblyWheelToolTemplates)}: In assembly: {assembly.FullName} examining class: {apiTemplateType.Name}.");
                        // The as cast yields null instead of throwing when the instance is not a
                        // WheelTool, and the template constructor receives that value as given.
                        var wheelToolTemplate = new WheelToolTemplate(apiTemplateType.CreateInstance() as WheelTool, pluginName, this.nativeApi, parentPlugin);

                        // The indexer adds or overwrites, so duplicate names never throw and the
                        // last type scanned keeps the key.
                        templates[wheelToolTemplate.Name] = wheelToolTemplate;
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error(ex, "Failed to load action " + apiTemplateType.Name + ".");
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"{nameof(PluginManager)}.{nameof(this.GetAssemblyWheelToolTemplates)}: Did not find the Helium API library in the assemblies.");
            }
        }

        internal Boolean TryGetPluginWrapper(String pluginName, out PluginWrapper wrapper)
        {
            // The key is the plain plugin name, and the result is false when no wrapper is
            // registered.
            return this.pluginWrappers.TryGetValue(pluginName, out wrapper);
        }

        internal Boolean TryGetPluginWrapper(ActionString actionString, out PluginWrapper wrapper)
        {
            // Same lookup, keyed by the plugin name carried inside the action string.
            return this.pluginWrappers.TryGetValue(actionString.PluginName, out wrapper);
        }

        private static void AddActionString(String stringWithoutPlugin, List<String> actionStrings, String pluginName, PluginAction action)
        {
            // The plugin name, the action's Name and the remaining text are joined by
            // ActionString.ToString, and the result is appended to the caller's list.
            actionStrings.Add(ActionString.ToString(pluginName, action.Name, stringWithoutPlugin));
        }

        private Boolean TryLoadActionIcon(String iconTemplateFileName, out ActionIcon icon, Plugin plugin, ActionString actionString)
        {
            // Setting icon to null first means every early false return leaves the out value null.
            icon = null;

            try
            {
                // The name is sanitized before being used as a path segment. For example "MyIcon"
                // becomes the path ActionIconTemplatesDirectoryPath/MyIcon.json.
                iconTemplateFileName = IoHelpers.ReplaceInvalidFileNameChars(iconTemplateFileName, defaultChar: null);

                var iconTemplateFilePath = Path.Combine(plugin.PluginPackage.ActionIconTemplatesDirectoryPath, iconTemplateFileName) + ".json";

                if (!IoHelpers.FileExists(iconTemplateFilePath))
                {
                    return false;
                }

                // TryReadFromFile fills icon through ref, and a failed read returns false without
                // applying colors.
                if (!ActionIcon.TryReadFromFile(iconTemplateFilePath, ref icon))
                {
                    return false;
                }
                // Colors are looked up by the action string's plugin name, not the plugin
                // argument, and are applied only after a successful read.
                var colors = this.GetAllPluginBitmapColors(actionString.PluginName);
                icon.BackgroundColor = colors.background;
                icon.SetImageColor(colors.foreground);
                icon.SetTextColor(colors.text);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception is logged and control falls through to the false return below.
                Tracer.Error(ex, $"Failed to parse action icon template file \"{iconTemplateFileName}\" for native plugin.");
            }

            return false;
        }

        /// <summary>
        /// With logIsEnabled true the method only logs enabled plugins. With false it logs the
        /// disabled ones and sorts their display names into the four lists by DisabledPluginReason.
        /// A plugin that is not a DisabledPlugin gives a null reason and goes to disabledNames.
        /// </summary>
        private void CategorizePlugins(Boolean logIsEnabled, List<String> errorNames, List<String> failedVerificationNames, List<String> unsafeNames, List<String> disabledNames)
        {
            // The header count is taken from pluginsByName, while the loop below walks
            // PluginContexts.
            var numberDisableAndEnabled = this.pluginsByName.Count(p => p.Value.IsEnabled == logIsEnabled);
            Tracer.Trace($"{numberDisableAndEnabled} Plugins {(logIsEnabled ? "" : "NOT")} Enabled:");
            foreach (var pluginContext in this.PluginContexts)
            {
                var loadedPlugin = pluginContext.Plugin;
                if (logIsEnabled != loadedPlugin.IsEnabled)
                {
                    continue;
                }
                Tracer.Trace($"  {loadedPlugin.Name}, {loadedPlugin.Info.Version}, {loadedPlugin.Info.DisplayName}, {pluginContext.PluginCondition.PluginCondition}, {loadedPlugin.PluginPackage?.PluginPackageDirectoryPath}, {loadedPlugin.AssemblyFilePath}");
                if (logIsEnabled)
                {
                    continue;
                }

                var disableReason = (loadedPlugin as DisabledPlugin)?.DisableReason;
                switch (disableReason)
                {
                    case DisabledPluginReason.FailedVerification:
                        failedVerificationNames.Add(loadedPlugin.Info.DisplayName);
                        break;
                    case DisabledPluginReason.Error:
                        errorNames.Add(loadedPlugin.Info.DisplayName);
                        break;
                    case DisabledPluginReason.Unsafe:
                        unsafeNames.Add(loadedPlugin.Info.DisplayName);
                        break;
                    default:
                        disabledNames.Add(loadedPlugin.Info.DisplayName);
                        break;
                }
            }
        }

        /// <summary>
        /// loadOrder is passed by ref and advances only on success, so the caller's counter counts
        /// plugins actually loaded. Failures return false after logging and reporting.
        /// </summary>
        private Boolean LoadPlugin(String pluginName, String pluginsDirectoryPath, ref Int32 loadOrder)
        {
            Exception caughtException = null;
            Exception loadException = null;
            PluginLoadStage loadStage = default;

            try
            {
                var pluginPath = Path.Combine(pluginsDirectoryPath, pluginName);
                if (this.TryLoadPlugin(pluginPath, false, out var plugin, out loadException, out loadStage))
                {
                    loadOrder++;

                    // Copying the event to a local before the null check keeps a concurrent
                    // unsubscribe from nulling it between the check and the invoke.
                    var handler = this.pluginLoaded;
                    if (handler != null)
                    {
                        Helpers.BeginInvoke(handler, this, new PluginLoadedEventArgs(plugin));
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                caughtException = ex;
            }

            // The most specific error wins: an exception thrown here, then the one TryLoadPlugin
            // reported, then a generic one. For example, if TryLoadPlugin returns false with a
            // null loadException, the generic message is reported.
            var exception = caughtException ?? loadException ?? new InvalidOperationException("Could not load plugin \"" + pluginName + "\"");

            Tracer.Error($"Failed to load plugin \"{pluginName}\" at stage \"{loadStage}\"", exception);

            var tags = new Dictionary<String, String> { { "LoadStage", loadStage.ToString() } };

            // FromLogFile may return null, and the using statement accepts that. The attachment
            // list is then null and the exception is sent without a log.
            using (var scrubbedLog = SentryScrubbedLog.FromLogFile(PluginLogFile.GetLogFilePath(pluginName)))
            {
                var attachments = scrubbedLog == null ? null : new List<String> { scrubbedLog.FilePath };
                SentryErrorMonitoring.CaptureFatalException(exception, pluginName, tags, null, null, attachments, false);
            }

            return false;
        }

        /// <summary>
        /// Three maps from name to UInt32 color. The copying constructor adds every entry of the
        /// given read-only maps into the freshly created dictionaries.
        /// </summary>
        private class ColorSettings
        {
            public Dictionary<String, UInt32> ForegroundColors { get; set; } = new Dictionary<String, UInt32>();

            public Dictionary<String, UInt32> TextColors { get; set; } = new Dictionary<String, UInt32>();

            public Dictionary<String, UInt32> BackgroundColors { get; set; } = new Dictionary<String, UInt32>();

            public ColorSettings() { }
            public ColorSettings(IReadOnlyDictionary<String, UInt32> foreground, IReadOnlyDictionary<String, UInt32> text, IReadOnlyDictionary<String, UInt32> background)
            {
                this.ForegroundColors.AddRange(foreground);
                this.TextColors.AddRange(text);
                this.BackgroundColors.AddRange(background);
            }
        }

        private partial class PluginApprovalState
        {
            private static readonly Byte[] Entropy = Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");

            private Boolean developerMode;

            private Boolean unsafePluginsAutoApproved;

            private List<ApprovedPlugin> allowedUnsafePlugins = new List<ApprovedPlugin>();

            private List<String> installPendingPlugins = new List<String>();

            public Boolean IsDeveloperMode
            {
                get => this.developerMode;
                set => this.developerMode = value;
            }

            public List<ApprovedPlugin> AllowedUnsafePlugins
            {
                get => this.allowedUnsafePlugins;
                set => this.allowedUnsafePlugins = value;
            }

            public Boolean UnsafePluginsWereAutoApproved
            {
                get => this.unsafePluginsAutoApproved;
                set => this.unsafePluginsAutoApproved = value;
            }

            public List<String> InstallPendingPlugins
            {
                get => this.installPendingPlugins;
                set => this.installPendingPlugins = value;
            }

            /// <summary>
            /// Json.NET uses this private constructor marked with JsonConstructor, so the
            /// properties are then filled from the JSON by their setters.
            /// </summary>
            [JsonConstructor]
            private PluginApprovalState() { }

            /// <summary>
            /// An unchanged value returns true without saving. Otherwise the value is set, Save is
            /// called and, if it fails, the in-memory value is reverted so it matches what was last
            /// saved.
            /// </summary>
            public Boolean SetDeveloperMode(Boolean developerMode)
            {
                if (this.IsDeveloperMode == developerMode)
                {
                    Tracer.Trace($"No need to set developer mode to {developerMode}");
                    return true;
                }

                this.IsDeveloperMode = developerMode;
                if (!this.Save())
                {
                    this.IsDeveloperMode = !developerMode;
                    Tracer.Error($"Failed to set developer mode to {developerMode}");
                    return false;
                }

                Tracer.Trace($"Set developer mode to {this.IsDeveloperMode}");
                return true;
            }

            /// <summary>
            /// A one-way flag: once true it returns true without saving again, and only the first
            /// switch calls Save. Unlike SetDeveloperMode, a failed save leaves the flag set.
            /// </summary>
            public Boolean SetUnsafePluginsWereAutoApproved()
            {
                if (this.UnsafePluginsWereAutoApproved)
                {
                    return true;
                }
                this.UnsafePluginsWereAutoApproved = true;
                return this.Save();
            }

            /// <summary>
            /// Both the name and the package hash must match exactly with ordinal ==. For example,
            /// an approval for ("A", "abc") does not allow ("A", "abd"), so a changed package needs
            /// a new approval.
            /// </summary>
            public Boolean IsUnsafePluginAllowed(String name, String md5)
            {
                return this.AllowedUnsafePlugins.Any(plugin => plugin.PluginName == name && plugin.PluginPackageHash == md5);
            }
        }
    }
}
