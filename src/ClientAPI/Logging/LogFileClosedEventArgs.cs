using System;

namespace NationalInstruments.VeriStand.ClientAPI.Logging
{
    /// <summary>
    /// Immutable payload for a log file closed callback. The session name and path are stored as
    /// the gateway sent them, with no null or format check.
    /// </summary>
    public class LogFileClosedEventArgs : EventArgs
    {
        private readonly string sessionName;
        private readonly string logFilePath;

        /// <summary>Describes the logfile closed event object with the session name and log file path specifed</summary>
        /// <param name = "sessionName">Name of the session logging in progress</param>
        /// <param name = "logFilePath">Path of the log file.</param>
        /// <remarks>This constructor is used internally</remarks>
        internal LogFileClosedEventArgs(string sessionName, string logFilePath)
        {
            this.sessionName = sessionName;
            this.logFilePath = logFilePath;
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

        /// <summary>Log file path.</summary>
        /// <value>The log File Path.</value>
        /// <returns>Log file path.</returns>
        public string LogFilePath
        {
            get
            {
                return this.logFilePath;
            }
        }
    }
}
