/*
 * Carries an immutable percentage and status message describing update progress, set once by the
 * constructor and read through properties, with no range check on the percentage.
 */
using Newtonsoft.Json;
using System.IO.Compression;
using System.Collections.Concurrent;

using System.Security.Cryptography;

namespace EvteFen
{
    public class SoftwareUpdateProgressEventArgs
    {
        private readonly int percentCompleted;
        private readonly string statusMessage;

        public int PercentCompleted => this.percentCompleted;
        public string StatusMessage => this.statusMessage;

        public SoftwareUpdateProgressEventArgs(int percentCompleted, string statusMessage)
        {
            this.percentCompleted = percentCompleted;
            this.statusMessage = statusMessage;
        }
    }
}
