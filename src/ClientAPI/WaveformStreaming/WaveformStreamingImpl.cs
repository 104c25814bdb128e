using NationalInstruments.VeriStand.Contracts.WaveformStreaming;
using System;
using NationalInstruments.VeriStand.Contracts;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace NationalInstruments.VeriStand.ClientAPI.WaveformStreaming
{
    /// <summary>
    /// The implementaion of the IWaveformStreaming interface.
    /// </summary>
    class WaveformStreamingImpl : IWaveformStreaming
    {
        /// <summary>
        /// Constructor used to initialize this implementation to use the gateway running at the given address.
        /// </summary>
        /// <param name="gatewayIPAddress">The IP address running the gateway to connect to</param>
        internal WaveformStreamingImpl(String gatewayIPAddress)
        {
            try
            {
                // Unlike the methods below, the constructor lets the exception escape to the
                // caller.
                _server = ClientServerManager<ClientWaveformStreamingServer>.TheInstance.GetClientServer(gatewayIPAddress);
            }
            catch (Exception)
            {
                if (_server != null)
                {
                    _server.DisposeChannel();
                }
                throw;
            }
        }

        /// <summary>
        /// Starts streaming waveform values associated with the specification.  Stream registration begins if it has not already started.
        /// </summary>
        /// <param name="waveformStreamSpecifications">VeriStand waveform stream specification objects</param>
        /// <returns>VeriStand error object</returns>
        public Error StartStreamingWaveforms(WaveformStreamSpecification[] waveformStreamSpecifications)
        {
            try
            {
                // A null element throws ArgumentNullException. A null array throws from the
                // foreach. Both are returned as an Error. An empty array passes and is sent to the
                // gateway.
                CheckNullSpecification(waveformStreamSpecifications);
                using (MemoryStream buffer = new MemoryStream())
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Serialize(buffer, waveformStreamSpecifications);
                    return _server.StartWaveformStreams(buffer.ToArray());
                }
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Stops streaming waveform values associated with the VeriStand waveform specification
        /// </summary>
        /// <param name="waveformStreamSpecifications">VeriStand waveform stream specification objects</param>
        /// <returns>VeriStand error object</returns>
        public Error StopStreamingWaveforms(WaveformStreamSpecification[] waveformStreamSpecifications)
        {
            try
            {
                CheckNullSpecification(waveformStreamSpecifications);
                using (MemoryStream buffer = new MemoryStream())
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Serialize(buffer, waveformStreamSpecifications);
                    return _server.StopWaveformStreams(buffer.ToArray());
                }
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Adds registrations for a list of double (DBL) streaming waveform objects and registers the target VeriStand Gateway to forward stream data.
        /// </summary>
        /// <param name="waveformStreamSpecifications">VeriStand waveform stream specification objects</param>
        /// <param name="eventHandler">An event handler to handle stream data</param>
        /// <returns>VeriStand Error</returns>
        public Error RegisterForDBLWaveformData(WaveformStreamSpecification[] waveformStreamSpecifications, EventHandler<WaveformDataDBLEventArgs> eventHandler)
        {
            try
            {
                CheckNullSpecification(waveformStreamSpecifications);
                // The null-element check runs here because the server's registration paths would
                // otherwise use a null spec as a dictionary key.
                return _server.RegisterForDBLWaveformData(waveformStreamSpecifications, eventHandler);
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Unregisters from a list of double (DBL) streaming waveform objects and unregisters the target VeriStand Gateway from forwarding streams that are no longer needed.
        /// </summary>
        /// <param name="waveformStreamSpecifications">VeriStand waveform stream specification objects</param>
        /// <param name="eventHandler">The event handler that was added to RegisterForDBLWaveformData</param>
        /// <returns>VeriStand Error</returns>
        public Error UnregisterForDBLWaveformData(WaveformStreamSpecification[] waveformStreamSpecifications, EventHandler<WaveformDataDBLEventArgs> eventHandler)
        {
            try
            {
                CheckNullSpecification(waveformStreamSpecifications);
                return _server.UnregisterForDBLWaveformData(waveformStreamSpecifications, eventHandler);
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Adds registrations for a list of Complex Double (CDB) streaming waveform objects and registers the target VeriStand Gateway to forward stream data.
        /// </summary>
        /// <param name="waveformStreamSpecifications">VeriStand waveform stream specification objects</param>
        /// <param name="eventHandler">An event handler to handle stream data</param>
        /// <returns>VeriStand Error</returns>
        public Error RegisterForCDBWaveformData(WaveformStreamSpecification[] waveformStreamSpecifications, EventHandler<WaveformDataCDBEventArgs> eventHandler)
        {
            try
            {
                CheckNullSpecification(waveformStreamSpecifications);
                return _server.RegisterForCDBWaveformData(waveformStreamSpecifications, eventHandler);
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Unregisters from a list of Complex Double (CDB) streaming waveform objects and unregisters the target VeriStand Gateway from forwarding streams that are no longer needed.
        /// </summary>
        /// <param name="waveformStreamSpecifications">VeriStand waveform stream specification objects</param>
        /// <param name="eventHandler">The event handler that was added to RegisterForCDBWaveformData</param>
        /// <returns>VeriStand Error</returns>
        public Error UnregisterForCDBWaveformData(WaveformStreamSpecification[] waveformStreamSpecifications, EventHandler<WaveformDataCDBEventArgs> eventHandler)
        {
            try
            {
                CheckNullSpecification(waveformStreamSpecifications);
                return _server.UnregisterForCDBWaveformData(waveformStreamSpecifications, eventHandler);
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Returns an array of dt values corresponding to a given waveform path array.
        /// </summary>
        /// <param name="waveformPaths">VeriStand waveform paths</param>
        /// <param name="dtValues">An array of waveform dt values corresponding to the given VeriStand waveform paths</param>
        /// <returns>VeriStand Error</returns>
        public Error GetWaveformDtValues(String[] waveformPaths, out double[] dtValues)
        {
            // Runs outside the try, so a null waveformPaths throws instead of returning an Error.
            // The out value starts as zeros, one slot per path, and the gateway call replaces it.
            dtValues = new double[waveformPaths.GetLength(0)];
            try
            {
                return _server.GetWaveformDtValues(waveformPaths, out dtValues);
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Checks if waveformStreamSpecifications contains a null object reference
        /// </summary>
        /// <param name="waveformStreamSpecifications">VeriStand waveform stream specification objects</param>
        private void CheckNullSpecification(WaveformStreamSpecification[] waveformStreamSpecifications)
        {
            // Checks the whole array before anything is serialized or sent, so one null element
            // rejects the entire call.
            foreach (var streamSpec in waveformStreamSpecifications)
            {
                if (streamSpec == null)
                {
                    throw new ArgumentNullException("waveformStreamSpecifications");
                }
            }
        }

        /// <summary>
        /// Represents a client view of the waveform streaming server
        /// </summary>
        private readonly ClientWaveformStreamingServer _server;
    }
}
