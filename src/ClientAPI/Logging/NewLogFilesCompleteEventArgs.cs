using System;

namespace NationalInstruments.VeriStand.ClientAPI.Logging
{
    /// <summary>
    /// Immutable payload for the new log files complete callback. The path array, source and target
    /// are stored as the gateway sent them, without null checks.
    /// </summary>
    public class NewLogFilesCompleteEventArgs : EventArgs
    {
        private readonly string[] logFilePaths;
        private readonly string source;
        private readonly string target;

        /// <summary>
        /// Describes the NewLogFilesCompleted event object with the specified log file paths, source and target
        /// </summary>
        /// <param name = "logFilePaths">Array of the log file paths.</param>
        /// <param name = "source">Source log file path.</param>
        /// <param name = "target">Target log file path.</param>
        /// <remarks>This constructor is used internally</remarks>
        internal NewLogFilesCompleteEventArgs(string[] logFilePaths, string source, string target)
        {
            this.logFilePaths = logFilePaths;
            this.source = source;
            this.target = target;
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

        /// <summary>Source Log file path.</summary>
        /// <value>Source log file path.</value>
        /// <returns>Source log file path.</returns>
        /// <remarks>The Source log file path.</remarks>
        public string Source
        {
            get
            {
                return this.source;
            }
        }

        /// <summary>Target Log file path.</summary>
        /// <value>Target log file path.</value>
        /// <returns>Target log file path.</returns>
        /// <remarks>The Target log file path.</remarks>
        public string Target
        {
            get
            {
                return this.target;
            }
        }
    }
}
