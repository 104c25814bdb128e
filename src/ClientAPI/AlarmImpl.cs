using System;

namespace NationalInstruments.VeriStand.ClientAPI
{
    using NationalInstruments.VeriStand.Internal;
    using NationalInstruments.VeriStand.Contracts;

    /// <summary>
    /// Wraps one named alarm on a connection from the client server for the given address. An empty
    /// target makes each call use the server overloads that take no target.
    /// </summary>
    internal class AlarmImpl : IAlarm
    {
        public AlarmImpl(string target, string name, string address)
        {
            // If the connection fails, the channel is disposed before the exception is rethrown,
            // so a failed construction leaves no channel open. If GetClientServer itself throws,
            // _server is still null and nothing is disposed.
            try
            {
                _server = ClientServerManager<ClientAlarmServer>.TheInstance.GetClientServer(address);
                _name = name;
                _target = target;
                _server.MakeConnection();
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

        public AlarmImpl(string name, string address)
        {
            try
            {
                _server = ClientServerManager<ClientAlarmServer>.TheInstance.GetClientServer(address);
                _name = name;
                // Empty target is the marker that every method tests to choose the target-less
                // server overload.
                _target = string.Empty;
                _server.MakeConnection();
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

        #region IAlarm interface implementation
        /// <summary>
        /// Retrieves the status of the specified alarm
        /// </summary>
        /// <param name="alarmData">AlarmInfo structure to update</param>
        /// <param name="timeout">Time in milliseconds to wait for the operation to complete</param>
        /// <returns>An Error object, that specifies whether the operation failed.</returns>
        public Error GetAlarmData(out AlarmInfo alarmData, uint timeout)
        {
            // An out parameter must be assigned on every path, including the catch. So on failure
            // the caller gets a default AlarmInfo.
            alarmData = new AlarmInfo();

            Error error;

            try
            {
                // The server API is batch-based, so a single alarm is requested as a one-element
                // name array.
                string[] names = { _name };
                AlarmInfoType[] alarmsData = new AlarmInfoType[0];

                if (_target == string.Empty)
                {
                    error = _server.GetMultipleAlarmsData(names, timeout, out alarmsData);
                }
                else
                {
                    error = _server.GetMultipleAlarmsData(_target, names, timeout, out alarmsData);
                }

                // Read whatever the returned error says. An empty result throws here and is
                // reported through the catch as an Error.
                alarmData = new AlarmInfo(alarmsData[0]);
            }
            catch (Exception e)
            {
                error = new Error(e);
            }
            return error;
        }

        /// <summary>
        /// Sets the runtime data that is transferred to the target for the alarm specified
        /// </summary>
        /// <param name="alarmData">AlarmInfo Structure with the new runtime data</param>
        /// <returns>An Error object, that specifies whether the operation failed.</returns>
        public Error SetAlarmData(AlarmInfo alarmData)
        {
            Error error;
            try
            {
                // Conversion is inside the try so that a failing conversion is also returned as an
                // Error instead of thrown.
                AlarmInfoType alarm = alarmData.toAlarmInfoType();
                if (_target == string.Empty)
                {
                    error = _server.SetAlarmData(_name, alarm);
                }
                else
                {
                    error = _server.SetAlarmData(_target, _name, alarm);
                }
            }
            catch (Exception e)
            {
                error = new Error(e);
            }
            return error;
        }

        /// <summary>
        /// Enables or disables the specified alarm
        /// </summary>
        /// <param name="enabled">Flag indicating whether the alarm should be enabled</param>
        /// <returns>An Error object, that specifies whether the operation failed.</returns>
        public Error SetEnabledState(bool enabled)
        {
            // Like the other methods, this never throws to the caller. Exceptions become Error
            // objects.
            try
            {
                if (_target == string.Empty)
                {
                    return _server.SetEnabledState(_name, enabled);
                }
                else
                {
                    return _server.SetEnabledState(_target, _name, enabled);
                }
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Sets the manual alarm mode for the specified alarm
        /// </summary>
        /// <param name="mode">The AlarmMode enumeration containing AUTO, ACK, or MANUAL</param>
        /// <returns>An Error object, that specifies whether the operation failed.</returns>
        public Error SetAlarmMode(AlarmMode mode)
        {
            try
            {
                if (_target == string.Empty)
                {
                    // The mode is sent as its byte value, so AlarmMode values must fit in a byte.
                    return _server.SetAlarmMode(_name, (byte)mode);
                }
                else
                {
                    return _server.SetAlarmMode(_target, _name, (byte)mode);
                }
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Sets the acknowledgement status of the specified alarm
        /// </summary>
        /// <param name="status">An AcknowledgementStatus containing ACKNOWLEDGED or UNACKNOWLEDGED</param>
        /// <returns>An Error object, that specifies whether the operation failed.</returns>
        public Error SetAcknowledgementStatus(AcknowledgementStatus status)
        {
            try
            {
                // Unlike the other methods, this does not branch on an empty target. _target is
                // passed as is, even when it is empty.
                return (_server.SetAlarmsAcknowledgementStatus(_target, new[] { _name },ClientAlarmServer.AcknowledgementStatusToContractType(status)));
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }
        #endregion

        private string _name;
        private ClientAlarmServer _server;
        private string _target;
    }
}
