/*
 * Reports installation progress for a plugin and operation. ProgressPercentage is stored
 * unchecked, so nothing here keeps it within 0 to 100.
 */
using System;

namespace EvteFen
{
    public class PluginInstallerInstallationProgressEventArgs
        : PluginInstallerEventArgs
    {
        private readonly Int32 _progressPercentage;

        public Int32 ProgressPercentage => this._progressPercentage;

        public PluginInstallerInstallationProgressEventArgs(String clientId, String packageName, String pluginName, PluginInstallationOperation operation, Int32 progressPercentage)
            : base(clientId, packageName, pluginName, operation)
        {
            this._progressPercentage = progressPercentage;
        }
    }
}
