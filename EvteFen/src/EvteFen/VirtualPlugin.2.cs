/*
 * Hosts a plugin defined by an action collection file in its package directory rather than by
 * compiled actions. Load registers one dynamic command and one dynamic adjustment controller, then
 * LoadShortcutActions reads the collection and pushes its commands and adjustments, with shortcuts
 * picked for one language, into those controllers. The language is either the user's saved choice
 * or a default derived from the host language, and a file watchdog and language-change event
 * trigger reloads. SetCurrentApplicationLanguage stores a new choice through
 * VirtualPluginApplicationLanguage and reloads.
 */
namespace EvteFen
{
    using Zalbevan;
    using System;
    using System.Collections.Generic;
    using System.IO;

    //#############################################################################################
    //#############################################################################################
    //#############################################################################################
    // VirtualPlugin
    //#############################################################################################
    //#############################################################################################
    //#############################################################################################

    public class VirtualPlugin : Plugin
    {
        //##################################################################################################################
        //##################################################################################################################
        //##################################################################################################################

        public override Boolean IsRemotePlugin => false;

        /// <summary>
        /// Used as the default when the host language is not among the collection's languages,
        /// whether or not the collection lists it.
        /// </summary>
        public const String DefaultLanguageCode = "en-US";
        public const String NoGroupName = "< No group >";

        public const String VirtualCommandName = "VirtualCommand";
        public const String VirtualAdjustmentName = "VirtualAdjustment";

        /// <summary>
        /// Both flags come from the package metadata in the constructor and do not change
        /// afterwards.
        /// </summary>
        public override Boolean HasNoApplication => m_hasNoApplication;

        public override Boolean UsesApplicationApiOnly => m_usesApplicationApiOnly;

        /// <summary>
        /// Watches only the action collection file; LoadShortcutActions re-adds it each time it
        /// loads.
        /// </summary>
        private readonly FileSystemWatchdog m_fileSystemWatchdog = new FileSystemWatchdog();

        //##################################################################################################################
        //##################################################################################################################
        //##################################################################################################################

        /// <summary>
        /// The language code of the default application language, e.g. "en-US".
        /// </summary>
        public String DefaultApplicationLanguage { get; private set; }

        /// <summary>
        /// The language code of the selected application language, e.g. "en-US".
        /// </summary>
        public String CurrentApplicationLanguage { get; private set; }

        /// <summary>
        /// The language codes of all application languages supported by this plugin as read from its action collection, e.g. "en-US".
        /// </summary>
        public List<String> SupportedApplicationLanguages { get; } = new List<String>();

        private readonly Boolean m_hasNoApplication;
        private readonly Boolean m_usesApplicationApiOnly;

        /// <summary>
        /// Both controllers are created with the plugin and registered in Load, and every reload
        /// updates the same instances.
        /// </summary>
        private readonly CommandController m_virtualCommand = new CommandController();
        private readonly AdjustmentController m_virtualAdjustment = new AdjustmentController();

        //#############################################################################################
        // PROPERTIES
        //#############################################################################################

        public override Int32 MinAdjustmentQueueLag => 0;

        //#############################################################################################
        // CONSTRUCTORS
        //#############################################################################################

        //#############################################
        // constructor
        //#############################################

        public VirtualPlugin(String pluginPackageDirectoryPath, PluginLibraryPackageMetadata metadata)
        {
            // Keeps only the last path segment of the metadata name as the plugin name, which is
            // also the key for the saved language.
            this.Name = Path.GetFileName(metadata.Name);
            this.Info.Name = metadata.Name;
            this.SupportedDevices = metadata.GetSupportedDevices();
            this.PluginPackage.InvokeMethod("CreateDefaultPluginPackageFile", pluginPackageDirectoryPath);
            this.IsUnloadable = true;
            // A plugin without the application flag reports that it has no application.
            this.m_hasNoApplication = !metadata.IsApplicationPlugin;
            this.m_usesApplicationApiOnly = metadata.IsUniversalPlugin;
            Tracer.Trace($"Loaded plugin \"{this.Name}\" from package at \"{pluginPackageDirectoryPath}\"");
        }

        //#############################################
        // LoadConfiguration
        //#############################################

        protected override void LoadConfiguration()
        {
        }

        //#############################################
        // LoadConfiguration2
        //#############################################

        protected override void LoadConfiguration2()
        {
        }

        //#############################################################################################
        // METHODS
        //#############################################################################################

        //#############################################
        // Load
        //#############################################

        public override void Load()
        {
            // The saved language is read before the first load so the shortcut selector can use
            // it; null means none was saved.
            this.CurrentApplicationLanguage = VirtualPluginApplicationLanguage.ReadLanguage(this.Name);
            // Controllers are registered before LoadShortcutActions so the parameters it sets
            // belong to registered actions.
            this.AddDynamicAction(this.m_virtualCommand);
            this.AddDynamicAction(this.m_virtualAdjustment);
            this.LoadShortcutActions();
            this.m_fileSystemWatchdog.FileChanged += this.OnFileChanged;
            // Handlers are attached after the first load, so the initial load is not repeated by
            // an event.
            this.Localization.ZalbevanLanguageChanged += this.OnZalbevanLanguageChanged;
        }

        //#############################################
        // Unload
        //#############################################

