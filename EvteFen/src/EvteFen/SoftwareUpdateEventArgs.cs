/*
 * Event data for software updates: one type carries the update info when an update is found, the
 * other carries the result code, message and duration when an update ends.
 */
namespace EvteFen {
    using System;

    public class SoftwareUpdateAvailableEventArgs : EventArgs {
        private readonly SoftwareUpdateInfo updateInfo;

        public SoftwareUpdateInfo UpdateInfo => this.updateInfo;

        public SoftwareUpdateAvailableEventArgs(SoftwareUpdateInfo updateInfo) {
            this.updateInfo = updateInfo;
        }
    }

    public class SoftwareUpdateCompletedEventArgs {
        private readonly Int32 errorNumber;
        private readonly String errorMessage;
        private readonly Int32 updateDuration;

        /// <summary>
        /// Success holds only when ErrorNumber is 0; any other value, negative included, counts as
        /// failure.
        /// </summary>
        public Boolean Success => this.ErrorNumber == 0;

        public Int32 ErrorNumber => this.errorNumber;

        public String ErrorMessage => this.errorMessage;

        public Int32 UpdateDuration => this.updateDuration;

        public SoftwareUpdateCompletedEventArgs(Int32 errorNumber, String errorMessage, Int32 updateDuration) {
            this.errorNumber = errorNumber;
            this.errorMessage = errorMessage;
            this.updateDuration = updateDuration;
        }
    }
}
