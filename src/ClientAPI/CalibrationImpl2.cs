/*
 * Implements the newer calibration interface, where a channel's calibration is a coefficient
 * array, over a ClientCalibrationServer2 obtained per address. The constructor subscribes to the
 * server's calibration-update callback before connecting, and the finalizer removes that
 * subscription. Updates are re-raised on OnCalibrationUpdate with this object as sender. Reads and
 * writes forward to the server and convert exceptions to Error values.
 */
using System;
using NationalInstruments.VeriStand.ClientAPI.Properties;

namespace NationalInstruments.VeriStand.ClientAPI
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design",
        "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable",
        Justification =
            "The ClientServer will be disposed when it's removed from the _servers dictionary. There are special cleanup cases in DisposeConnection(...) just in case the connection still exists when it would otherwise be disposed."
        )]
    internal class CalibrationImpl2 : ICalibration2
    {
        ClientCalibrationServer2 _mserver;
        
        public CalibrationImpl2(String address)
        {
            try
            {
                _mserver =
                    VeriStand.ClientAPI.ClientServerManager<ClientCalibrationServer2>.TheInstance.
                        GetClientServer(address);
                // Here the callback is attached before MakeConnection, so it is already in place
                // once the connection exists.
                _mserver.ClientCallbackOnCalibrationUpdate +=
                    new EventHandler<CalibrationUpdateEventArgs>(
                        InvokeOnCalibrationUpdate);
                _mserver.MakeConnection();
            }
            catch (Exception)
            {
                if (_mserver != null)
                {
                    _mserver.DisposeChannel();
                }
                throw;
            }
            
        }

        ~CalibrationImpl2()
        {
            if (_mserver != null)
            {
                _mserver.ClientCallbackOnCalibrationUpdate -=
                    new EventHandler<CalibrationUpdateEventArgs>(
                        InvokeOnCalibrationUpdate);
            }
        }

        public event EventHandler<CalibrationUpdateEventArgs> OnCalibrationUpdate;

        public Error GetCalibration(String channelName, out Double[] coefficients)
        {
            Error error;
            try
            {
                error = _mserver.GetCalibration(channelName, out coefficients);
            }
            catch (Exception e)
            {
                error = new Error(e);
                // Coefficients become an empty array when the server call throws.
                coefficients = new double[0];
            }
            return error;
        }

        public Error GetRawValue(String channelName, out Double value)
        {
            value = Double.NaN;
            Error error;
            try
            {
                String[] channels = new String[] { channelName };
                Double[] values = new Double[] { value };
                // Reuses GetRawValues with a one-element array; value stays NaN unless that call
                // reports no error.
                error = GetRawValues(channels, out values);
                if (!error.IsError)
                {
                    value = values[0];
                }
            }
            catch (Exception e) { error = new Error(e); }
            return error;
        }

        public Error GetRawValues(String[] channelNames, out Double[] values)
        {
            try
            {
                return _mserver.GetRawValues(channelNames, out values);
            }
            catch (Exception e)
            {
                values = new double[0];
                return new Error(e);
            }
        }

        public Error SetCalibration(String channelName, double[] coefficients)
        {
            try
            {
                // More than ten coefficients is rejected before any server call; for example, an
                // 11-element array returns an error while a 10-element one passes through.
                if (coefficients.Length > 10)
                {
                    return new Error(ErrorCode.NIError_VeriStandClientAPI_EventSupport,
                        Resources.CoefficientsOutOfRange);
                }

                return _mserver.SetCalibration(channelName, coefficients, false);
            }
            catch (Exception e) { return new Error(e); }
        }

        public Error RemoveCalibration(String channelName)
        {
            try
            {
                // Removal sends the fixed pair {0, 1} with the final flag set to true, rather than
                // an empty array.
                Double[] coefficients = new Double[] { 0, 1 };
                return _mserver.SetCalibration(channelName, coefficients, true);
            }
            catch (Exception e) { return new Error(e); }
        }

        public Error IsUsingLegacyCalibration(out Boolean isLegacy)
        {
            try
            {
                return _mserver.IsUsingLegacyCalibration(out isLegacy);
            }
      catch (Exception e) {
                // On an exception, isLegacy is reported as true alongside the error.
                isLegacy = true;
                return new Error(e);
            }
        }

        internal void InvokeOnCalibrationUpdate(Object sender, CalibrationUpdateEventArgs e)
        {
            // Re-raises the server callback with this object as sender; nothing happens when no
            // one is subscribed.
            OnCalibrationUpdate?.Invoke(this, e);
        }
    }
}
