/*
 * Declares a ClientApplication that gives its base class empty process and bundle names.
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
