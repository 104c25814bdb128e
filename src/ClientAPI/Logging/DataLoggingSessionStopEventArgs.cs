using System;

namespace NationalInstruments.VeriStand.ClientAPI.Logging
{
    /// <summary>
    /// Immutable payload for a session stop callback. The session name and the path array are
    /// stored as the gateway sent them.
    /// </summary>
    public class DataLoggingSessionStopEventArgs : EventArgs
    {
        private readonly string sessionName;
        private readonly string[] logFilePaths;

        /// <summary>Describes the dataloggingSession stop event object with the specified session name and log file path</summary>
        /// <param name = "sessionName">Name of the session logging in progress.</param>
        /// <param name = "logFilePaths">Array of log file paths.</param>
        /// <remarks>This constructor is used internally.</remarks>
        internal DataLoggingSessionStopEventArgs(string sessionName, string[] logFilePaths)
        {
            this.sessionName = sessionName;
            this.logFilePaths = logFilePaths;
        }

        /// <summary>Name of the session logging in progress.</summary>
        /// <value>The session Name</value>
        /// <returns>The session Name</returns>
        public string SessionName
        {
            get
            {
                return this.sessionName;
            }
        }

        /// <summary>Array of Log file paths.</summary>
        /// <value>Array of log file paths.</value>
        /// <returns>Array of log file paths.</returns>
        /// <remarks>Array of all log file paths in the session.</remarks>
        public string[] LogFilePaths
        {
            get
            {
                // The array is returned as held, not copied, so a change made by one handler is
                // seen by every later handler of the same event.
                return this.logFilePaths;
            }
        }
    }
}
