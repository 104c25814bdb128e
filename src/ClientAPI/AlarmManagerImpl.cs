/*
 * Adapts a client alarm server connection to the alarm manager interface. The constructor obtains
 * the server for an address from ClientServerManager, connects it, and subscribes to its trigger
 * and reset callbacks. Query and registration calls forward to that server and turn a thrown
 * exception into an Error value, with out parameters set to empty or false defaults. Server
 * callbacks come back through InvokeOnAlarmTrigger and AlarmResetEventHandler, which re-raise them
 * on this object's public events, and the finalizer detaches both handlers.
 */
using NationalInstruments.VeriStand.Contracts;
using System;
using System.Diagnostics.CodeAnalysis;
using VeriStand = NationalInstruments.VeriStand;

namespace NationalInstruments.VeriStand.ClientAPI
{
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "The ClientServer will be disposed when it's removed from the _servers dictionary. There are special cleanup cases in DisposeConnection(...) just in case the connection still exists when it would otherwise be disposed.")]
    internal class AlarmManagerImpl : IAlarmManager2
    {
        private ClientAlarmServer _server;

        public AlarmManagerImpl(String address)
        {
            // Handlers are attached only after MakeConnection succeeds, so a failed connection
            // leaves no subscription behind; the catch releases the channel and rethrows, so no
            // half-built instance reaches the caller.
            try
            {
                _server = VeriStand.ClientAPI.ClientServerManager<ClientAlarmServer>.TheInstance.GetClientServer(address);
                _server.MakeConnection();
                _server.ClientCallbackOnAlarmTrigger2 += new DOnAlarmTrigger2(InvokeOnAlarmTrigger);
                _server.ClientCallbackOnAlarmReset += new EventHandler<AlarmChangeEventArgs>(AlarmResetEventHandler);
            }
            catch (Exception)
            {
                // _server is still null if GetClientServer itself threw, so there is no channel to
                // release.
                if (_server != null)
                {
                    _server.DisposeChannel();
                }
                throw;
            }
        }

        /// <summary>
        /// Removing a newly created delegate works because delegates compare equal when they wrap
        /// the same method on the same instance, so this detaches the handlers added in the
        /// constructor.
        /// </summary>
        ~AlarmManagerImpl()
        {
            if (_server != null)
            {
                _server.ClientCallbackOnAlarmTrigger2 -= new DOnAlarmTrigger2(InvokeOnAlarmTrigger);
                _server.ClientCallbackOnAlarmReset -= new EventHandler<AlarmChangeEventArgs>(AlarmResetEventHandler);
            }
        }

        public Error GetAlarmList(out String[] alarms)
        {
            Error error;
            try
            {
                error = _server.GetAlarmList(out alarms);
            }
            catch (Exception e){
                error = new Error(e);
                // The out array must also be assigned on the exception path; an empty array lets
                // callers iterate without a null check.
                alarms = new String[0];
            }
            return error;
        }

        public Error GetAlarmList(String target, out String[] alarms)
        {
            Error error;
            try
            {
                error = _server.GetAlarmList(target, out alarms);
            }
            catch (Exception e){
                error = new Error(e);
                alarms = new String[0];
            }
            return error;
        }

        public Error GetAlarmsStatus(out Boolean highAlarm, out Boolean medAlarm, out Boolean lowAlarm, out String highAlarmName, out String medAlarmName, out String lowAlarmName)
        {
            // Defaults are set before the try because assignments inside it are not definite on
            // the exception path; if the server call throws, callers see all flags false and all
            // names empty.
            highAlarm = medAlarm = lowAlarm = false;
            highAlarmName = medAlarmName = lowAlarmName = String.Empty;
            Error error;
            try
            {
                error = _server.GetAlarmsStatus(out highAlarm, out medAlarm, out lowAlarm, out highAlarmName, out medAlarmName, out lowAlarmName);
            }
            catch (Exception e){ error = new Error(e); }
            return error;
        }

        public Error GetAlarmsStatus(String target, out Boolean highAlarm, out Boolean medAlarm, out Boolean lowAlarm, out String highAlarmName, out String medAlarmName, out String lowAlarmName)
        {
            highAlarm = medAlarm = lowAlarm = false;
            highAlarmName = medAlarmName = lowAlarmName = String.Empty;
            Error error;
            try
            {
                error = _server.GetAlarmsStatus(target, out highAlarm, out medAlarm, out lowAlarm, out highAlarmName, out medAlarmName, out lowAlarmName);
            }
            catch (Exception e){ error = new Error(e); }
            return error;
        }

        /// <summary>Gets the state of multiple alarms on Local Host.</summary>
        public Error GetMultipleAlarmsData(String[] alarmNames, UInt32 timeout, out AlarmInfo[] alarmInfo)
        {
            alarmInfo = new AlarmInfo[0];
            // An empty name list returns success with an empty result and never contacts the
            // server.
            if (alarmNames.GetLength(0) == 0)
            {
                return Error.NoError; ;
            }

            Error error;
            try
            {
                AlarmInfoType[] tempAlarmInfo = new AlarmInfoType[0];
                error = _server.GetMultipleAlarmsData(alarmNames, timeout, out tempAlarmInfo);
                // Each AlarmInfoType is wrapped in an AlarmInfo in the same order; for example,
                // three returned entries give a three-element array, with alarmInfo[2] built from
                // tempAlarmInfo[2].
                alarmInfo = new AlarmInfo[tempAlarmInfo.GetLength(0)];
                int i = 0;
                foreach (AlarmInfoType individualAlarmInfo in tempAlarmInfo)
                {
                    alarmInfo[i] = new AlarmInfo(individualAlarmInfo);
                    i++;
                }
            }
            catch (Exception e){
                error = new Error(e);
            }
            return error;
        }

        /// <summary>Gets the state of multiple alarms on an NI VeriStand Engine specified by NI VeriStand target.</summary>
        public Error GetMultipleAlarmsData(String target, String[] alarmNames, UInt32 timeout, out AlarmInfo[] alarmInfo)
        {
            alarmInfo = new AlarmInfo[0];
            if (alarmNames.GetLength(0) == 0)
            {
                return Error.NoError; ;
            }

            Error error;
            try
            {
                AlarmInfoType[] tempAlarmInfo = new AlarmInfoType[0];
                error = _server.GetMultipleAlarmsData(target, alarmNames, timeout, out tempAlarmInfo);
                // On a reported error the method returns before conversion, leaving alarmInfo as
                // the empty array set at the top.
                if (error.IsError)
                {
                    return error;
                }
                alarmInfo = new AlarmInfo[tempAlarmInfo.GetLength(0)];

                int i = 0;
                foreach (AlarmInfoType individualAlarmInfo in tempAlarmInfo)
                {
                    alarmInfo[i] = new AlarmInfo(individualAlarmInfo);
                    i++;
                }
            }
            catch (System.Exception e){
                error = new Error(e);
            }

            return error;
        }

        public Error SetAlarmsAcknowledgementStatus(String target, String[] alarmNames, AcknowledgementStatus status)
        {
            // The client enum is converted to the contract type by ClientAlarmServer; with no try
            // block here, an exception reaches the caller instead of becoming an Error.
            return _server.SetAlarmsAcknowledgementStatus(target, alarmNames, ClientAlarmServer.AcknowledgementStatusToContractType(status));
        }

        public Error RegisterForAlarmChange(String target, String alarm, EventHandler<AlarmChangeEventArgs> eventHandler)
        {
            try
            {
                return _server.RegisterForAlarmChange(target, alarm, eventHandler);
            }
            catch (Exception e){ return new Error(e); }
        }

        public Error UnregisterForAlarmChange(String target, String alarm, EventHandler<AlarmChangeEventArgs> eventHandler)
        {
            try
            {
                return _server.UnregisterForAlarmChange(target, alarm, eventHandler);
            }
            catch (Exception e){ return new Error(e); }
        }
        #region Events

        // OnAlarmTrigger is obsolete, but it was not removed to keep the public API backwards compatible.
        // The following line supresses the compiler warning caused by using an obsolete class in an obsolete API.
#pragma warning disable 612, 618
        public event DOnAlarmTrigger OnAlarmTrigger;
#pragma warning restore 612, 618

        public event DOnAlarmTrigger2 OnAlarmTrigger2;

        public event EventHandler<AlarmChangeEventArgs> AlarmResetEvent;

        /// <summary>
        /// Raises the obsolete OnAlarmTrigger with fields unpacked from the args, then
        /// OnAlarmTrigger2 with the args unchanged, so subscribers of either event see every
        /// trigger; an event with no subscribers is skipped.
        /// </summary>
        public void InvokeOnAlarmTrigger(String target, AlarmTriggerEventArgs e)
        {
#pragma warning disable 612, 618
            OnAlarmTrigger?.Invoke(target, e.alarmName, e.value, e.systemTime, e.message);
#pragma warning restore 612, 618
            OnAlarmTrigger2?.Invoke(target, e);
        }

        public void AlarmResetEventHandler(Object sender, AlarmChangeEventArgs e)
        {
            // Copying the delegate to a local means a subscriber removed between the null check
            // and the call cannot cause a null invocation; the event is re-raised with this object
            // as sender.
            EventHandler<AlarmChangeEventArgs> handler = AlarmResetEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion
    }
}
