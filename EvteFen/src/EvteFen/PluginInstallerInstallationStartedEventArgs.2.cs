/*
 * Signals that an install operation has begun; it adds no data beyond the shared client, package,
 * plugin and operation fields.
 */
using System;

namespace EvteFen
{
    public class PluginInstallerInstallationStartedEventArgs
        : PluginInstallerEventArgs
    {
        public PluginInstallerInstallationStartedEventArgs(String clientId, String packageName, String pluginName, PluginInstallationOperation operation)
            : base(clientId, packageName, pluginName, operation)
        {
        }
    }
}
