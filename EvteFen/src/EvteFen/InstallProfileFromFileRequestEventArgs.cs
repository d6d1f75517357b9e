namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    // Argument of a event handler that is invoked when a profile installation from a profile file
    // is requested by the service.
    public class InstallProfileFromFileRequestEventArgs : EventArgs
    {
        // The profile file name including the absolute path
        private readonly String _fileName;

        // The application profile that has been read from the profile file
        private readonly ApplicationProfile _applicationProfile;

        // The profile file name including the absolute path
        public String FileName => _fileName;

        // The application profile that has been read from the profile file
        public ApplicationProfile ApplicationProfile => _applicationProfile;

        // List of plugin that are missing and must be installed for the profile to work
        public List<MissingPluginInfo> MissingPlugins => _missingPlugins;

        /// <summary>
        /// Declared with an initializer, so the list exists before the constructor body adds to it.
        /// </summary>
        private readonly List<MissingPluginInfo> _missingPlugins = new List<MissingPluginInfo>();

        public InstallProfileFromFileRequestEventArgs(String fileName, ApplicationProfile applicationProfile, IEnumerable<MissingPluginInfo> missingPlugins)
        {
            _fileName = fileName;
            _applicationProfile = applicationProfile;
            // missingPlugins must not be null; AddRange throws on null. The items are copied, so
            // later changes to the source do not show here.
            MissingPlugins.AddRange(missingPlugins);
        }
    }
}
