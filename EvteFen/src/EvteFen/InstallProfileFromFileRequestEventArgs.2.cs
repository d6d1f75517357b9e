/*
 * Event data for installing an application profile from a file, with the plugins the profile
 * lacks.
 */
using System;
using System.Collections.Generic;

namespace EvteFen
{
    public class InstallProfileFromFileRequestEventArgs : EventArgs
    {
        private readonly List<MissingPluginInfo> _missingPlugins = new List<MissingPluginInfo>();
        private readonly String _fileName;
        private readonly ApplicationProfile _applicationProfile;

        public String FileName => this._fileName;

        public ApplicationProfile ApplicationProfile => this._applicationProfile;

        public List<MissingPluginInfo> MissingPlugins => this._missingPlugins;

        public InstallProfileFromFileRequestEventArgs(String fileName, ApplicationProfile applicationProfile, IEnumerable<MissingPluginInfo> missingPlugins)
        {
            this._fileName = fileName;
            // The missing plugins are copied into this object's own list, so later changes to the
            // source sequence do not show here; a null sequence makes AddRange throw.
            this._missingPlugins.AddRange(missingPlugins);
            this._applicationProfile = applicationProfile;
        }
    }
}
