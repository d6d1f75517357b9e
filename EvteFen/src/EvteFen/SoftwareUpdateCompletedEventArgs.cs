/*
 * Result data for a finished software update: an error number, an error message and a duration.
 * Success means an error number of zero. Unlike the other event data classes, it does not derive
 * from EventArgs.
 */
namespace EvteFen
{
    using System;

    public class SoftwareUpdateCompletedEventArgs
    {
        private readonly Int32 errorNumber;
        private readonly String errorMessage;
        private readonly Int32 updateDuration;

        public Boolean Success => (this.ErrorNumber == 0);

        public Int32 ErrorNumber => this.errorNumber;

        public String ErrorMessage => this.errorMessage;

        public Int32 UpdateDuration => this.updateDuration;

        public SoftwareUpdateCompletedEventArgs(Int32 errorNumber, String errorMessage, Int32 updateDuration)
        {
            this.errorNumber = errorNumber;
            this.errorMessage = errorMessage;
            this.updateDuration = updateDuration;
        }
    }
}
