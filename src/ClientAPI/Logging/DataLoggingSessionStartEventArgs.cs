using System;

namespace NationalInstruments.VeriStand.ClientAPI.Logging
{
    /// <summary>
    /// Immutable payload for a session start callback. The name is stored as the gateway passed it,
    /// without a null check, and cannot be changed afterwards.
    /// </summary>
    public class DataLoggingSessionStartEventArgs : EventArgs
    {
        private readonly string sessionName;

        /// <summary>Describes the dataloggingSession start event object with the following session name</summary>
        /// <param name = "sessionName">Name of the session logging in progress.</param>
        /// <remarks>This constructor is used internally.</remarks>
        internal DataLoggingSessionStartEventArgs(string sessionName)
        {
            this.sessionName = sessionName;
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
    }
}
