/*
 * Exposes the VeriStand server's stimulus profile session service to client code and routes the
 * server's per-session notifications back to registered handlers. Each forwarding method opens or
 * reuses the duplex channel through MakeConnection, calls the proxy with the same arguments and
 * returns the server's Error. ServiceClient passes this instance to its DuplexChannelFactory, so
 * the server invokes OnSequenceStateChange, OnSequenceComplete and OnSessionUndeploy on it. Each
 * of these looks up the session id in its own dictionary and runs the combined delegate stored
 * there. The Register and Unregister methods maintain those dictionaries, each under a lock on the
 * dictionary it touches.
 */
using NationalInstruments.VeriStand;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.Data;
using System.Collections.Generic;
using System.ServiceModel;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// UseSynchronizationContext set to false makes WCF deliver the server's callbacks on its own
    /// threads instead of posting them to the synchronization context of the thread that created
    /// the client, such as a UI thread, so handlers must not assume they run there.
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false)] internal class ClientStimulusProfileSessionServer : ServiceClient<IStimulusProfileSessionServices>, IStimulusProfileSessionServices, IClientServer, IStimulusProfileSessionServiceStatusCallback
    {
        /// <summary>
        /// The three dictionaries are created here and never replaced, which lets each one serve as
        /// the lock object for its own register, unregister and dispatch paths.
        /// </summary>
        public ClientStimulusProfileSessionServer()
        {
            _eSequenceStateChange = new Dictionary<string, DSequenceStateChangeCallback>();
            _eSessionUndeploy = new Dictionary<string, DSessionUndeployCallback>();
            _eSequenceComplete = new Dictionary<string, DSequenceCompleteCallback>();
        }
        #region IClientServer Members
        /// <summary>
        /// Targets the StimulusProfileSessionServer service at the server location; must run before
        /// any session call, since it builds the factory that MakeConnection uses.
        /// </summary>
        public void InitializeServer(string address)
        {
            InitializeChannel("StimulusProfileSessionServer", address, ServerServiceLocation.VeriStandServer);
        }
        #endregion
        #region Server Methods Invocation
        #region IStimulusProfileSessionService Members

        /// <summary>
        /// session_id receives the identifier that the other session and sequence calls take and
        /// that the event dictionaries are keyed by.
        /// </summary>
        public Error DeploySession(string[] targets, StimulusProfileSessionData session_data, bool auto_start, out string session_id)
        {
            try
            {
                MakeConnection();
                return _proxy.DeploySession(targets, session_data, auto_start, out session_id);
            }
            catch (CommunicationException)
            {
                // Only CommunicationException, which includes WCF faults, closes the channel here
                // so the next call reconnects; other exceptions such as TimeoutException pass
                // through and leave the channel in place, and MakeConnection checks its state on
                // the next call.
                DisposeChannel();
                throw;
            }
        }
        public Error UndeploySession(string[] targets, string session_id)
        {
            try
            {
                MakeConnection();
                return _proxy.UndeploySession(targets, session_id);
            }
            catch (CommunicationException)
            {
                DisposeChannel();
                throw;
            }
        }
        public Error GetSessionData(string session_id, out StimulusProfileSessionData session_data, out bool found)
        {
            try
            {
                MakeConnection();
                return _proxy.GetSessionData(session_id, out session_data, out found);
            }
            catch (CommunicationException)
            {
                DisposeChannel();
                throw;
            }
        }

        public Error GetSequenceReturnValue(string target, string session_id, string sequence_name, out DataValue return_value)
        {
            try
            {
                MakeConnection();
                return _proxy.GetSequenceReturnValue(target, session_id, sequence_name, out return_value);
            }
            catch (CommunicationException)
            {
                DisposeChannel();
                throw;
            }
        }
        /// <summary>
        /// sequence_state arrives as a raw byte and is passed through without interpretation, like
        /// the state byte given to OnSequenceStateChange handlers.
        /// </summary>
        public Error GetSequenceState(string target, string session_id, string sequence_name, out byte sequence_state)
        {
            try
            {
                MakeConnection();
                return _proxy.GetSequenceState(target, session_id, sequence_name, out sequence_state);
            }
            catch (CommunicationException)
            {
                DisposeChannel();
                throw;
            }
        }
        /// <summary>
        /// The per-sequence control calls address one named sequence of a session on a single
        /// target, while the session calls further down take an array of targets.
        /// </summary>
        public Error AbortSequence(string target, string session_id, string sequence_name)
        {
            try
            {
                MakeConnection();
                return _proxy.AbortSequence(target, session_id, sequence_name);
            }
            catch (CommunicationException)
            {
                DisposeChannel();
                throw;
            }
        }
        public Error StopSequence(string target, string session_id, string sequence_name)
        {
            try
            {
                MakeConnection();
                return _proxy.StopSequence(target, session_id, sequence_name);
            }
            catch (CommunicationException)
            {
                DisposeChannel();
                throw;
            }
        }
        public Error SingleStepSequence(string target, string session_id, string sequence_name)
        {
            try
            {
                MakeConnection();
                return _proxy.SingleStepSequence(target, session_id, sequence_name);
            }
            catch (CommunicationException)
            {
                DisposeChannel();
                throw;
            }
        }
        public Error PauseSequence(string target, string session_id, string sequence_name)
        {
            try
            {
                MakeConnection();
                return _proxy.PauseSequence(target, session_id, sequence_name);
            }
            catch (CommunicationException)
            {
                DisposeChannel();
                throw;
            }
        }
        public Error RunSequence(string target, string session_id, string sequence_name)
        {
            try
            {
                MakeConnection();
                return _proxy.RunSequence(target, session_id, sequence_name);
            }
            catch (CommunicationException)
            {
                DisposeChannel();
                throw;
            }
        }
        public Error GetSequenceTime(string target, string session_id, string sequence_name, out double time)
        {
            try
            {
                MakeConnection();
                return _proxy.GetSequenceTime(target, session_id, sequence_name,out time);
            }
            catch (CommunicationException)
            {
                DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// Session-wide counterparts of the sequence controls; the whole targets array goes to the
        /// server in one call.
        /// </summary>
        public Error AbortSession(string[] targets, string session_id)
        {
            try
            {
                MakeConnection();
                return _proxy.AbortSession(targets, session_id);
            }
            catch (CommunicationException)
            {
                DisposeChannel();
                throw;
            }
        }
        public Error PauseSession(string[] targets, string session_id)
        {
            try
            {
                MakeConnection();
                return _proxy.PauseSession(targets, session_id);
            }
            catch (CommunicationException)
            {
                DisposeChannel();
                throw;
            }
        }
        public Error SingleStepSession(string[] targets, string session_id)
        {
            try
            {
                MakeConnection();
                return _proxy.SingleStepSession(targets, session_id);
            }
            catch (CommunicationException)
            {
                DisposeChannel();
                throw;
            }
        }
        public Error StopSession(string[] targets, string session_id)
        {
            try
            {
                MakeConnection();
                return _proxy.StopSession(targets, session_id);
            }
            catch (CommunicationException)
            {
                DisposeChannel();
                throw;
            }
        }
        public Error RunSession(string[] targets, string session_id)
        {
            try
            {
                MakeConnection();
                return _proxy.RunSession(targets, session_id);
            }
            catch (CommunicationException)
            {
                DisposeChannel();
                throw;
            }
        }
        /// <summary>
        /// Passwords are forwarded exactly as given; this class neither stores nor checks them.
        /// </summary>
        public Error LockSession(string session_id, string old_password, string new_password)
        {
            try
            {
                MakeConnection();
                return _proxy.LockSession(session_id, old_password, new_password);
            }
            catch (CommunicationException)
            {
                DisposeChannel();
                throw;
            }
        }
        public Error UnlockSession(string session_id, string password)
        {
            try
            {
                MakeConnection();
                return _proxy.UnlockSession(session_id, password);
            }
            catch (CommunicationException)
            {
                DisposeChannel();
                throw;
            }
        }
        public Error IsSessionLocked(string session_id, out bool locked)
        {
            try
            {
                MakeConnection();
                return _proxy.IsSessionLocked(session_id, out locked);
            }
            catch (CommunicationException)
            {
                DisposeChannel();
                throw;
            }
        }
        #endregion
        #region IResolveChannelService Members

        /// <summary>
        /// Asks the server which target owns the named channel; nothing is cached here, so every
        /// call is a round trip.
        /// </summary>
        public Error GetOwningTarget(string channel, out string target)
        {
            try
            {
                MakeConnection();
                return _proxy.GetOwningTarget(channel, out target);
            }
            catch (CommunicationException)
            {
                DisposeChannel();
                throw;
            }
        }

        public Error GetDefaultTarget(out string target)
        {
            try
            {
                MakeConnection();
                return _proxy.GetDefaultTarget(out target);
            }
            catch (CommunicationException)
            {
                DisposeChannel();
                throw;
            }
        }
        #endregion
        #region IWorkspaceEngineEntryMapping
        /// <summary>
        /// Returns the ids of the sessions the server reports as deployed, which are the keys the
        /// event registration methods expect.
        /// </summary>
        public Error GetAllDeployedSessions(out string[] session_ids)
        {
            try
            {
                MakeConnection();
                return _proxy.GetAllDeployedSessions(out session_ids);
            }
            catch (CommunicationException)
            {
                DisposeChannel();
                throw;
            }
        }
        #endregion
        #endregion
        #region IStimulusProfileSessionServicesCallback Members

        /// <summary>
        /// Server callback: finds the handlers registered for session_id and calls them without the
        /// session id, since each dictionary entry already belongs to one session; a session with
        /// no registration is ignored. Handlers run while the dictionary lock is held, so a handler
        /// may register or unregister on the same thread because the lock is re-entrant, but such
        /// calls from other threads wait until it returns.
        /// </summary>
        public void OnSequenceStateChange(string session_id, string sequence_name, byte state, bool aborted)
        {
            lock (_eSequenceStateChange)
            {
                DSequenceStateChangeCallback cb = null;
                //check if client subscribed for this event
                _eSequenceStateChange.TryGetValue(session_id, out cb);
                if (cb != null)
                {
                    // cb may be a multicast delegate; its handlers run in the order they were
                    // added, and an exception from one stops the rest and propagates back into the
                    // WCF callback dispatch.
                    cb(sequence_name, state, aborted);
                }
            }
        }
        /// <summary>
        /// Same dispatch as OnSequenceStateChange, handing the sequence's return value, abort flag,
        /// error code and error source to the handlers for this session.
        /// </summary>
        public void OnSequenceComplete(string session_id, string sequence_name, DataValue return_value, bool aborted, int error_code, string error_source)
        {
            lock (_eSequenceComplete)
            {
                DSequenceCompleteCallback cb = null;
                //check if client subscribed for this event
                _eSequenceComplete.TryGetValue(session_id, out cb);
                if (cb != null)
                {
                    cb(sequence_name, return_value, aborted, error_code, error_source);
                }
            }
        }
        /// <summary>
        /// Handlers take no arguments, so a handler registered for several sessions cannot tell
        /// which one was undeployed; the dictionary entry stays after the call until
        /// UnregisterForSessionUndeployEvent removes it.
        /// </summary>
        public void OnSessionUndeploy(string session_id)
        {
            lock (_eSessionUndeploy)
            {
                DSessionUndeployCallback cb = null;
                //check if client subscribed for this event
                _eSessionUndeploy.TryGetValue(session_id, out cb);
                if (cb != null)
                {
                    cb();
                }
            }
        }
        #endregion
        #region Event subscription and unsubscription
        /// <summary>
        /// Creates an entry holding null the first time a session is seen, then combines the
        /// callback into it, since null plus a delegate yields that delegate. Registering the same
        /// callback twice adds it twice, so it then runs twice per event and needs two unregister
        /// calls.
        /// </summary>
        internal void RegisterForSequenceStateChangeEvent(string session_id, DSequenceStateChangeCallback callback)
        {
            lock (_eSequenceStateChange)
            {
                if (!_eSequenceStateChange.ContainsKey(session_id))
                    _eSequenceStateChange.Add(session_id, null);
                _eSequenceStateChange[session_id] += callback;
            }
        }
        /// <summary>
        /// Same add-or-combine rule as RegisterForSequenceStateChangeEvent, applied to the sequence
        /// complete dictionary.
        /// </summary>
        internal void RegisterForSequenceCompleteEvent(string session_id, DSequenceCompleteCallback callback)
        {
            lock (_eSequenceComplete)
            {
                if (!_eSequenceComplete.ContainsKey(session_id))
                    _eSequenceComplete.Add(session_id, null);
                _eSequenceComplete[session_id] += callback;
            }
        }
        internal void RegisterForSessionUndeployEvent(string session_id, DSessionUndeployCallback callback)
        {
            lock (_eSessionUndeploy)
            {
                if (!_eSessionUndeploy.ContainsKey(session_id))
                    _eSessionUndeploy.Add(session_id, null);
                _eSessionUndeploy[session_id] += callback;
            }
        }
        /// <summary>
        /// Removes the last added occurrence of callback from the session's delegate and drops the
        /// key once nothing is left, so dispatch stops finding the session. The indexer throws
        /// KeyNotFoundException if session_id has no entry, and removing a callback that was never
        /// added leaves the delegate unchanged.
        /// </summary>
        internal void UnregisterForSequenceStateChangeEvent(string session_id, DSequenceStateChangeCallback callback)
        {
            lock (_eSequenceStateChange)
            {
                _eSequenceStateChange[session_id] -= callback;
                if (_eSequenceStateChange[session_id] == null)
                    _eSequenceStateChange.Remove(session_id);
            }
        }
        internal void UnregisterForSequenceCompleteEvent(string session_id, DSequenceCompleteCallback callback)
        {
            lock (_eSequenceComplete)
            {
                _eSequenceComplete[session_id] -= callback;
                if (_eSequenceComplete[session_id] == null)
                    _eSequenceComplete.Remove(session_id);
            }
        }
        /// <summary>
        /// Same remove-then-drop rule as the other unregister methods; an unknown session_id throws
        /// KeyNotFoundException here too.
        /// </summary>
        internal void UnregisterForSessionUndeployEvent(string session_id, DSessionUndeployCallback callback)
        {
            lock (_eSessionUndeploy)
            {
                _eSessionUndeploy[session_id] -= callback;
                if (_eSessionUndeploy[session_id] == null)
                    _eSessionUndeploy.Remove(session_id);
            }
        }
        #endregion

        #region Members
        #region Delegates
        /// <summary>
        /// Handler signatures omit session_id because handlers are stored per session and the
        /// dispatch methods strip it before calling them.
        /// </summary>
        public delegate void DSequenceStateChangeCallback(string sequence_name, byte state, bool aborted);
        public delegate void DSequenceCompleteCallback(string sequence_name, DataValue return_value, bool aborted, int error_code, string error_source);
        public delegate void DSessionUndeployCallback();
        #endregion
        #region Data Members

        /// <summary>
        /// Keyed by session id; each value is the combined delegate of all handlers for that
        /// session, and the key is removed once unregistering leaves that delegate null.
        /// </summary>
        private Dictionary<string, DSequenceStateChangeCallback> _eSequenceStateChange;
        private Dictionary<string, DSequenceCompleteCallback> _eSequenceComplete;
        private Dictionary<string, DSessionUndeployCallback> _eSessionUndeploy;
        #endregion

        #endregion
    }
}
