/*
 * Client proxy for the calibration service. Each method connects, forwards to the
 * ICalibrationServices2 proxy and returns its Error, disposing the channel and rethrowing if the
 * call throws. Server pushes of calibration changes arrive through OnCalibrationUpdate, which
 * republishes them as the ClientCallbackOnCalibrationUpdate event.
 */
namespace NationalInstruments.VeriStand.ClientAPI
{
    using System;
    using System.ServiceModel;
    using NationalInstruments.VeriStand.ClientAPI.Properties;
    using NationalInstruments.VeriStand.Contracts;

    /// <summary>
    /// Callbacks run on WCF's own threads rather than on the context that opened the channel, so
    /// event handlers may run on any thread.
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false)]
    internal class ClientCalibrationServer2 : ServiceClient<ICalibrationServices2>, ICalibrationServices2, IClientServer, ICalibrationServicesStatusCallback
    {
        public event EventHandler<CalibrationUpdateEventArgs> ClientCallbackOnCalibrationUpdate;

        public void InitializeServer(string address)
        {
            this.InitializeChannel("CalibrationServer2", address, ServerServiceLocation.VeriStandServer);
        }

        public Error GetCalibration(string channelName, out double[] coefficients)
        {
            try
            {
                this.MakeConnection();
                return this._proxy.GetCalibration(channelName, out coefficients);
            }
            catch
            {
                // The bare throw keeps the original exception after the channel is discarded.
                this.DisposeChannel();
                throw;
            }
        }

        public Error GetRawValues(string[] channelNames, out double[] values)
        {
            try
            {
                this.MakeConnection();
                return this._proxy.GetRawValues(channelNames, out values);
            }
            catch
            {
                this.DisposeChannel();
                throw;
            }
        }

        public Error SetCalibration(string channelName, double[] coefficients, bool remove)
        {
            try
            {
                this.MakeConnection();
                return this._proxy.SetCalibration(channelName, coefficients, remove);
            }
            catch
            {
                this.DisposeChannel();
                throw;
            }
        }

        public Error IsUsingLegacyCalibration(out bool isLegacy)
        {
            try
            {
                this.MakeConnection();
                return this._proxy.IsUsingLegacyCalibration(out isLegacy);
            }
            catch
            {
                this.DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// The sender is this client; nothing is raised when no handler is attached.
        /// </summary>
        public void OnCalibrationUpdate(string channelName, double[] coefficients, bool remove)
        {
            this.ClientCallbackOnCalibrationUpdate?.Invoke(this, new CalibrationUpdateEventArgs(channelName, coefficients, remove));
        }
    }
}
