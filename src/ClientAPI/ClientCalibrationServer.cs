/*
 * Forwards calibration reads, calibration writes and raw value reads for named channels to the
 * VeriStand server's CalibrationServer service over a ServiceClient channel. Each call first opens
 * or reuses the connection with MakeConnection, then passes its arguments and out parameters
 * straight to the proxy and returns the server's Error result. Any exception drops the channel so
 * that the next call reconnects.
 */
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.Data;
using System;
using System.ServiceModel;

namespace NationalInstruments.VeriStand.ClientAPI
{
    [CallbackBehavior(UseSynchronizationContext = false)] internal class ClientCalibrationServer : ServiceClient<ICalibrationServices>, ICalibrationServices, IClientServer
    {
        public ClientCalibrationServer()
        {
        }
        #region IClientServer Members
        /// <summary>
        /// Must run before any other call, because it builds the channel factory and endpoint that
        /// MakeConnection uses; an empty or "localhost" address selects a named pipe, and any other
        /// address selects TCP.
        /// </summary>
        public void InitializeServer(string address)
        {
            InitializeChannel("CalibrationServer", address, ServerServiceLocation.VeriStandServer);
        }
        #endregion

        #region ICalibrationServices Members

        public Error GetCalibration(string channelName, out ushort scaleType, out double[] coefficients, out ushort type, out ushort units, out ushort cjcType, out string cjcChannelName, out double offset, out double scale)
        {            
            try
            {
                MakeConnection();
                return _proxy.GetCalibration(channelName, out scaleType, out  coefficients, out type, out units, out cjcType, out cjcChannelName, out offset, out scale);
            }
            catch (Exception)
            {
                // Any exception, including a server fault, closes the proxy here and sets the
                // reconnect flag, so the next call opens a fresh channel; the original exception
                // is then rethrown unchanged.
                DisposeChannel();
                throw;
            }
        }

        public Error SetCalibration(string channelName, ushort scaleType, double[] coefficients, ushort thermocoupleType, ushort units, ushort cjcType, string cjcChannelName, double offset, double scale)
        {
            try
            {
                MakeConnection();
                return _proxy.SetCalibration(channelName, scaleType, coefficients, thermocoupleType, units, cjcType, cjcChannelName, offset, scale);
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }
        #endregion        
        #region IChannelCalibration
        public Error GetRawValues(string[] channelNames, out double[] values)
        {
            try
            {
                MakeConnection();
                return _proxy.GetRawValues(channelNames, out values);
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
