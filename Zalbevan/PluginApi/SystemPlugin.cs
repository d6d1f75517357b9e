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

        /// <summary>
        /// The service that runs the plugin (given to system plugins when they are initialised).
        /// </summary>
        protected Object Service { get; private set; }

        // Called by the service through reflection, before the plugin loads.
        private void Initialize(Object service, INativeApi nativeApi)
        {
            this.Service = service;
            if (this.ClientApplication == null)
            {
                this.InternalLoad(null, nativeApi);
            }
        }
    }
}
