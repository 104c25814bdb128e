#if !VetinariRestricted
using System;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// Describes an NI VeriStand client API provider
    /// </summary>
    internal interface IClientServer
    {
        /// <summary>
        /// The runtime should initialize the gateway from the provided address
        /// </summary>
        /// <param name="address">string URI of the source gateway. (e.g.  net://localhost:1550)</param>
        void InitializeServer(String address);

        /// <summary>
        /// Create a connection to the gateway
        /// </summary>
        void MakeConnection();

        /// <summary>
        /// Dispose of any network communications
        /// </summary>
        void DisposeChannel();
    }
}
#endif
