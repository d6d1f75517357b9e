/*
 * Supplies the plugin's client application type, overriding the process-name and bundle-name
 * lookups with fixed empty strings.
 */
namespace Zalbevan.DefaultMacPlugin
{
    using System;

    public class DefaultMacApplication : ClientApplication
    {
        protected override String GetProcessName() => "";

        protected override String GetBundleName() => "";
    }
}
