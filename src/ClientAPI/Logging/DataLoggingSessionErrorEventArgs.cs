using System;

namespace NationalInstruments.VeriStand.ClientAPI.Logging
{
    /// <summary>
    /// Immutable payload for a session error callback. Both values are stored exactly as the
    /// gateway callback passed them, without a null check, and are exposed read-only.
    /// </summary>
    public class DataLoggingSessionErrorEventArgs : EventArgs
    {
        private readonly string sessionName;
        private readonly Error error;

        /// <summary>Describes the dataloggingSession Error event object with the session name specifed</summary>
        /// <param name = "sessionName">Name of the session logging in progress</param>
        /// <param name = "error">Error message</param>
        /// <remarks>This constructor is used internally</remarks>
        internal DataLoggingSessionErrorEventArgs(string sessionName, Error error)
        {
            this.sessionName = sessionName;
            this.error = error;
        }

        /// <summary>Name of the session logging in progress</summary>
        /// <value>Session name</value>
        /// <returns>The session name</returns>
        public string SessionName
        {
            get
            {
                return this.sessionName;
            }
        }

        /// <summary>Error</summary>
        /// <value>The error message.</value>
        public Error Error
        {
            get
            {
                return this.error;
            }
        }
    }
}
