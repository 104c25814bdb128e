using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using NationalInstruments.VeriStand.DataTypes;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.Data;
using System.IO;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// Client-side handle for a stimulus profile session. Sequences are keyed by generated names
    /// such as "Ramp:1". Session and per-sequence commands go to the gateway server with the
    /// session ID, and they return NotDeployed errors until the session is deployed.
    /// </summary>
    internal class StimulusProfileSessionImpl : IStimulusProfileSession
    {
        private string _description;
        private ClientStimulusProfileSessionServer _server;
        private bool _deployed;
        private String _sessionId;
        private String[] _targets;
        private Dictionary<String, SequenceControl> _sequenceTable;
        private List<String> _sequenceNames;
        private String _name;
        private String _gatewayIpAddress;

        #region Private Methods
        /// <summary>
        /// Builds the sequence table, the name list and the set of targets. _server must already be
        /// connected, because sequences without a target ask the server for one.
        /// </summary>
        private void InitializeData(SequenceCallInfo[] sequences)
        {
            _sequenceNames = new List<string>(sequences.Length);
            _sequenceTable = new Dictionary<string, SequenceControl>();
            Dictionary<String, int> sequenceInstanceTable = new Dictionary<string, int>();
            HashSet<String> usedTargets = new HashSet<string>();

            for (int i = 0; i < sequences.Length; i++)
            {                
                SequenceCallInfo seq = sequences[i];
                if (String.IsNullOrEmpty(seq.Target))
                {
                    String defaultTarget = null;
                    Error err = Error.NoError;
                    // Only the first parameter bound to a system definition channel is consulted.
                    // Its owning target becomes the default for this sequence.
                    foreach (SequenceParameterAssignmentInfo sequenceParameterAssignmentInfo in seq.ParameterAssignments)
                    {
                        if (sequenceParameterAssignmentInfo.Value is SystemDefinitionChannelResource)
                        {
                            SystemDefinitionChannelResource sdr = sequenceParameterAssignmentInfo.Value as SystemDefinitionChannelResource;
                            err = _server.GetOwningTarget(sdr.Channel, out defaultTarget);
                            break;
                        }
                    }
                    // could not establish default target based on owned channel
                    if (defaultTarget == null)
                    {
                        // If GetOwningTarget failed without setting a target, its error is
                        // replaced by the result of GetDefaultTarget.
                        err = _server.GetDefaultTarget(out defaultTarget);
                    }
                    if (err)
                    {
                        throw new VeriStandException(err);
                    }
                    // The resolved target is written back into the caller's SequenceCallInfo
                    // object.
                    seq.Target = defaultTarget;
                }
                usedTargets.Add(seq.Target);
                
                // Instances are counted per file name without extension, whatever the folder. Two
                // calls to "a/Ramp.nivs" and "b/Ramp.nivs" become "Ramp:1" and "Ramp:2".
                String shortName = Path.GetFileNameWithoutExtension(seq.SequencePath);

                if (sequenceInstanceTable.ContainsKey(shortName))
                {
                    sequenceInstanceTable[shortName]++;
                }
                else
                {
                    sequenceInstanceTable.Add(shortName, 1);
                }

                // The counter is read after it is incremented, so numbering starts at 1.
                String seqName = shortName + ":" + sequenceInstanceTable[shortName];
                SequenceControl sc = new SequenceControl(this, seq, seqName, sequenceInstanceTable[shortName]);
                _sequenceTable[seqName] = sc;
                _sequenceNames.Add(seqName);
            }
            // Each target appears once. The order comes from the HashSet, not from the sequence
            // order.
            _targets = new string[usedTargets.Count];
            usedTargets.CopyTo(_targets);
        }

        /// <summary>
        /// Returns an error instead of throwing, so the out-error overloads can hand it back
        /// unchanged.
        /// </summary>
        private Error AssertDeployed()
        {
            if (!_deployed)
            {
                return new Error(ErrorCode.StimulusProfileSessionNotDeployedError);
            }
            return Error.NoError;
        }

        /// <summary>
        /// True when every sequence's cached state is Stopped, and also true for an empty table.
        /// Stops at the first sequence that is not stopped.
        /// </summary>
        private bool IsSessionStopped()
        {
            bool isStopped = true;
            foreach (KeyValuePair<String, SequenceControl> kvp in _sequenceTable)
            {
                isStopped &= kvp.Value.State == SequenceState.Stopped;
                if (!isStopped)
                {
                    break;
                }
            }
            return isStopped;
        }

        private void RegisterEvents()
        {
            // Subscriptions are keyed by _sessionId, so it must hold the deployed session's ID
            // before this runs.
            _server.RegisterForSequenceStateChangeEvent(_sessionId, this.OnSequenceStateChange);
            _server.RegisterForSequenceCompleteEvent(_sessionId, this.OnSequenceComplete);
            _server.RegisterForSessionUndeployEvent(_sessionId, this.OnUndeploy);
        }

        private void UnregisterEvents()
        {
            // Must use the same _sessionId that was used to register. For that reason OnUndeploy
            // calls this before clearing the ID.
            _server.UnregisterForSequenceStateChangeEvent(_sessionId, this.OnSequenceStateChange);
            _server.UnregisterForSequenceCompleteEvent(_sessionId, this.OnSequenceComplete);
            _server.UnregisterForSessionUndeployEvent(_sessionId, this.OnUndeploy);
        }
        #endregion

        /// <summary>
        /// On any failure the channel is disposed and the exception is rethrown. server stays null
        /// if GetClientServer itself throws.
        /// </summary>
        internal static void MakeClientConnection(String address, out ClientStimulusProfileSessionServer server)
        {
            server = null;
            try
            {
                server = ClientServerManager<ClientStimulusProfileSessionServer>.TheInstance.GetClientServer(address);
                server.MakeConnection();
            }
            catch (Exception)
            {
                if (server != null)
                {
                    server.DisposeChannel();
                }
                throw;
            }
        }

         internal static void MakeClientFileTransferConnection(String address, out ClientIFileTransferServices server)
        {
            server = null;
            try {
                server = ClientServerManager<ClientIFileTransferServices>.TheInstance.GetClientServer(address);
                server.MakeConnection();
            }
            catch (Exception) {
                if (server != null) {
                    server.DisposeChannel();
                }
                throw;
            }
        }

        #region Constructor
        /// <summary>
        /// Constructor for a Stimulus Profile Session object.  This constructor should be used to
        /// create a new object from a list of Sequence Call Info objects (which can be extracted from
        /// NIWorkspace files).
        /// </summary>
        /// <param name="name">Name of the Stimulus Profile Session.  This does not have to match
        /// the name of the workspace file that this session comes from.</param>
        /// <param name="sequences">List of information objects about each sequence within this session.
        /// This is typically initialized from Workspace.GetStimulusProfileSessionData.  These objects
        /// can also be manually modified to update parameters, etc.</param>
        /// <param name="description">Optional description of the session.</param>
        /// <param name="gateway_ip_address">IP address of the gateway, used to connect and to send file references</param>
        public StimulusProfileSessionImpl(string name, SequenceCallInfo[] sequences, string description, string gateway_ip_address)
        {
            _name = name;
            // _deployed is false before InitializeData, so each SequenceControl sets itself to
            // Idle without querying the server. Events are not registered until Deploy.
            _deployed = false;
            _sessionId = string.Empty;
            _description = description;
            // The connection must exist before InitializeData, which may call GetOwningTarget or
            // GetDefaultTarget.
            MakeClientConnection(gateway_ip_address, out _server);
            _gatewayIpAddress = gateway_ip_address;
            this.InitializeData(sequences);
        }

        /// <summary>
        /// Constructor for a Stimulus Profile Session object.  This constructor should be used to
        /// return an interface for a previously deployed stimulus profile session.  Settings will
        /// be read from the server for this Stimulus Profile Session.
        /// </summary>
        /// <param name="session_id">Session ID of a previously deployed Stimulus Profile Session.</param>
        /// <param name="gateway_ip_address">IP address of the gateway, used to connect and to send file references</param>
        public StimulusProfileSessionImpl(string session_id, string gateway_ip_address)
        {
            // _sessionId is set first because GetSessionData and RegisterEvents both use it.
            _sessionId = session_id;
            _gatewayIpAddress = gateway_ip_address;
            MakeClientConnection(gateway_ip_address, out _server);

            SequenceCallInfo[] sequences;
            StimulusProfileSessionData sessionData;
            _server.GetSessionData(_sessionId, out sessionData, out _deployed);
            if (!_deployed)
            {
                // This constructor only attaches to a session the server reports as deployed.
                throw new StimulusProfileSessionNotDeployedException();
            }

            List<SequenceCallInfo> sequenceList = new List<SequenceCallInfo>(sessionData.SequenceCalls.Length);
            foreach (SequenceCallInfoType info in sessionData.SequenceCalls)
            {
                sequenceList.Add(SequenceCallInfo.FromSequenceCallInfoType(info));
            }
            sequences = sequenceList.ToArray();
            
            // With _deployed true, each SequenceControl queries its current state from the server
            // here, and a server error throws. The table is filled before RegisterEvents, so
            // incoming events can find their sequences.
            InitializeData(sequences);
            RegisterEvents();

            _description = sessionData.Description;
            _name = sessionData.Name;
        }
        #endregion

        #region Public Events
        public event DOnSessionComplete SessionComplete;
        public event DOnSessionUndeploy SessionUndeploy;
        #endregion
        #region Internal Events
        internal void OnSequenceStateChange(
            String sequence_name,
            byte state,
            bool aborted)
        {
            // Enum.ToObject does not validate. A byte with no matching SequenceState member is
            // kept as a raw value.
            SequenceState iState = (SequenceState)Enum.ToObject(typeof(SequenceState), state);
            SequenceControl seq;
            // Events for names not in this session are ignored.
            if (_sequenceTable.TryGetValue(sequence_name, out seq))
            {
                seq.OnStateChange(iState, aborted);
            }
        }
        
        internal void OnSequenceComplete(
            String sequence_name,
            DataValue return_value,
            bool aborted,
            Int32 error_code,
            String error_source)
        {
            SequenceControl seq;
            if (_sequenceTable.TryGetValue(sequence_name, out seq))
            {
                // Completion does not change a sequence's state. The check below relies on
                // state-change events having already marked each sequence Stopped.
                seq.OnSequenceComplete(return_value, aborted, error_code, error_source);
                if (IsSessionStopped())
                {
                    if (SessionComplete != null)
                    {
                        SessionComplete(this, System.EventArgs.Empty);
                    }
                }

            }
        }

        internal void OnUndeploy()
        {
            // Unregistering has to happen while _sessionId still holds the old ID.
            UnregisterEvents();
            _deployed = false;
            _sessionId = string.Empty;

            // _deployed is already false here, so RefreshState sets each sequence to Idle without
            // a server call.
            foreach (SequenceControl seq in _sequenceTable.Values)
            {
                seq.RefreshState();
            }

            if (SessionUndeploy != null)
            {
                SessionUndeploy(this, System.EventArgs.Empty);
            }
        }
        #endregion
        #region Public Methods
        /// <summary>Deploys the session to all relevant targets</summary>
        /// <param name="auto_start">If truem, session will start immediately after deployment.</param>
        /// <param name="session_id">Outputs the session ID for the deployed stimulus profile session.</param>
        /// <param name="error">Outputs any error that occurred during deployment.</param>
        public void Deploy(
            Boolean auto_start,
            out String session_id,
            out Error error)
        {
            // Already deployed: the call reports AlreadyDeployed and returns the existing session
            // ID.
            if (!_deployed)
            {
                List<SequenceCallInfoType> seqCalls = new List<SequenceCallInfoType>();
                List<String> names = new List<string>();

                HashSet<String> fileReferencesSet = new HashSet<String>();
                Dictionary<string, string> packagePaths = new Dictionary<string, string>();

                foreach (KeyValuePair<String, SequenceControl> kvp in _sequenceTable)
                {
                    // Only RemoteSequenceCallInfo entries need a packaged zip and file uploads.
                    // Other sequence calls are passed through as they are.
                    RemoteSequenceCallInfo seqCall = kvp.Value.Sequence as RemoteSequenceCallInfo;
                    bool isPluginSequenceCall = seqCall != null;

                    if (isPluginSequenceCall)
                    {
                        // The first plugin sequence without a zip aborts the deployment before
                        // anything is uploaded or deployed.
                        if (String.IsNullOrEmpty(seqCall.ZipPath))
                        {
                            session_id = null;
                            error = new Error(ErrorCode.SequencePathMustBeZipPath, "All top-level sequences must be packaged and included in list to deploy");
                            return;
                        }
                        // HashSet.Add returns false for a zip that is already listed, so
                        // packagePaths never gets a duplicate key. The first sequence using a zip
                        // sets its upload name, e.g. sequence "C:\x\Ramp.nivs" gives "Ramp.zip".
                        if (fileReferencesSet.Add(seqCall.ZipPath)) {
                            packagePaths.Add(seqCall.ZipPath, Path.ChangeExtension(Path.GetFileName(seqCall.SequencePath), ".zip"));
                        }
                        foreach (SequenceParameterAssignmentInfo param in seqCall.ParameterAssignments)
                        {                            
                            ImportedDoubleValueArray doubleArrayInfo = param.Value as ImportedDoubleValueArray;
                            if (doubleArrayInfo != null)
                            {
                                // Imported double-array files are uploaded too. They have no
                                // packagePaths entry and are sent with a null name.
                                fileReferencesSet.Add(doubleArrayInfo.FilePath);
                            }
                        }
                    }
                    seqCalls.Add(kvp.Value.Sequence.ToSequenceCallInfoType(isPluginSequenceCall));
                    names.Add(kvp.Key);
                }

                // A file-transfer connection is opened only when there is something to upload. It
                // is disposed on both the success path and the failure path.
                if (fileReferencesSet.Any()) {
                    ClientIFileTransferServices fileTransferServer;
                    MakeClientFileTransferConnection(_gatewayIpAddress, out fileTransferServer);
                    foreach (String fileRef in fileReferencesSet) {
                        error = fileTransferServer.UploadFile(fileRef, (packagePaths.ContainsKey(fileRef) ? packagePaths[fileRef] : null));
                        // The first failed upload stops the deployment. session_id is null and the
                        // session stays undeployed.
                        if (error) {
                            fileTransferServer.DisposeChannel();
                            session_id = null;
                            return;
                        }
                    }
                    fileTransferServer.DisposeChannel();
                }

                // The last argument tells the server whether files were uploaded for this session.
                StimulusProfileSessionData sessionData = new StimulusProfileSessionData(_name, names.ToArray(), seqCalls.ToArray(), _description, fileReferencesSet.Any());
                error = _server.DeploySession(
                    _targets,
                    sessionData,
                    auto_start,
                    out session_id);

                // On a deploy error, _deployed, _sessionId and the event registrations are left
                // unchanged.
                if (error) 
                {
                    return;
                }
                _deployed = true;
                // _sessionId must be set before RegisterEvents, which keys the subscriptions by
                // it.
                _sessionId = session_id;

                RegisterEvents();

                if (auto_start)
                {
                    // With auto_start, error ends up holding the Run result. The session remains
                    // deployed even if Run fails.
                    Run(out error);
                }
            }
            else
            {
                error = new Error(ErrorCode.StimulusProfileSessionAlreadyDeployedError);
                session_id = _sessionId;
            }
        }

        /// <summary>Deploys the session to all relevant targets</summary>
        /// <param name="auto_start">If true, session will start immediately after deployment.</param>
        /// <param name="session_id">Outputs the session ID for the deployed stimulus profile session.</param>
        /// <exception cref="NationalInstruments.VeriStand.ClientAPI.VeriStandRPCException">A VeriStand communications error.</exception>
        public void Deploy(
            Boolean auto_start,
            out String session_id)
        {
            Error e;
            // Throwing form of the out-error overload. The other parameterless commands below
            // follow the same pattern.
            this.Deploy(auto_start, out session_id, out e);
            if (e)
            {
                throw new VeriStandException(e);
            }
        }

        /// <summary>Undeploys the stimulus profile session from the targets</summary>
        /// <param name="error">Outputs any error that occurred during undeployment</param>
        public void Undeploy(out Error error)
        {
            // _deployed is not cleared here. It is reset in OnUndeploy when the server's undeploy
            // event arrives.
            error = AssertDeployed();            
            if (!error)
            {
                error = _server.UndeploySession(
                    _targets,
                    _sessionId);
            }            
        }

        /// <summary>Undeploys the stimulus profile session from the targets</summary>
        /// <exception cref="NationalInstruments.VeriStand.ClientAPI.VeriStandRPCException">A VeriStand communications error.</exception>
        public void Undeploy()
        {
            Error e;
            this.Undeploy(out e);
            if (e)
            {
                throw new VeriStandException(e);
            }
        }

        /// <summary>Aborts the session on all targets</summary>
        /// <param name="error">Outputs any error that occurred while performing this operation</param>
        public void Abort(out Error error)
        {
            error = AssertDeployed();
            if (!error)
            {
                error = _server.AbortSession(
                    _targets,
                    _sessionId);
            }
        }

        /// <summary>Aborts the session on all targets</summary>
        /// <exception cref="NationalInstruments.VeriStand.ClientAPI.VeriStandRPCException">A VeriStand communications error.</exception>
        public void Abort()
        {
            Error e;
            this.Abort(out e);
            if (e)
            {
                throw new VeriStandException(e);
            }
        }

        /// <summary>Pauses all top level sequences in the session on all targets.
        /// This will result in the state changing to all Paused, however, executing
        /// nested sequence calls and VI calls will continue to execute asynchrounously
        /// until they either finish or hit a Wait Until Next Time Step.</summary>
        /// <param name="error">Outputs any error that occurred while performing this operation</param>
        public void Pause(out Error error)
        {
            error = AssertDeployed();
            if (!error)
            {
                error = _server.PauseSession(
                    _targets,
                    _sessionId);
            }
        }

        /// <summary>Pauses all top level sequences in the session on all targets.
        /// This will result in the state changing to all Paused, however, executing
        /// nested sequence calls and VI calls will continue to execute asynchrounously
        /// until they either finish or hit a Wait Until Next Time Step.</summary>
        /// <exception cref="NationalInstruments.VeriStand.ClientAPI.VeriStandRPCException">A VeriStand communications error.</exception>
        public void Pause()
        {
            Error e;
            this.Pause(out e);
            if (e)
            {
                throw new VeriStandException(e);
            }
        }

        /// <summary>Runs a time step (without progressing the clock) and pauses all top level sequences in the 
        /// session on all targets.</summary>
        /// <param name="error">Outputs any error that occurred while performing this operation</param>
        public void SingleStep(out Error error)
        {
            error = AssertDeployed();
            if (!error)
            {
                error = _server.SingleStepSession(
                    _targets,
                    _sessionId);
            }
        }

        /// <summary>Runs a time step (without progressing the clock) and pauses all top level sequences in the 
        /// session on all targets.</summary>
        /// <exception cref="NationalInstruments.VeriStand.ClientAPI.VeriStandRPCException">A VeriStand communications error.</exception>
        public void SingleStep()
        {
            Error e;
            this.SingleStep(out e);
            if (e)
            {
                throw new VeriStandException(e);
            }
        }

        /// <summary>Stops all top level sequences in the session on all targets.
        /// This will result in the state changing to all Stopping, however, executing
        /// nested sequence calls and VI calls will continue to execute asynchrounously
        /// until they either finish or hit a Wait Until Next Time Step.</summary>
        /// <param name="error">Outputs any error that occurred while performing this operation</param>
        public void Stop(out Error error)
        {
            error = AssertDeployed();
            if (!error)
            {
                error = _server.StopSession(
                    _targets,
                    _sessionId);
            }
        }

        /// <summary>Stops all top level sequences in the session on all targets.
        /// This will result in the state changing to all Stopping, however, executing
        /// nested sequence calls and VI calls will continue to execute asynchrounously
        /// until they either finish or hit a Wait Until Next Time Step.</summary>
        /// <exception cref="NationalInstruments.VeriStand.ClientAPI.VeriStandRPCException">A VeriStand communications error.</exception>
        public void Stop()
        {
            Error e;
            this.Stop(out e);
            if (e)
            {
                throw new VeriStandException(e);
            }
        }

        /// <summary>Runs all top level sequences in the session on all targets.
        /// Once all top level sequences exit, the <see cref='NationalInstruments.VeriStand.ClientAPI.IStimulusProfileSession.SessionComplete'/>
        /// event gets fired.</summary>
        /// <param name="error">Outputs any error that occurred while performing this operation</param>
        public void Run(out Error error)
        {
            error = AssertDeployed();

            // With no sequences, SessionComplete is raised locally without contacting the server,
            // even when not deployed. error still carries the AssertDeployed result.
            if (_sequenceTable.Count == 0)
            {
                if (SessionComplete != null)
                {
                    SessionComplete(this, System.EventArgs.Empty);
                }
            }
            else if(!error)
            {
                // The server is called only when deployed and at least one sequence exists.
                error = _server.RunSession(
                    _targets,
                    _sessionId);
            }
        }

        /// <summary>Runs all top level sequences in the session on all targets.
        /// Once all top level sequences exit, the <see cref='NationalInstruments.VeriStand.ClientAPI.IStimulusProfileSession.SessionComplete'/>
        /// event gets fired.</summary>
        /// <exception cref="NationalInstruments.VeriStand.ClientAPI.VeriStandRPCException">A VeriStand communications error.</exception>
        public void Run()
        {
            Error e;
            this.Run(out e);
            if (e)
            {
                throw new VeriStandException(e);
            }
        }

        /// <summary>Locks the session on all targets until a call to Unlock with the correct password
        /// is performed.  Passing a blank string for <paramref name="old_password"/> will not require a
        /// call to Unlock (the user only needs to call SetActiveStimulusProfileSession to unlock) with the session. </summary>
        /// <param name="old_password">Password used to unlock the session.</param>
        /// <param name="new_password">Password required to unlock the session once locked.</param>
        /// <param name="error">Any error that occurred.</param>
        public void Lock(String old_password, String new_password, out Error error)
        {
            error = AssertDeployed();
            if (!error)
            {
                error = _server.LockSession(_sessionId, old_password, new_password);
            }
        }

        /// <summary>Locks the session on all targets until a call to Unlock with the correct password
        /// is performed.  Passing a blank string for <paramref name="old_password"/> will not require a
        /// call to Unlock (the user only needs to call SetActiveStimulusProfileSession to unlock) with the session. </summary>
        /// <param name="old_password">Password used to unlock the session.</param>
        /// <param name="new_password">Password required to unlock the session once locked.</param>
        /// <exception cref="NationalInstruments.VeriStand.ClientAPI.VeriStandRPCException">A VeriStand communications error.</exception>
        public void Lock(String old_password, String new_password)
        {
            Error e;
            this.Lock(old_password, new_password, out e);
            if (e)
            {
                throw new VeriStandException(e);
            }
        }

        /// <summary>Unlocks the session using password</summary>
        /// <param name="password">Password to unlock the session</param>
        /// <param name="error">Any error that occurred.</param>
        public void Unlock(String password, out Error error)
        {
            error = AssertDeployed();
            if (!error)
            {
                error = _server.UnlockSession(_sessionId, password);
            }
        }

        /// <summary>Unlocks the session using password</summary>
        /// <param name="password">Password to unlock the session</param>
        /// <exception cref="NationalInstruments.VeriStand.ClientAPI.VeriStandRPCException">A VeriStand communications error.</exception>
        public void Unlock(String password)
        {
            Error e;
            this.Unlock(password, out e);
            if (e)
            {
                throw new VeriStandException(e);
            }
        }

        internal SequenceState GetSequenceState(SequenceControl seq, out Error error)
        {
            this.AssertDeployed();
            Byte state;
            // The state byte is converted the same way as in OnSequenceStateChange.
            error = _server.GetSequenceState(seq.Sequence.Target, _sessionId, seq.Name, out state);
            
            return (SequenceState)Enum.ToObject(typeof(SequenceState), state);
        }

        internal void AbortSequence(SequenceControl seq, out Error error)
        {
            error = AssertDeployed();
            if (!error)
            {
                error = _server.AbortSequence(seq.Sequence.Target, _sessionId, seq.Name);
            }
        }

        internal void StopSequence(SequenceControl seq, out Error error)
        {
            error = AssertDeployed();
            if (!error)
            {
                error = _server.StopSequence(seq.Sequence.Target, _sessionId, seq.Name);
            }
        }

        internal void SingleStepSequence(SequenceControl seq, out Error error)
        {
            error = AssertDeployed();
            if (!error)
            {
                error = _server.SingleStepSequence(seq.Sequence.Target, _sessionId, seq.Name);
            }
        }

        internal void PauseSequence(SequenceControl seq, out Error error)
        {
            error = AssertDeployed();
            if (!error)
            {
                error = _server.PauseSequence(seq.Sequence.Target, _sessionId, seq.Name);
            }
        }

        internal void RunSequence(SequenceControl seq, out Error error)
        {
            error = AssertDeployed();
            if (!error)
            {
                error = _server.RunSequence(seq.Sequence.Target, _sessionId, seq.Name);
            }
        }

        internal DataValue GetSequenceReturnValue(SequenceControl seq, out Error error)
        {
            error = AssertDeployed();
            DataValue val;
            if (!error)
            {
                error = _server.GetSequenceReturnValue(seq.Sequence.Target, _sessionId, seq.Name, out val);
            }
            else
            {
                // When not deployed, a VoidValue is returned together with the error.
                val = new VoidValue();
            }
            return val;
        }

        internal Double GetSequenceTime(SequenceControl seq, out Error error)
        {
            error = AssertDeployed();
            Double t;
            if (!error)
            {
                error = _server.GetSequenceTime(seq.Sequence.Target, _sessionId, seq.Name, out t);
            }
            else
            {
                // When not deployed, NaN is returned together with the error.
                t = Double.NaN;
            }
            return t;
        }
        #endregion

        #region Public Properties
        /// <summary>Is session locked?</summary>
        public Boolean Locked
        {
            get
            {
                // An undeployed session reports false without a server call. A server error throws
                // even though this is a property getter.
                if (_deployed)
                {
                    Boolean locked_val;
                    Error error = _server.IsSessionLocked(_sessionId, out locked_val);
                    if (error)
                    {
                        throw new VeriStandException(error);
                    }

                    return locked_val;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>Is session deployed</summary>
        public Boolean Deployed
        {
            get
            {
                return _deployed;
            }
        }

        /// <summary>Gets an object to control the sequence call in the profile session</summary>
        /// <param name="sequence_name">Name of the Sequence in the StimulusProfileSession</param>
        [System.Runtime.CompilerServices.IndexerName("Sequence")]
        public ISequenceControl this[String sequence_name]
        {
            get 
            {
                SequenceControl val;
                // The key is the generated name such as "Ramp:1", not the sequence file name.
                // Unknown names throw SequenceNotFoundException.
                if (_sequenceTable.TryGetValue(sequence_name, out val))
                {
                    return val;
                }
                else
                {
                    throw new SequenceNotFoundException(sequence_name);
                }
            }
        }

        /// <summary>Description of the stimulus profile session.</summary>
        public String Description
        {
            get { return _description; }
        }

        /// <summary>List of sequences in the session.</summary>
        public String[] SequenceNames
        {
            get 
            {
                // Returns a copy in the order the sequences were given, so callers cannot change
                // the internal list.
                return _sequenceNames.ToArray();
            }
        }

        /// <summary>Name of the Stimulus Profile Session.</summary>
        public String Name
        {
            get { return _name; }
        }
        #endregion

        /// <summary>
        /// Handle for one sequence call in the session. Commands are forwarded to the owner with
        /// this sequence's target and generated name. _state is a cached value, updated by
        /// state-change events or by RefreshState.
        /// </summary>
        internal class SequenceControl : ISequenceControl
        {
            private SequenceCallInfo _sequenceCallInfo;
            private StimulusProfileSessionImpl _owner;
            private String _name;
            private SequenceState _state;
            private Int32 _instance;

            internal SequenceControl(StimulusProfileSessionImpl owner, SequenceCallInfo seq_call, String name, Int32 instance)
            {
                _owner = owner;
                _sequenceCallInfo = seq_call;
                _name = name;
                _instance = instance;
                // Queries the server when the owner is already deployed, and a server error throws
                // from the constructor. Otherwise the state is Idle.
                RefreshState();
            }

            public event DOnSequenceStateChange StateChange;
            public event DOnSequenceComplete SequenceComplete;

            internal void OnStateChange(SequenceState new_state, Boolean aborted)
            {
                // The state is stored before handlers run, so State already reads new_state inside
                // a StateChange handler.
                _state = new_state;
                SequenceStateChangeEventArgs args = new SequenceStateChangeEventArgs(new_state, aborted);
                if (StateChange != null)
                {
                    StateChange(this, args);
                }
            }
            internal void OnSequenceComplete(DataValue return_value, bool aborted, Int32 error_code, String error_source)
            {
                // In the default unchecked context the int is reinterpreted as UInt32, so -1
                // becomes 4294967295.
                SequenceCompleteEventArgs args = new SequenceCompleteEventArgs(return_value, aborted, new Error((UInt32)error_code, error_source));
                if (SequenceComplete != null)
                {
                    SequenceComplete(this, args);
                }
            }

            public SequenceCallInfo Sequence { get { return _sequenceCallInfo; } }
            public String Name { get { return _name; } }
            public int InstanceNumber { get { return _instance; } }
            public SequenceState State { get { return _state; } }
            public IStimulusProfileSession Owner { get { return _owner; } }

            public void Run(out Error error)
            {
                _owner.RunSequence(this, out error);
            }

            public void Run()
            {
                Error error;
                Run(out error);
                if (error)
                {
                    throw new VeriStandException(error);
                }
            }

            public void Pause(out Error error)
            {
                _owner.PauseSequence(this, out error);
            }

            public void Pause()
            {
                Error error;
                this.Pause(out error);
                if (error)
                {
                    throw new VeriStandException(error);
                }
            }

            public void Stop(out Error error)
            {
                _owner.StopSequence(this, out error);
            }

            public void Stop()
            {
                Error error;
                this.Stop(out error);
                if (error)
                {
                    throw new VeriStandException(error);
                }
            }

            public void SingleStep(out Error error)
            {
                _owner.SingleStepSequence(this, out error);
            }

            public void SingleStep()
            {
                Error error;
                this.SingleStep(out error);
                if (error)
                {
                    throw new VeriStandException(error);
                }
            }

            public void Abort(out Error error)
            {
                _owner.AbortSequence(this, out error);
            }

            public void Abort()
            {
                Error error;
                this.Abort(out error);
                if (error)
                {
                    throw new VeriStandException(error);
                }
            }

            public DataValue GetReturnValue(out Error error)
            {
                return _owner.GetSequenceReturnValue(this, out error);
            }

            public DataValue GetReturnValue()
            {
                Error error;
                DataValue returnValue = this.GetReturnValue(out error);
                if (error)
                {
                    throw new VeriStandException(error);
                }

                return returnValue;
            }

            public double GetSequenceTime(out Error error)
            {
                return _owner.GetSequenceTime(this, out error);
            }

            public double GetSequenceTime()
            {
                Error error;
                double sequenceTime = this.GetSequenceTime(out error);
                if (error)
                {
                    throw new VeriStandException(error);
                }
                return sequenceTime;
            }

            /// <summary>
            /// Called on construction and after undeploy. Throws VeriStandException if the server
            /// query fails.
            /// </summary>
            internal void RefreshState()
            {
                if (_owner.Deployed)
                {
                    Error error;
                    this._state = _owner.GetSequenceState(this, out error);
                    if (error)
                    {
                        throw new VeriStandException(error);
                    }
                }
                else
                {
                    this._state = SequenceState.Idle;
                }
            }
        }
    }
}
