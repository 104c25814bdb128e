/*
 * Client-side proxy for the alarm service. Each query or setting method opens the connection,
 * forwards the call to the service proxy and returns its Error; if anything throws, it disposes
 * the channel before rethrowing. Overloads without a target parameter call through the
 * IAlarmServices interface, while target overloads use IAlarmServices2 directly, and setters that
 * succeed are also passed to the macro recorder. Per-alarm change handlers are kept in a
 * dictionary keyed by target and alarm name. The server is asked to register an alarm only for its
 * first local handler and to unregister it only after the last one is removed, and a lock guards
 * that dictionary.
 */
namespace NationalInstruments.VeriStand.ClientAPI
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using NationalInstruments.VeriStand.ClientAPI.Properties;
    using NationalInstruments.VeriStand.Contracts;
    using ContractsAlarm = NationalInstruments.VeriStand.Contracts;


    /// <summary>
    /// UseSynchronizationContext = false makes WCF deliver the server callbacks below on its own
    /// threads instead of posting them to the context that opened the channel, so event handlers
    /// may run on any thread.
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false)]
    internal class ClientAlarmServer : ServiceClient<IAlarmServices2>, IAlarmServices2, IClientServer, IAlarmServiceStatusCallback
    {
        /// <summary>
        /// Maps a target/alarm pair to the combined delegate of all local handlers for it. A key is
        /// removed whenever its delegate is reduced to null, which is what lets the register and
        /// unregister methods decide when to contact the server.
        /// </summary>
        private Dictionary<TargetNameKey, EventHandler<AlarmChangeEventArgs>> _alarmSubscribers;
        /// <summary>
        /// Guards every read and write of _alarmSubscribers; the server calls in the handler
        /// methods are made after the lock is released.
        /// </summary>
        private object _alarmSubscribersLock;

        /// <summary>
        /// Raised from OnAlarmTrigger2 for each trigger the server reports, separately from the
        /// per-alarm handlers held in _alarmSubscribers.
        /// </summary>
        public event DOnAlarmTrigger2 ClientCallbackOnAlarmTrigger2;

        /// <summary>
        /// Raised from OnAlarmReset, also independent of _alarmSubscribers.
        /// </summary>
        public event EventHandler<AlarmChangeEventArgs> ClientCallbackOnAlarmReset;

        public ClientAlarmServer()
            : base()
        {
            // The supplied comparer decides when two TargetNameKey values address the same alarm,
            // so every lookup below depends on its notion of equality.
            this._alarmSubscribers = new Dictionary<TargetNameKey, EventHandler<AlarmChangeEventArgs>>(new TargetNameKey.EqualityComparer());
            this._alarmSubscribersLock = new object();
        }

        #region INIT

        public void InitializeServer(string address)
        {
            // Binds this client to the AlarmServer service at the given address; every later
            // method calls MakeConnection before it touches the proxy.
            this.InitializeChannel("AlarmServer", address, ServerServiceLocation.VeriStandServer);
        }

        #endregion

        #region IClientAlarmServer

        public Error GetAlarmList(out string[] alarms)
        {
            // Same pattern in every proxy method of this class: connect, forward, and on any
            // exception dispose the channel and rethrow with a bare throw so the original
            // exception and stack trace reach the caller.
            try
            {
                this.MakeConnection();
                // The untargeted form goes through the IAlarmServices view of the proxy; the
                // target overload below calls IAlarmServices2 directly.
                return ((IAlarmServices)this._proxy).GetAlarmList(out alarms);
            }
            catch
            {
                this.DisposeChannel();
                throw;
            }
        }

        public Error GetAlarmList(string target, out string[] alarms)
        {
            try
            {
                this.MakeConnection();
                return this._proxy.GetAlarmList(target, out alarms);
            }
            catch
            {
                this.DisposeChannel();
                throw;
            }
        }

        public Error GetAlarmsStatus(out bool highAlarm, out bool medAlarm, out bool lowAlarm, out string highAlarmName, out string medAlarmName, out string lowAlarmName)
        {
            try
            {
                this.MakeConnection();
                return ((IAlarmServices)this._proxy).GetAlarmsStatus(out highAlarm, out medAlarm, out lowAlarm, out highAlarmName, out medAlarmName, out lowAlarmName);
            }
            catch
            {
                this.DisposeChannel();
                throw;
            }
        }

        public Error GetAlarmsStatus(string target, out bool highAlarm, out bool medAlarm, out bool lowAlarm, out string highAlarmName, out string medAlarmName, out string lowAlarmName)
        {
            try
            {
                this.MakeConnection();
                return this._proxy.GetAlarmsStatus(target, out highAlarm, out medAlarm, out lowAlarm, out highAlarmName, out medAlarmName, out lowAlarmName);
            }
            catch
            {
                this.DisposeChannel();
                throw;
            }
        }

        public Error GetMultipleAlarmsData(string[] alarmNames, uint timeout, out AlarmInfoType[] alarmInfoTypes)
        {
            try
            {
                this.MakeConnection();
                return ((IAlarmServices)this._proxy).GetMultipleAlarmsData(alarmNames, timeout, out alarmInfoTypes);
            }
            catch
            {
                this.DisposeChannel();
                throw;
            }
        }

        public Error GetMultipleAlarmsData(string target, string[] alarmNames, uint timeout, out AlarmInfoType[] alarmInfoTypes)
        {
            try
            {
                this.MakeConnection();
                return this._proxy.GetMultipleAlarmsData(target, alarmNames, timeout, out alarmInfoTypes);
            }
            catch
            {
                this.DisposeChannel();
                throw;
            }
        }

        public Error SetAlarmData(string alarmName, AlarmInfoType alarmInfoType)
        {
            try
            {
                this.MakeConnection();
                // Only a zero error code counts as success; a failed call is returned without
                // being recorded.
                var error = ((IAlarmServices)this._proxy).SetAlarmData(alarmName, alarmInfoType);
                if (error.Code == 0)
                {
                    // Recorded with string.Empty as the target because this overload has none.
                    ClientMacroRecorder.TheInstance.Alarm.SetData(string.Empty, alarmName, alarmInfoType);
                }

                return error;
            }
            catch
            {
                this.DisposeChannel();
                throw;
            }
        }

        public Error SetAlarmData(string target, string alarmName, AlarmInfoType alarmInfoType)
        {
            try
            {
                this.MakeConnection();
                var error = this._proxy.SetAlarmData(target, alarmName, alarmInfoType);
                if (error.Code == 0)
                {
                    // Recorded with the caller's target, only after a zero error code.
                    ClientMacroRecorder.TheInstance.Alarm.SetData(target, alarmName, alarmInfoType);
                }

                return error;
            }
            catch
            {
                this.DisposeChannel();
                throw;
            }
        }

        public Error SetEnabledState(string alarmName, bool enabled)
        {
            try
            {
                this.MakeConnection();
                var error = ((IAlarmServices)this._proxy).SetEnabledState(alarmName, enabled);
                if (error.Code == 0)
                {
                    // Recorded with string.Empty as the target, only on success.
                    ClientMacroRecorder.TheInstance.Alarm.SetEnabledState(string.Empty, alarmName, enabled);
                }

                return error;
            }
            catch
            {
                this.DisposeChannel();
                throw;
            }
        }

        public Error SetEnabledState(string target, string alarmName, bool enabled)
        {
            try
            {
                this.MakeConnection();
                var error = this._proxy.SetEnabledState(target, alarmName, enabled);
                if (error.Code == 0)
                {
                    ClientMacroRecorder.TheInstance.Alarm.SetEnabledState(target, alarmName, enabled);
                }

                return error;
            }
            catch
            {
                this.DisposeChannel();
                throw;
            }
        }

        public Error SetAlarmMode(string alarmName, byte mode)
        {
            try
            {
                this.MakeConnection();
                var error = ((IAlarmServices)this._proxy).SetAlarmMode(alarmName, mode);
                if (error.Code == 0)
                {
                    // The mode byte is recorded exactly as sent, with string.Empty as the target.
                    ClientMacroRecorder.TheInstance.Alarm.SetMode(string.Empty, alarmName, mode);
                }

                return error;
            }
            catch
            {
                this.DisposeChannel();
                throw;
            }
        }

        public Error SetAlarmMode(string target, string alarmName, byte mode)
        {
            try
            {
                this.MakeConnection();
                var error = this._proxy.SetAlarmMode(target, alarmName, mode);
                if (error.Code == 0)
                {
                    ClientMacroRecorder.TheInstance.Alarm.SetMode(target, alarmName, mode);
                }

                return error;
            }
            catch
            {
                this.DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// Takes the contract enum directly; a client-side AcknowledgementStatus can be converted
        /// first with AcknowledgementStatusToContractType.
        /// </summary>
        public Error SetAlarmsAcknowledgementStatus(string target, string[] alarmNames, ContractsAlarm.AcknowledgementStatus status)
        {
            try
            {
                this.MakeConnection();
                return this._proxy.SetAlarmsAcknowledgementStatus(target, alarmNames, status);
            }
            catch
            {
                this.DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// Maps the two client enum values to their contract counterparts; any other value, such as
        /// an undefined integer cast to the enum, throws ArgumentOutOfRangeException.
        /// </summary>
        internal static ContractsAlarm.AcknowledgementStatus AcknowledgementStatusToContractType(AcknowledgementStatus status)
        {
            switch (status)
            {
                case AcknowledgementStatus.Unacknowledged:
                    return ContractsAlarm.AcknowledgementStatus.Unacknowledged;
                case AcknowledgementStatus.Acknowledged:
                    return ContractsAlarm.AcknowledgementStatus.Acknowledged;
                default:
                    throw new ArgumentOutOfRangeException(nameof(status));
            }
        }

        #endregion

        #region IAlarmSubscribers


        /// <summary>
        /// Server-side registration only, with no local bookkeeping; the handler overload below
        /// calls it for the first handler of a key.
        /// </summary>
        public Error RegisterForAlarmChange(string target, string alarm)
        {
            try
            {
                this.MakeConnection();
                return this._proxy.RegisterForAlarmChange(target, alarm);
            }
            catch
            {
                this.DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// Server-side unregistration only; the handler overload calls it once the last local
        /// handler for a key is gone.
        /// </summary>
        public Error UnregisterForAlarmChange(string target, string alarm)
        {
            try
            {
                this.MakeConnection();
                return this._proxy.UnregisterForAlarmChange(target, alarm);
            }
            catch
            {
                this.DisposeChannel();
                throw;
            }
        }

        #endregion

        #region CallBacks
         /// <summary>
         /// The sender passed to the event is the target string, not this client; the remaining
         /// trigger data goes into the event args.
         /// </summary>
         public void OnAlarmTrigger2(string target, string alarm_name, double value, double system_time, string message, uint priority, string path)
        {
            this.ClientCallbackOnAlarmTrigger2?.Invoke(target, new AlarmTriggerEventArgs(alarm_name, value, system_time, message, priority, path));
        }

        public void OnAlarmReset(string target, AlarmInfoType alarmInfo)
        {
            // Wraps the contract info in AlarmInfo and tags it Reset; the target appears both as
            // sender and inside the args.
            this.ClientCallbackOnAlarmReset?.Invoke(target, new AlarmChangeEventArgs(target, new AlarmInfo(alarmInfo), ContractsAlarm.AlarmFlag.Reset));
        }
        #endregion

        #region User APIs

        /// <summary>
        /// Adds the handler under its target/alarm key and contacts the server only if the key was
        /// new. For example, the first handler for ("T", "A") creates the entry and triggers
        /// RegisterForAlarmChange, while a second handler for the same pair is only combined into
        /// the delegate and returns NoError.
        /// </summary>
        public Error RegisterForAlarmChange(string target, string alarm, EventHandler<AlarmChangeEventArgs> eventHandler)
        {
            Error error = Error.NoError;
            EventHandler<AlarmChangeEventArgs> handler;
            TargetNameKey key = new TargetNameKey(target, alarm);

            bool newSubscriber = false;

            // The dictionary is updated under the lock, but the server call below runs after it is
            // released, so the lock is not held across a network round trip.
            lock (this._alarmSubscribersLock)
            {
                if (this._alarmSubscribers.TryGetValue(key, out handler))
                {
                    this._alarmSubscribers[key] += eventHandler;
                }
                else
                {
                    this._alarmSubscribers.Add(key, eventHandler);
                    newSubscriber = true;
                }
            }

            if (newSubscriber)
            {
                try
                {
                    error = this.RegisterForAlarmChange(target, alarm);
                }
                catch (Exception ex)
                {
                    // Converting the exception to an Error sends a thrown failure down the same
                    // rollback path as a returned error.
                    error = new Error(ex);
                }
            }

            // The error can only come from the server step, so rollback undoes just this handler;
            // if that leaves the delegate null, the key is removed, restoring the state from
            // before the call.
            if (error.IsError)
            {
                lock (this._alarmSubscribersLock)
                {
                    if (this._alarmSubscribers.TryGetValue(key, out handler))
                    {
                        this._alarmSubscribers[key] -= eventHandler;
                        // Re-read because subtraction stores a new delegate instance in the
                        // dictionary; null here means no handlers remain.
                        this._alarmSubscribers.TryGetValue(key, out handler);
                        if (handler == null)
                        {
                            this._alarmSubscribers.Remove(key);
                        }
                    }
                }
            }

            return error;
        }

        /// <summary>
        /// Removes one handler and contacts the server only when it was the last for the key. For
        /// example, with two handlers attached, removing one leaves a list of length 1, so NoError
        /// is returned without a server call. Misuse throws ArgumentException rather than returning
        /// an Error.
        /// </summary>
        public Error UnregisterForAlarmChange(string target, string alarm, EventHandler<AlarmChangeEventArgs> eventHandler)
        {
            TargetNameKey key = new TargetNameKey(target, alarm);
            Error error = Error.NoError;
            bool empty = false;
            lock (this._alarmSubscribersLock)
            {
                if (this._alarmSubscribers.ContainsKey(key))
                {
                    // Length before subtraction, compared afterwards: subtracting a handler that
                    // was never attached leaves the list unchanged, and that is how this case is
                    // detected.
                    int originalSubscribers = this._alarmSubscribers[key].GetInvocationList().Length;
                    this._alarmSubscribers[key] -= eventHandler;

                    // if _alarmSubscribers[key] is null there are no subscribers
                    if (this._alarmSubscribers[key] == null)
                    {
                        empty = true;
                        this._alarmSubscribers.Remove(key);
                    }

                    // if _alarmSubscribers[key] is nonempty, throw invalid argument
                    // if we cannot actually decrease the invocation list
                    else if (originalSubscribers == this._alarmSubscribers[key].GetInvocationList().Length)
                    {
                        // Thrown inside the lock; the lock statement releases the lock as the
                        // exception leaves.
                        throw new ArgumentException(string.Format(Resources.AlarmChangeInvalidUnregistration, alarm, target));
                    }
                }
                else
                {
                    // _alarmSubscribers key cannot be absent when trying to unregister
                    throw new ArgumentException(string.Format(Resources.AlarmChangeUnregistrationFromEmptyDelegate, alarm, target));
                }
            }

            // if _alarmSubscribers[key] is nonempty and managed to
            // decrease the invocation list, do not unregister the alarm
            if (empty)
            {
                // Runs outside the lock after the key is already gone locally; if it throws, the
                // exception propagates and the local entry stays removed.
                error = this.UnregisterForAlarmChange(target, alarm);
            }

            return error;
        }

        /// <summary>
        /// Invokes the handlers registered for the target and the alarm name in alarmInfo, with
        /// this client as sender. The delegate is copied under the lock and invoked after the lock
        /// is released; since delegates are immutable, handlers added or removed meanwhile do not
        /// change this dispatch.
        /// </summary>
        public void NotifyAlarmChange(string target, AlarmInfoType alarmInfo, ContractsAlarm.AlarmFlag flag)
        {
            TargetNameKey key = new TargetNameKey(target, alarmInfo.Name);
            EventHandler<AlarmChangeEventArgs> handler = null;

            lock (this._alarmSubscribersLock)
            {
                if (this._alarmSubscribers.ContainsKey(key))
                {
                    handler = this._alarmSubscribers[key];
                }
            }

            // With no entry for the key, handler stays null and nothing is raised.
            handler?.Invoke(this, new AlarmChangeEventArgs(target, new AlarmInfo(alarmInfo), flag));
        }
        #endregion
    }
}
