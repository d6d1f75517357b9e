/*
 * Immutable event data for a developer-mode change, holding the new mode state and whether plugins
 * were reloaded, both fixed at construction.
 */
namespace EvteFen
{
    using System;

    public class DeveloperModeChangedEventArgs : EventArgs
    {
        private readonly bool _isDeveloperMode;
        private readonly bool _arePluginsReloaded;
        public bool IsDeveloperMode => this._isDeveloperMode;
        public bool ArePluginsReloaded => this._arePluginsReloaded;

        public DeveloperModeChangedEventArgs(bool isDeveloperMode, bool arePluginsReloaded)
        {
            this._isDeveloperMode = isDeveloperMode;
            this._arePluginsReloaded = arePluginsReloaded;
        }
    }
}
