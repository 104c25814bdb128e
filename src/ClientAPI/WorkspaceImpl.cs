/*
 * Implements the workspace operations by forwarding each call to a data-services client obtained
 * for the given address, in most cases returning its Error unchanged. The constructor connects and
 * hooks the client's system-state, gateway-status, gateway-error and target-state callbacks to the
 * base class's handlers, and the finalizer unhooks them. A few methods convert the byte states the
 * client returns into SystemState or TargetState. The UDP stream deploy turns exceptions into an
 * Error, so the UDPChannelStreamSessionImpl objects this class creates always get a result back.
 */
using System;
using System.Net.Sockets;
using NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.ClientAPI
{
    internal class WorkspaceImpl : WorkspaceBase
    {
        private IDataServicesClient _server;

        public WorkspaceImpl(String address) : base(address)
        {
            // If connecting or hooking a callback throws, the channel obtained so far is disposed
            // before the exception is rethrown. When the lookup itself fails, _server is still
            // null and nothing is disposed.
            try
            {
                _server = ClientServerManagerInstances.GetDataServices(address);
                _server.MakeConnection();
                this._server.ClientCallbackOnSystemStateChange += new DOnSystemStateChange(this.InvokeOnSystemStateChange);
                this._server.ClientCallbackOnGatewayStatusNotification += new DOnGatewayStatusNotification(this.InvokeOnGatewayStatusNotification);
                this._server.ClientCallbackOnGatewayErrorNotification += new DOnGatewayErrorNotification(this.InvokeOnGatewayErrorNotification);
                this._server.ClientCallbackOnTargetStateChange += new EventHandler<TargetStateChangeEventArgs>(TargetStateChangeEventHandler);
            }
            catch(Exception)
            {
                _server?.DisposeChannel();
                throw;
            }
        }

        ~WorkspaceImpl()
        {
            if (_server != null)
            {
                this._server.ClientCallbackOnSystemStateChange -= new DOnSystemStateChange(this.InvokeOnSystemStateChange);
                this._server.ClientCallbackOnGatewayStatusNotification -= new DOnGatewayStatusNotification(this.InvokeOnGatewayStatusNotification);
                this._server.ClientCallbackOnGatewayErrorNotification -= new DOnGatewayErrorNotification(this.InvokeOnGatewayErrorNotification);
                this._server.ClientCallbackOnTargetStateChange -= new EventHandler<TargetStateChangeEventArgs>(TargetStateChangeEventHandler);
            }
        }

        public override Error GetEngineState(out SystemState state, out String workspace_file, out String systemdefinition_file, out String ip_address)
        {
            // Idle is the fallback: the server's byte is cast only when no error is reported, so
            // on failure the caller sees Idle.
            state = SystemState.Idle;
            Byte iState;
            Error e = this._server.GetEngineState(out iState, out workspace_file, out systemdefinition_file, out ip_address);
            if (!e.IsError)
            {
                state = (SystemState)iState;
            }
            return e;
        }

        public override Error GetSystemState(out SystemState state, out String systemdefinition_file, out String[] targets)
        {
            state = SystemState.Idle;
            Byte iState;
            // Uses the three-output GetEngineState overload, which reports the targets instead of
            // the workspace file and IP address.
            Error e = this._server.GetEngineState(out iState, out systemdefinition_file, out targets);
            if (!e.IsError)
            {
                state = (SystemState)iState;
            }
            return e;
        }

        public override Error RunWorkspaceFile(string file_path, bool launchworkspace, bool deploysystemdefinition, uint timeout, string user_name, string password)
        {
            return this._server.RunWorkspaceFile(file_path, launchworkspace, deploysystemdefinition, timeout, user_name, password);
        }

        public override Error ConnectToSystem(String systemdefinition_file_path, DeployOptions options)
        {
            // Unpacks DeployOptions into the client's separate parameters, including
            // FilteredTargets and DoNotStartModels.
            return this._server.ConnectToSystem(systemdefinition_file_path, options.DeploySystemDefinition,
                options.Timeout, options.CalibrationFilePath, options.FilteredTargets, options.DoNotStartModels);
        }

        public override Error ReconnectToSystem(String target, DeployOptions options)
        {
            // Only the deploy flag, timeout and calibration file are passed on; FilteredTargets
            // and DoNotStartModels from the options are not used when reconnecting a single
            // target.
            return this._server.ReconnectToSystem(target, options.DeploySystemDefinition, options.Timeout,
                options.CalibrationFilePath);
        }

        public override Error DisconnectTarget(String target, Boolean undeploy_system_definition)
        {
            return this._server.DisconnectTarget(target, undeploy_system_definition);
        }

        public override Error DisconnectFromSystem(String password, Boolean undeploy_system_definition)
        {
            return this._server.DisconnectFromSystem(password, undeploy_system_definition);
        }

        public override void AsyncDisconnectFromSystem(string password, bool undeploy_system_definition)
        {
            this._server.AsyncDisconnectFromSystem(password, undeploy_system_definition);
        }

        public override Error LockConnection(String old_password, String new_password)
        {
            return this._server.LockConnection(old_password, new_password);
        }

        public override Error UnlockConnection(String password)
        {
            // Unlocking is done through LockConnection, with the given password as the old one and
            // an empty string as the new one.
            return this._server.LockConnection(password, String.Empty);
        }

        public override Error GetMultipleChannelValues(String[] names, out Double[] newValues)
        {
            return this._server.GetMultipleChannelValues(names, out newValues);
        }

        public override Error GetChannelVectorValues(String channel, out UInt32 rowDim, out UInt32 colDim, out Double[] values)
        {
            return this._server.GetChannelVectorValues(channel, out rowDim, out colDim, out values);
        }

        public override Error GetChannelValues(String[] names, out DataArray[] values)
        {
            return this._server.GetChannelValues(names, out values);
        }

        public override Error SetMultipleChannelValues(String[] names, Double[] values)
        {
            return this._server.SetMultipleChannelValues(names, values);
        }

        public override Error SetChannelVectorValues(String channel, Double[] newValues)
        {
            return this._server.SetChannelVectorValues(channel, newValues);
        }

        public override Error SetChannelValues(String[] names, DataArray[] newVals)
        {
            return this._server.SetChannelValues(names, newVals);
        }

        public override Error GetMultipleSystemNodesData(String[] names, out NodeInfo[] infos)
        {
            return this._server.GetMultipleSystemNodesData(names, out infos);
        }

        public override Error GetSystemNodeChildren(String nodeName, out NodeInfo[] nodes)
        {
            return this._server.GetSystemNodeChildren(nodeName, out nodes);
        }

        public override Error GetAliasList(out String[] aliases, out String[] channels)
        {
            return this._server.GetAliasList(out aliases, out channels);
        }

        public override IUDPChannelStreamSession GetIUDPChannelStreamSession(String[] channels)
        {
            // Each call returns a new, undeployed session object subscribed to this workspace's
            // system-state event; nothing is sent to the server until that object is deployed.
            return new UDPChannelStreamSessionImpl(this, channels);
        }

        internal Error DeployUDPChannelStreamSession(
            String[] channels,
            Double maxRate,
            Boolean multicast,
            UInt16 clientPort,
            ByteOrder byteOrder,
            out String address,
            out UInt16 port,
            out Int32 max_packet_size,
            out Int32[] channel_ids,
            out Int32[] packet_ids,
            out Int64[] streamIds)
        {
            Error e;
            try
            {
                // The ByteOrder enum is sent to the client as a byte.
                e = this._server.DeployUDPChannelStreamSession(channels, maxRate, multicast,
                    clientPort, (Byte)byteOrder, out address, out port, out max_packet_size, out channel_ids,
                    out packet_ids, out streamIds);
            }
            catch (Exception ex)
            {
                // An exception from the client becomes an Error, and every output gets an empty
                // default: an empty address, zero port and size, empty id arrays and null stream
                // ids. This way every out parameter is assigned and the caller can test the Error
                // alone.
                e = new Error(ex);
                address = String.Empty;
                port = 0;
                max_packet_size = 0;
                channel_ids = new Int32[0];
                packet_ids = new Int32[0];
                streamIds = null;
            }

            return e;
        }

        internal Error UndeployUDPChannelStreamSession(Int64[] streamIds)
        {
            // Unlike deploy, exceptions from the client are not caught here and reach the caller;
            // the stream session's finalizer ignores them when it calls this.
            return this._server.UndeployUDPChannelStreamSession(streamIds);
        }

        public override Error StartDataLogging(String configuration_name, LogInfo logging_configuration)
        {
            return _server.StartDataLogging(configuration_name, logging_configuration);
        }

        public override Error StopDataLogging(String configuration_name)
        {
            return _server.StopDataLogging(configuration_name);
        }

        public override Error GetTargetState(string target, out TargetState state)
        {
            Byte iState = (Byte)TargetState.Running;
            // The server's byte is cast to TargetState whether or not an error comes back, so
            // callers should check the Error before using the state; there is no Idle-style
            // fallback as in GetEngineState.
            Error error = _server.GetTargetState(target, out iState);
            state = (TargetState)iState;
            return error;
        }

        public override Error GetSystemDefinitionMD5Checksum(out string md5)
        {
            return this._server.GetSystemDefinitionMD5Checksum(out md5);
        }

        public override Error RestartEngine(string ip, string os)
        {
            return this._server.RestartEngine(ip, os);
        }
    }
}
