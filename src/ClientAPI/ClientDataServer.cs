/*
 * Wraps the VeriStand data service on the client side. Each public operation calls MakeConnection,
 * forwards its arguments unchanged to _proxy, and returns the server's Error result together with
 * any out values. If a forwarded call throws, the channel is disposed and the exception is
 * rethrown, so the caller sees the failure and the next call again starts with MakeConnection.
 * Channel-value setters that return Error.Code 0 are also replayed into the workspace recorder of
 * ClientMacroRecorder. Server callbacks arrive through IDataServiceStatusCallback and are raised
 * again as events; because CallbackBehavior turns off UseSynchronizationContext, handlers run on
 * WCF callback threads and not on a captured UI context.
 */
namespace NationalInstruments.VeriStand.ClientAPI;

using System;
using System.ServiceModel;

/// <summary>
/// A class communicating with the data server.
/// </summary>
[CallbackBehavior(UseSynchronizationContext = false)]
internal class ClientDataServer : ServiceClient<Contracts.IDataServices2>, Contracts.IDataServices2, Contracts.IDataServiceStatusCallback, IDataServicesClient, IClientServer
{
    /// <summary>
    /// Passes the "DataServer" service name, the caller's address and the VeriStand server location
    /// to InitializeChannel; call this before any of the forwarding methods below, which all use
    /// MakeConnection and _proxy.
    /// </summary>
    public void InitializeServer(string address)
    {
        InitializeChannel("DataServer", address, Contracts.ServerServiceLocation.VeriStandServer);
    }

    #region IDataServices2 Members
    /// <summary>
    /// Converts the public LogInfo to the contract LogInfoType before any connection is made, so an
    /// exception from that conversion reaches the caller without disposing the channel; the
    /// overload below makes the remote call.
    /// </summary>
    public Error StartDataLogging(string configuration_name, LogInfo logging_configuration)
    {
        return StartDataLogging(configuration_name, logging_configuration.toLogInfoType());
    }

    public Error StartDataLogging(string configuration_name, Contracts.LogInfoType logging_configuration)
    {
        try
        {
            // MakeConnection sits inside the try, so a failure to connect also goes through the
            // catch and disposes the channel.
            MakeConnection();
            return _proxy.StartDataLogging(configuration_name, logging_configuration);
        }
        catch (Exception)
        {
            // The channel is disposed before the rethrow, and the bare throw keeps the original
            // exception type and stack trace; every forwarding method in these clients repeats
            // this pattern.
            DisposeChannel();
            throw;
        }
    }

