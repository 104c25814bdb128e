/*
 * Wraps the VeriStand error-providing service. InitializeServer selects the "ErrorProvidingServer"
 * endpoint, and each of the two operations connects, forwards its arguments to _proxy and returns
 * the server's Error. If a call throws, the channel is disposed and the exception is rethrown.
 */
using System;
using System.ServiceModel;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// A class communicating with the error providing server.
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false)]
    internal class ClientErrorProvidingServer : ServiceClient<Contracts.IErrorProvidingServices>, Contracts.IErrorProvidingServices, IClientServer
    {
        public void InitializeServer(string address)
        {
            InitializeChannel("ErrorProvidingServer", address, Contracts.ServerServiceLocation.VeriStandServer);
        }

        #region Public functions

        /// <summary>
        /// Sends the error-set JSON strings and gets back channel names and channel values as two
        /// separate out arrays.
        /// </summary>
        public Error GetChannelNamesAndValuesFromErrors(string[] errorSetJSONs, out string[] channelNames,
            out double[] channelValues)
        {
            try
            {
                MakeConnection();
                return (_proxy.GetChannelNamesAndValuesFromErrors(errorSetJSONs, out channelNames, out channelValues));
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// The directory list and both flags are forwarded unchanged, so merging with or replacing
        /// existing providers is decided by the server.
        /// </summary>
        public Error LoadErrorProviders(string[] directoriesToLoadFrom, bool loadFromDefaultLocation,
            bool keepExistingErrorProviders)
        {
            try
            {
                MakeConnection();
                return (_proxy.LoadErrorProviders(directoriesToLoadFrom, loadFromDefaultLocation,
                    keepExistingErrorProviders));
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }
        #endregion
    }
}
