/*
 * Runs a plugin whose actions are read from a definition file in its package directory instead of
 * from code. Load registers one dynamic command and one dynamic adjustment. LoadShortcutActions
 * then parses the file, works out which language to use, and pushes the commands, adjustments and
 * a shortcut selector into those two actions. The file watchdog, the host's language-change event
 * and SetCurrentApplicationLanguage (which also saves the choice) all lead back to
 * LoadShortcutActions. CurrentApplicationLanguage holds an explicit choice or null, and null means
 * DefaultApplicationLanguage is used; Unload detaches the handlers and stops watching.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public class VirtualPlugin : Plugin
    {
        public override Boolean IsVirtualPlugin => true;

        public override Boolean HasNoApplication => this.hasNoApplication;

        public override Boolean UsesApplicationApiOnly => this.usesApplicationApiOnly;

        /// <summary>
        /// Watches only the definition file; LoadShortcutActions clears and re-adds it on each
        /// load, and Unload stops it.
        /// </summary>
        private readonly FileSystemWatchdog fileSystemWatchdog = new FileSystemWatchdog();

        /// <summary>
        /// These two dynamic actions are created once and registered in Load; a reload only passes
        /// them new parameters through UpdateParameters.
        /// </summary>
        private readonly VirtualPluginDynamicCommand virtualCommandDynamicAction = new VirtualPluginDynamicCommand();

        private readonly VirtualPluginDynamicAdjustment virtualAdjustmentDynamicAction = new VirtualPluginDynamicAdjustment();

        public const String DefaultLanguageCode = "en-US";

        public const String NoGroupName = "< No group >";

        public const String VirtualCommandName = "VirtualCommand";

        public const String VirtualAdjustmentName = "VirtualAdjustment";

        private readonly Boolean hasNoApplication;

        private readonly Boolean usesApplicationApiOnly;

        public String DefaultApplicationLanguage { get; private set; }

        public String CurrentApplicationLanguage { get; private set; }

        public List<String> SupportedApplicationLanguages { get; } = new List<String>();

        public override Int32 MinAdjustmentQueueLag => 0;

        public VirtualPlugin(String pluginPackageDirectoryPath, PluginLibraryPackageMetadata metadata)
        {
            // Name keeps only the last path segment of the metadata name, while Info.Name keeps
            // the full value; Name is also the key under which the chosen language is read and
            // written.
            this.Name = Path.GetFileName(metadata.Name);
            this.Info.Name = metadata.Name;
            this.PluginPackage.InvokeMethod("SetPluginPackageDirectoryPath", pluginPackageDirectoryPath);
            this.IsUnloadable = true;
            // Both flags come straight from the package metadata and back the HasNoApplication and
            // UsesApplicationApiOnly overrides.
            this.hasNoApplication = !metadata.IsApplicationPlugin;
            this.usesApplicationApiOnly = metadata.IsUniversalPlugin;
            this.SupportedDevices = metadata.GetSupportedDevices();
            Tracer.Trace($"Virtual Service: Creating virtual plugin {this.Name} using path {pluginPackageDirectoryPath}.");
        }

        protected override void LoadConfiguration()
        {
        }

        protected override void LoadConfiguration2()
        {
        }

        public override void Load()
        {
            // The saved language must be read before LoadShortcutActions, which checks it against
            // the file's languages and may reset it to null.
            this.CurrentApplicationLanguage = VirtualPluginApplicationLanguage.ReadLanguage(this.Name);

            this.AddDynamicAction(this.virtualCommandDynamicAction);
            this.AddDynamicAction(this.virtualAdjustmentDynamicAction);

            this.LoadShortcutActions();

            this.fileSystemWatchdog.FileChanged += this.OnFileChanged;
            this.Localization.ZalbevanLanguageChanged += this.OnZalbevanLanguageChanged;
        }

        public override void Unload()
        {
            // Handlers are detached and watching stops, so after Unload neither a file edit nor a
            // language change reloads the actions.
            this.Localization.ZalbevanLanguageChanged -= this.OnZalbevanLanguageChanged;
            this.fileSystemWatchdog.StopWatching();
            this.fileSystemWatchdog.FileChanged -= this.OnFileChanged;
        }

        private void OnFileChanged(Object sender, FileSystemWatchdogEventArgs e)
        {
            Tracer.Trace("Virtual Service: Detected reloading of " + this.Name + ".");
            this.LoadShortcutActions();
        }

        private void OnZalbevanLanguageChanged(Object sender, LanguageChangedEventArgs e)
        {
            // The host language only matters when no explicit language is set, because it decides
            // DefaultApplicationLanguage; with an explicit choice, the loaded shortcuts stay as
            // they are.
            if (this.CurrentApplicationLanguage == null)
            {
                this.LoadShortcutActions();
            }
        }

        private void LoadShortcutActions()
        {
            // Watching stops before the reload and restarts after it, so later edits to the file
            // are noticed even when this load fails.
            this.fileSystemWatchdog.StopWatching();

            // Clear any previously added files from the watchdog.
            this.fileSystemWatchdog.RemoveAllFiles();
            if (VirtualPluginActionCollection.TryLoadFromPluginPackageDirectory(this.PluginPackage.PluginPackageDirectoryPath, out var virtualPluginActionCollection))
            {
                // Collect all supported languages and remove any possible duplicates.
                this.SupportedApplicationLanguages.Clear();
                // A leading "*" marks a code as the secondary operating system's variant, and
                // stripping it merges both variants into one entry. For example, "en-US", "*de-DE"
                // and "de-DE" give ["en-US", "de-DE"].
                foreach (var supportedLanguage in virtualPluginActionCollection.Languages)
                {
                    var language = supportedLanguage.StartsWith("*") ? supportedLanguage.Substring(1) : supportedLanguage;
                    if (!this.SupportedApplicationLanguages.ContainsNoCase(language))
                    {
                        this.SupportedApplicationLanguages.Add(language);
                    }
                }
                // A saved language that the file no longer offers is dropped in memory so the
                // default applies; a null language stays null either way.
                if (!this.SupportedApplicationLanguages.ContainsNoCase(this.CurrentApplicationLanguage))
                {
                    this.CurrentApplicationLanguage = null;
                }
                // The default follows the host language when the file supports it, and otherwise
                // is "en-US". For example, with host "fr-FR" and languages ["en-US", "de-DE"], the
                // default is "en-US".
                this.DefaultApplicationLanguage = this.SupportedApplicationLanguages.ContainsNoCase(this.Localization.ZalbevanLanguage)
                    ? this.Localization.ZalbevanLanguage
                    : VirtualPlugin.DefaultLanguageCode;

                // The cast uses as, so a client that is not a VirtualPluginApplication passes null
                // to both dynamic actions.
                var virtualPluginApplication = this.ClientApplication as VirtualPluginApplication;
                var virtualPluginShortcutSelector = new VirtualPluginShortcutSelector(virtualPluginActionCollection, this.CurrentApplicationLanguage ?? this.DefaultApplicationLanguage);
                // The lifted comparison is false when the list is null or empty, and then that
                // dynamic action is not updated by this load.
                if (virtualPluginActionCollection.Commands?.Count > 0)
                {
                    this.virtualCommandDynamicAction.UpdateParameters(virtualPluginApplication, virtualPluginActionCollection.Commands, virtualPluginShortcutSelector);
                }
                if (virtualPluginActionCollection.Adjustments?.Count > 0)
                {
                    this.virtualAdjustmentDynamicAction.UpdateParameters(virtualPluginApplication, virtualPluginActionCollection.Adjustments, virtualPluginShortcutSelector);
                }
            }

            // Only the definition file is watched, and it is re-added on each load, failed or not.
            var filePath = VirtualPluginActionCollection.GetFilePath(this.PluginPackage.PluginPackageDirectoryPath);
            this.fileSystemWatchdog.AddFile(filePath, null);
            this.fileSystemWatchdog.StartWatching();
        }

        public Boolean SetCurrentApplicationLanguage(String languageCode)
        {
            // An empty code is treated like null, meaning no explicit choice, so the reload uses
            // the default language.
            if (String.IsNullOrEmpty(languageCode))
            {
                languageCode = null;
            }
            // Codes are checked against the list built in LoadShortcutActions; a rejected code
            // saves nothing, reloads nothing and returns false.
            if (languageCode == null || this.SupportedApplicationLanguages.ContainsNoCase(languageCode))
            {
                this.CurrentApplicationLanguage = languageCode;
                // The choice is saved under Name before the reload, which lets Load read it back
                // on a later start.
                VirtualPluginApplicationLanguage.WriteLanguage(this.Name, languageCode);
                this.LoadShortcutActions();
                return true;
            }
            return false;
        }
    }
}