    /// <summary>
    /// The ip and os strings go to the server as given; the result is the server's Error,
    /// unchanged.
    /// </summary>
    public Error RestartEngine(string ip, string os)
    {
        try
        {
            MakeConnection();
            return _proxy.RestartEngine(ip, os);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    public Error StopDataLogging(string configuration_name)
    {
        try
        {
            MakeConnection();
            return _proxy.StopDataLogging(configuration_name);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    /// <summary>
    /// Every result comes back through out parameters: the stream address and port, the packet
    /// size, and the channel, packet and stream id arrays. The streamIds array has the type that
    /// UndeployUDPChannelStreamSession takes.
    /// </summary>
    public Error DeployUDPChannelStreamSession(string[] channels, double maxRate, bool multicast, ushort clientPort, byte byteOrder,
            out string address, out ushort port, out int max_packet_size, out int[] channel_ids, out int[] packet_ids, out long[] streamIds)
    {
        try
        {
            MakeConnection();
            return _proxy.DeployUDPChannelStreamSession(channels, maxRate, multicast, clientPort, byteOrder,
                out address, out port, out max_packet_size, out channel_ids, out packet_ids, out streamIds);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    public Error UndeployUDPChannelStreamSession(long[] streamIds)
    {
        try
        {
            MakeConnection();
            return _proxy.UndeployUDPChannelStreamSession(streamIds);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    /// <summary>
    /// This overload reports the workspace file, the system definition file and an IP address along
    /// with the state byte.
    /// </summary>
    public Error GetEngineState(out byte state, out string workspace_file, out string systemdefinition_file, out string ip_address)
    {
        try
        {
            MakeConnection();
            return _proxy.GetEngineState(out state, out workspace_file, out systemdefinition_file, out ip_address);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }


    /// <summary>
    /// This overload differs from the one above in its outputs: it returns the system definition
    /// file and a target name array instead of a workspace file and an IP address.
    /// </summary>
    public Error GetEngineState(out byte state, out string systemdefinition_file, out string[] targets)
    {
        try
        {
            MakeConnection();
            return _proxy.GetEngineState(out state, out systemdefinition_file, out targets);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    /// <summary>
    /// The timeout, user name and password are forwarded unchanged; no check or conversion happens
    /// on the client side.
    /// </summary>
    public Error RunWorkspaceFile(string file_path, bool launch_workspace, bool deploy_systemdefinition, uint timeout, string user_name, string password)
    {
        try
        {
            MakeConnection();
            return _proxy.RunWorkspaceFile(file_path, launch_workspace, deploy_systemdefinition, timeout, user_name, password);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }


    /// <summary>
    /// filteredTargets and do_not_start_models are sent unchanged together with the file path, the
    /// deploy flag, the timeout and the calibration file path.
    /// </summary>
    public Error ConnectToSystem(string file_path, bool deploy, uint timeout, string calibrationFilePath, string[] filteredTargets, bool do_not_start_models)
    {
        try
        {
            MakeConnection();
            return _proxy.ConnectToSystem(file_path, deploy, timeout, calibrationFilePath, filteredTargets, do_not_start_models);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }


    /// <summary>
    /// Works on one named target instead of a system definition file path; the other arguments are
    /// forwarded as given.
    /// </summary>
    public Error ReconnectToSystem(string target, bool deploy, uint timeout, string calibrationFilePath)
    {
        try
        {
            MakeConnection();
            return _proxy.ReconnectToSystem(target, deploy, timeout, calibrationFilePath);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    public Error DisconnectTarget(string target, bool undeploy_system_definition)
    {
        try
        {
            MakeConnection();
            return _proxy.DisconnectTarget(target, undeploy_system_definition);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    /// <summary>
    /// Shorthand for DisconnectFromSystem with undeploy set to false; the connect and dispose
    /// handling in that method also covers this call.
    /// </summary>
    public Error StopWorkspaceFile(string password)
    {
        return DisconnectFromSystem(password, false);
    }

    public Error DisconnectFromSystem(string password, bool undeploy)
    {
        try
        {
            MakeConnection();
            return _proxy.DisconnectFromSystem(password, undeploy);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }

    }

    /// <summary>
    /// There is no try/catch here, unlike the other calls, so an exception from MakeConnection or
    /// from the proxy reaches the caller and the channel is not disposed.
    /// </summary>
    public void AsyncDisconnectFromSystem(string password, bool undeploy)
    {
        MakeConnection();
        // For asynchronous request we do not dispose the channel after the server terminates the session.
        _proxy.AsyncDisconnectFromSystem(password, undeploy);
    }


    /// <summary>
    /// Forwards both passwords to LockConnection, which does the connect and dispose handling.
    /// </summary>
    public Error LockWorkspaceFile(string old_password, string new_password)
    {
        return LockConnection(old_password, new_password);
    }


    public Error LockConnection(string old_password, string new_password)
    {
        try
        {
            MakeConnection();
            return _proxy.LockConnection(old_password, new_password);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }


    /// <summary>
    /// The values array comes from the server; its length is whatever the server sends back.
    /// </summary>
    public Error GetMultipleChannelValues(string[] channels, out double[] values)
    {
        try
        {
            MakeConnection();
            return _proxy.GetMultipleChannelValues(channels, out values);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    /// <summary>
    /// Returns the channel's values as one flat double array, with rowDim and colDim as separate
    /// out values.
    /// </summary>
    public Error GetChannelVectorValues(string channel, out uint rowDim, out uint colDim, out double[] values)
    {
        try
        {
            MakeConnection();
            return _proxy.GetChannelVectorValues(channel, out rowDim, out colDim, out values);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    public Error SetMultipleChannelValues(string[] name, double[] newVal)
    {
        try
        {
            MakeConnection();
            Error e = _proxy.SetMultipleChannelValues(name, newVal);
            // Recording happens only when the server reports code 0. A nonzero code is returned
            // without being recorded, and an exception jumps to the catch before reaching this
            // point.
            if (e.Code == 0)
            {
                // The same name and value arrays are replayed into the macro recorder's workspace,
                // so the recording contains only writes the server accepted.
                ClientMacroRecorder.TheInstance.Workspace.SetMultipleChannelValues(name, newVal);
            }
            return e;
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    /// <summary>
    /// Uses the same record-on-success steps as SetMultipleChannelValues, but for the values of a
    /// single channel.
    /// </summary>
    public Error SetChannelVectorValues(string channel, double[] newValues)
    {
        try
        {
            MakeConnection();
            Error e = _proxy.SetChannelVectorValues(channel, newValues);
            if (e.Code == 0)
            {
                ClientMacroRecorder.TheInstance.Workspace.SetChannelVectorValues(channel, newValues);
            }
            return e;
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    /// <summary>
    /// The DataArray variant of the setters; on code 0 it is recorded through the workspace
    /// recorder's SetChannelValues with the same arguments.
    /// </summary>
    public Error SetChannelValues(string[] parameters, DataArray[] values)
    {
        try
        {
            MakeConnection();
            Error e = _proxy.SetChannelValues(parameters, values);
            if (e.Code == 0)
            {
                ClientMacroRecorder.TheInstance.Workspace.SetChannelValues(parameters, values);
            }
            return e;
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    /// <summary>
    /// Wraps the contract NodeInfoType results in NodeInfo objects; the connection and dispose
    /// handling is in the overload this method calls.
    /// </summary>
    public Error GetMultipleSystemNodesData(string[] nodeNames, out NodeInfo[] infos)
    {
        // The empty array only gives the variable a starting value; the out argument of the next
        // call always replaces it.
        Contracts.NodeInfoType[] rawData = new Contracts.NodeInfoType[0];
        Error e = GetMultipleSystemNodesData(nodeNames, out rawData);

        // The conversion runs even when e holds a nonzero code, so callers need to check e as well
        // as infos. For example, two NodeInfoType entries from the server give a two-element infos
        // array in the same order.
        infos = new NodeInfo[rawData.GetLength(0)];
        int x = 0;
        foreach (Contracts.NodeInfoType nodeData in rawData)
        {
            // x advances together with the foreach, so each converted entry keeps its index from
            // rawData.
            infos[x] = new NodeInfo(nodeData);
            x++;
        }

        return e;
    }

    public Error GetMultipleSystemNodesData(string[] nodeNames, out Contracts.NodeInfoType[] infos)
    {
        try
        {
            MakeConnection();
            return _proxy.GetMultipleSystemNodesData(nodeNames, out infos);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    /// <summary>
    /// Does the same wrapping as GetMultipleSystemNodesData, but for the children of a single node.
    /// </summary>
    public Error GetSystemNodeChildren(string nodeName, out NodeInfo[] nodes)
    {
        Contracts.NodeInfoType[] rawData = new Contracts.NodeInfoType[0];
        Error e = GetSystemNodeChildren(nodeName, out rawData);

        nodes = new NodeInfo[rawData.GetLength(0)];
        int x = 0;
        foreach (Contracts.NodeInfoType nodeData in rawData)
        {
            nodes[x] = new NodeInfo(nodeData);
            x++;
        }

        return e;
    }

    public Error GetSystemNodeChildren(string nodeName, out Contracts.NodeInfoType[] nodes)
    {
        try
        {
            MakeConnection();
            return _proxy.GetSystemNodeChildren(nodeName, out nodes);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    /// <summary>
    /// Aliases and the channels they refer to come back as two separate out arrays.
    /// </summary>
    public Error GetAliasList(out string[] aliases, out string[] channels)
    {
        try
        {
            MakeConnection();
            return _proxy.GetAliasList(out aliases, out channels);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    /// <summary>
    /// The taskID comes back through an out parameter; the unreserve, run and stop calls below each
    /// take a uint taskID, which is forwarded unchanged.
    /// </summary>
    public Error ReserveStimulusProfileManager(out uint taskID)
    {
        try
        {
            MakeConnection();
            return _proxy.ReserveStimulusProfileManager(out taskID);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    public Error UnreserveStimulusProfileManager(uint taskID)
    {
        try
        {
            MakeConnection();
            return _proxy.UnreserveStimulusProfileManager(taskID);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    public Error GetStimulusProfileManagerState(out byte state)
    {
        try
        {
            MakeConnection();
            return _proxy.GetStimulusProfileManagerState(out state);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    /// <summary>
    /// The timeout and the auto_start and stop_on_disconnect flags go to the server as given.
    /// </summary>
    public Error RunStimulusProfile(uint taskID, string file_path, string base_log_path, uint timeout, bool auto_start, bool stop_on_disconnect)
    {
        try
        {
            MakeConnection();
            return _proxy.RunStimulusProfile(taskID, file_path, base_log_path, timeout, auto_start, stop_on_disconnect);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    /// <summary>
    /// This overload also sends parameter_files; otherwise it matches the overload above.
    /// </summary>
    public Error RunStimulusProfile(uint taskID, string file_path, string base_log_path, uint timeout, bool auto_start, bool stop_on_disconnect, string[] parameter_files)
    {
        try
        {
            MakeConnection();
            return _proxy.RunStimulusProfile(taskID, file_path, base_log_path, timeout, auto_start, stop_on_disconnect, parameter_files);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    public Error StopStimulusProfile(uint taskID)
    {
        try
        {
            MakeConnection();
            return _proxy.StopStimulusProfile(taskID);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    public Error GetStimulusProfileFile(out string file_path)
    {
        try
        {
            MakeConnection();
            return _proxy.GetStimulusProfileFile(out file_path);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    /// <summary>
    /// The result byte and the result file path are both returned by the server, and the client
    /// does not interpret them.
    /// </summary>
    public Error GetStimulusProfileResult(out byte result, out string result_file)
    {
        try
        {
            MakeConnection();
            return _proxy.GetStimulusProfileResult(out result, out result_file);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    /// <summary>
    /// The state comes back as a raw byte here; only the callback path below casts such a byte to
    /// TargetState.
    /// </summary>
    public Error GetTargetState(string target, out byte state)
    {
        try
        {
            MakeConnection();
            return _proxy.GetTargetState(target, out state);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    public Error GetSystemDefinitionMD5Checksum(out string md5)
    {
        try
        {
            MakeConnection();
            return _proxy.GetSystemDefinitionMD5Checksum(out md5);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    /// <summary>
    /// Returns DataArray values, the same type that SetChannelValues takes.
    /// </summary>
    public Error GetChannelValues(string[] names, out DataArray[] values)
    {
        try
        {
            MakeConnection();
            return _proxy.GetChannelValues(names, out values);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    /// <summary>
    /// This function is called by the server when the system state has changed.
    /// </summary>
    public void OnSystemStateChange(byte newState)
    {
        // With no subscribers the null-conditional invoke does nothing, so a callback that arrives
        // before any handler is attached is dropped rather than causing a NullReferenceException.
        ClientCallbackOnSystemStateChange?.Invoke(newState);
    }

    /// <summary>
    /// This function is called by the server when the gateway status has changed.
    /// </summary>
    public void OnGatewayStatusNotification(string status)
    {
        ClientCallbackOnGatewayStatusNotification?.Invoke(status);
    }

    /// <summary>
    /// This function is called by the server when the gateway issues an error.
    /// </summary>
    public void OnGatewayErrorNotification(Error error)
    {
        ClientCallbackOnGatewayErrorNotification?.Invoke(error);
    }

    /// <summary>
    /// This function is called by the server when the state of a target has changed.
    /// </summary>
    public void OnTargetStateChange(string target, byte state)
    {
        // The byte is cast directly to TargetState, so a value with no matching member reaches
        // handlers as an undefined enum value. This client is passed as the sender.
        ClientCallbackOnTargetStateChange?.Invoke(this, new TargetStateChangeEventArgs(target, (TargetState)state));
    }

    /// <summary>
    /// These events start out null and are raised only from the callback methods above, on whatever
    /// thread WCF uses for the callback.
    /// </summary>
    public event DOnSystemStateChange ClientCallbackOnSystemStateChange = null;
    public event DOnGatewayStatusNotification ClientCallbackOnGatewayStatusNotification = null;
    public event DOnGatewayErrorNotification ClientCallbackOnGatewayErrorNotification = null;
    public event EventHandler<TargetStateChangeEventArgs> ClientCallbackOnTargetStateChange = null;

    #endregion

}
