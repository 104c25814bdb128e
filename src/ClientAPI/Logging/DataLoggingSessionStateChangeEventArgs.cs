using System;

namespace NationalInstruments.VeriStand.ClientAPI.Logging
{
    /// <summary>
    /// Immutable payload for a session state change callback. Both values are fixed at construction
    /// and exposed read-only.
    /// </summary>
    public class DataLoggingSessionStateChangeEventArgs : EventArgs
    {
        private readonly string sessionName;
        /// <summary>
        /// Holds the gateway's integer cast to the enum without a range check, so State can be a
        /// value that has no named member.
        /// </summary>
        private readonly DataLoggingSessionState state;

        /// <summary>Describes the Dataloggingsession state change event object for the specified session name.</summary>
        /// <param name = "sessionName">Session name.</param>
        /// <param name = "state">State value.</param>
        /// <remarks>This constructor is used internally.</remarks>
        internal DataLoggingSessionStateChangeEventArgs(string sessionName, DataLoggingSessionState state)
        {
            this.sessionName = sessionName;
            this.state = state;
        }

        /// <summary>Name of the session logging in progress.</summary>
        /// <value>Session name</value>
        /// <returns>The session name</returns>
        public string SessionName
        {
            get
            {
                return this.sessionName;
            }
        }

        /// <summary>Current state of logging session.</summary>
        /// <value>The state of the logging session.</value>
        /// <returns>The state of the logging session.</returns>
        /// <remarks>Current state of logging session.</remarks>
        public DataLoggingSessionState State
        {
            get
            {
                return this.state;
            }
        }
    }
}
