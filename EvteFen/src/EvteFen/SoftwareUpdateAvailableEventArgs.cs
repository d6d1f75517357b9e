/*
 * Event data carrying the details of an available software update, set once in the constructor.
 */
namespace EvteFen
{
    using System;

    public class SoftwareUpdateAvailableEventArgs : EventArgs
    {
        private readonly SoftwareUpdateInfo updateInfo;

        public SoftwareUpdateInfo UpdateInfo => this.updateInfo;

        public SoftwareUpdateAvailableEventArgs(SoftwareUpdateInfo updateInfo) => this.updateInfo = updateInfo;
    }
}
