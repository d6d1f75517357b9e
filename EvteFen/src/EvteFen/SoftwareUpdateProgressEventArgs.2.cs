/*
 * Immutable progress report that holds a completion percentage and a status message, both set once
 * by the constructor.
 */
namespace EvteFen
{
    using System;

    public class SoftwareUpdateProgressEventArgs
    {
        readonly Int32 _percentCompleted;

        readonly String _statusMessage;

        public Int32 PercentCompleted => this._percentCompleted;

        public String StatusMessage => this._statusMessage;

        /// <summary>
        /// Values are stored as given, with no range or null check.
        /// </summary>
        public SoftwareUpdateProgressEventArgs(Int32 percentCompleted, String statusMessage)
        {
            this._percentCompleted = percentCompleted;
            this._statusMessage = statusMessage;
        }
    }
}