        public override void Unload()
        {
            this.Localization.ZalbevanLanguageChanged -= this.OnZalbevanLanguageChanged;
            this.m_fileSystemWatchdog.FileChanged -= this.OnFileChanged;
            // Watching stops after the handler is removed so no reload starts during unload.
            this.m_fileSystemWatchdog.StopWatching();
        }

        //#############################################
        // OnFileChanged
        //#############################################

        private void OnFileChanged(Object sender, FileSystemWatchdogEventArgs e)
        {
            Tracer.Trace("Configuration file of plugin \"" + this.Name + "\" changed");
            this.LoadShortcutActions();
        }

        //#############################################
        // OnZalbevanLanguageChanged
        //#############################################

        private void OnZalbevanLanguageChanged(Object sender, LanguageChangedEventArgs e)
        {
            // Only a plugin following the default language reacts, since the default is derived
            // from the host language while an explicit choice stays fixed.
            if (this.CurrentApplicationLanguage == null)
            {
                this.LoadShortcutActions();
            }
        }

        //#############################################
        // LoadShortcutActions
        //#############################################

        private void LoadShortcutActions()
        {
            // Watching stops and the file list is emptied before loading, so a reload never adds
            // the same file twice; the file is watched again whether or not loading succeeds.
            this.m_fileSystemWatchdog.StopWatching();
            this.m_fileSystemWatchdog.RemoveAllFiles();
            // On a failed load, languages, parameters and shortcuts from the previous load are
            // left as they were.
            if (VirtualPluginActionCollection.TryLoadFromPluginPackageDirectory(this.PluginPackage.PluginPackageDirectoryPath, out VirtualPluginActionCollection actionCollection))
            {
                this.SupportedApplicationLanguages.Clear();
                foreach (String languageCode in actionCollection.Languages)
                {
                    // A leading '<' is dropped from a language code, e.g. "<en-US" becomes
                    // "en-US".
                    String strippedLanguageCode = languageCode.StartsWith('<') ? languageCode.Substring(1, languageCode.Length - 1) : languageCode;
                    // Duplicates are compared without regard to case, so "en-us" and "en-US" yield
                    // one entry.
                    if (!this.SupportedApplicationLanguages.ContainsNoCase(strippedLanguageCode))
                    {
                        this.SupportedApplicationLanguages.Add(strippedLanguageCode);
                    }
                }
                // A saved language that the collection no longer lists is dropped for this
                // session, so the default applies.
                if (!this.SupportedApplicationLanguages.ContainsNoCase(this.CurrentApplicationLanguage))
                {
                    this.CurrentApplicationLanguage = null;
                }
                this.DefaultApplicationLanguage = this.SupportedApplicationLanguages.ContainsNoCase(this.Localization.ZalbevanLanguage) ? this.Localization.ZalbevanLanguage : DefaultLanguageCode;
                VirtualPluginApplication clientApplication = this.ClientApplication as VirtualPluginApplication;
                // The selector gets the explicit language if set, otherwise the default.
                VirtualPluginShortcutSelector shortcutSelector = new VirtualPluginShortcutSelector(actionCollection, this.CurrentApplicationLanguage ?? this.DefaultApplicationLanguage);
                // A controller is updated only when its list has entries, so an empty or missing
                // list leaves that controller with its previous parameters.
                if (actionCollection.Commands?.Count > 0)
                {
                    // UpdateParameters throws if the client application is not a
                    // VirtualPluginApplication, since the cast above then gives null.
                    this.m_virtualCommand.UpdateParameters(clientApplication, actionCollection.Commands, shortcutSelector);
                }
                if (actionCollection.Adjustments?.Count > 0)
                {
                    this.m_virtualAdjustment.UpdateParameters(clientApplication, actionCollection.Adjustments, shortcutSelector);
                }
            }
            // The file path is computed even when loading failed, so a later fix to the file still
            // triggers a reload.
            String filePath = VirtualPluginActionCollection.GetFilePath(this.PluginPackage.PluginPackageDirectoryPath);
            // Watching restarts only after the shortcuts are applied, so a change event cannot
            // interleave with a half-built parameter set; it restarts after a failed load too.
            this.m_fileSystemWatchdog.AddFile(filePath);
            this.m_fileSystemWatchdog.StartWatching();
        }

        //#############################################
        // SetCurrentApplicationLanguage
        //#############################################

        public Boolean SetCurrentApplicationLanguage(String languageCode)
        {
            if (String.IsNullOrEmpty(languageCode))
            {
                // An empty code is treated like null, meaning the default language is followed
                // again.
                languageCode = null;
            }
            // An unsupported code returns false without changing anything.
            if ((languageCode == null) || this.SupportedApplicationLanguages.ContainsNoCase(languageCode))
            {
                // The property is set before the write, so it keeps the new value even if the
                // write fails and false is returned.
                this.CurrentApplicationLanguage = languageCode;
                if (VirtualPluginApplicationLanguage.WriteLanguage(this.Name, languageCode))
                {
                    // Reloads only after the choice is saved, so the new language also survives a
                    // restart.
                    this.LoadShortcutActions();
                    return true;
                }
            }
            return false;
        }

        //##################################################################################################################
        //##################################################################################################################
        //##################################################################################################################
    }
}
