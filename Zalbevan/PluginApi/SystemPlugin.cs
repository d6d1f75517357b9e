namespace Zalbevan
{
    using System;

    /// <summary>
    /// A plugin of the system itself (no application of its own). It works through the operating
    /// system's services, which it has from its constructor on: NativeMethods (keys, media,
    /// volume, processes) and NativeGui.
    /// </summary>
    public abstract class SystemPlugin : Plugin
    {
        protected SystemPlugin()
            : base()
        {
        }

        public override Boolean HasNoApplication => true;

        protected INativeMethods NativeMethods => this.NativeApi?.GetNativeMethods() ?? throw new InvalidOperationException($"Plugin {this.Name} has no native API");

        protected INativeGui NativeGui => this.NativeApi?.GetNativeGui() ?? throw new InvalidOperationException($"Plugin {this.Name} has no native API");
    }
}
