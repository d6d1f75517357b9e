/*
 * Carries a device state sync request. Besides the request type, device, application, profile and
 * mode held by the base class, it names the workspace and the current touch, encoder and wheel
 * pages.
 */
namespace EvteFen
{
    using System;

    using EvteFen.Devices;

    public class DeviceState20SyncRequestEventArgs : DeviceStateSyncRequestEventArgs
    {
        /// <summary>
        /// Set only by the constructor and exposed through read-only properties, so these names
        /// stay fixed for the life of the event.
        /// </summary>
        private readonly String workspaceName;
        private readonly String touchPageName;
        private readonly String encoderPageName;
        private readonly String wheelPageName;

        public String WorkspaceName => this.workspaceName;

        public String TouchPageName => this.touchPageName;

        public String EncoderPageName => this.encoderPageName;

        public String WheelPageName => this.wheelPageName;

        public DeviceState20SyncRequestEventArgs(String requestType, DeviceType deviceType, String applicationName, String profileName, String modeName, String workspaceName, String touchPageName, String encoderPageName, String wheelPageName)
            : base(requestType, deviceType, applicationName, profileName, modeName)
        {
            this.workspaceName = workspaceName;
            this.touchPageName = touchPageName;
            this.encoderPageName = encoderPageName;
            this.wheelPageName = wheelPageName;
        }
    }
}
