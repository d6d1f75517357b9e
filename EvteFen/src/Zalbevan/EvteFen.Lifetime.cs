namespace Zalbevan
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// The members of the service that its callers use but neither composition root wrote: the
    /// asynchronous stop requested by the control bus, the core channel and the session end, and the
    /// settings section the service's components write to.
    /// </summary>
    public sealed partial class EvteFen
    {
        /// <summary>
        /// The settings section that the service's components write their settings to; the screen
        /// saver manager reads the same values back from the manager section.
        /// </summary>
        public String SettingsFilename => Constants.ManagerSection;

        /// <summary>The directory, in a folder of plugin packages, that holds the service's own package (read from the instance, as its callers do).</summary>
        public String EvteFenPluginsPackageDirectoryName => "EvteFen";

        /// <summary>
        /// Raised once a stop requested with <see cref="StopAsync"/> has finished, so that the process
        /// that hosts the service can dispose it and exit.
        /// </summary>
        public event EventHandler Stopped;

        /// <summary>
        /// Stops the service on a background task. The callers (a control-bus or core-channel request
        /// handler, the session-end handler) return at once, before the stop has finished; the host
        /// learns of the end through <see cref="Stopped"/>.
        /// </summary>
        public Task StopAsync()
        {
            Tracer.Trace("EvteFen.StopAsync()");
            return Task.Run(() =>
            {
                try
                {
                    this.Stop();
                }
                catch (Exception ex)
                {
                    Tracer.Error(ex, "EvteFen.StopAsync(): failed to stop the service");
                }

                this.Stopped?.Invoke(this, EventArgs.Empty);
            });
        }
    }
}
