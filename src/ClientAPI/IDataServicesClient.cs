/*
 * Internal contract for the connection to the execution engine. System state changes, gateway
 * status and error notices, and target state changes arrive as events. Every method other than
 * AsyncDisconnectFromSystem returns an Error and passes its results back through out parameters.
 * States come back as raw bytes, and stimulus profile calls take a task ID. IWorkspace2 and
 * IStimulus declare matching operations with enum-typed results and no task ID.
 */
using System;

namespace NationalInstruments.VeriStand.ClientAPI
{
  internal interface IDataServicesClient : IClientServer
  {
	event DOnSystemStateChange ClientCallbackOnSystemStateChange;
	event DOnGatewayStatusNotification ClientCallbackOnGatewayStatusNotification;
	event DOnGatewayErrorNotification ClientCallbackOnGatewayErrorNotification;
	event EventHandler<TargetStateChangeEventArgs> ClientCallbackOnTargetStateChange;

	/// <summary>
	/// Both overloads give the state as a byte, the underlying type of SystemState. This one also
	/// reports a workspace file and one IP address, while the next reports a list of targets
	/// instead.
	/// </summary>
	Error GetEngineState(out byte rawState, out string workspace_file, out string systemdefinition_file, out string ip_address);
	Error GetEngineState(out byte rawState, out string systemdefinition_file, out string[] targets);
	Error RunWorkspaceFile(string file_path, bool launchworkspace, bool deploysystemdefinition, uint timeout, string user_name, string password);
	/// <summary>
	/// Takes the calibration path, a target filter and a flag to leave models unstarted as separate
	/// arguments, where the matching IWorkspace2 overload takes a DeployOptions object.
	/// </summary>
	Error ConnectToSystem(string systemdefinition_file_path, bool deploySystemDefinition, uint timeout, string calibrationFilePath, string[] filteredTargets, bool doNotStartModels);
	Error ReconnectToSystem(string target, bool deploySystemDefinition, uint timeout, string calibrationFilePath);
	Error DisconnectTarget(string target, bool undeploy_system_definition);
	Error DisconnectFromSystem(string password, bool undeploy_system_definition);
	/// <summary>
	/// Returns void, so the outcome of this disconnect is not reported by the call itself.
	/// </summary>
	void AsyncDisconnectFromSystem(string password, bool undeploy_system_definition);
	Error LockConnection(string old_password, string new_password);
	Error GetMultipleChannelValues(string[] names, out double[] newValues);
	/// <summary>
	/// Vector values come back as one flat array plus row and column counts; a 2x3 channel gives
	/// six values with rowDim 2 and colDim 3.
	/// </summary>
	Error GetChannelVectorValues(string channel, out uint rowDim, out uint colDim, out double[] values);
	Error GetChannelValues(string[] names, out DataArray[] values);
	Error SetMultipleChannelValues(string[] names, double[] values);
	Error SetChannelVectorValues(string channel, double[] newValues);
	Error GetStimulusProfileManagerState(out byte sState);
	Error SetChannelValues(string[] names, DataArray[] newVals);
	Error GetMultipleSystemNodesData(string[] names, out NodeInfo[] infos);
	Error GetSystemNodeChildren(string nodeName, out NodeInfo[] nodes);
	Error GetAliasList(out string[] aliases, out string[] channels);
	/// <summary>
	/// Deploying hands back the address, port, largest packet size, channel IDs, packet IDs and the
	/// stream IDs whose long[] type UndeployUDPChannelStreamSession takes.
	/// </summary>
	Error DeployUDPChannelStreamSession(string[] channels, double maxRate, bool multicast, ushort clientPort, byte byteOrder, out string address, out ushort port, out int max_packet_size, out int[] channel_ids, out int[] packet_ids, out long[] streamIds);
	Error GetStimulusProfileFile(out string file_path);
	Error UndeployUDPChannelStreamSession(long[] streamIds);
	Error StartDataLogging(string configuration_name, LogInfo logging_configuration);
	Error StopDataLogging(string configuration_name);
	Error GetTargetState(string target, out byte rawState);
	Error GetSystemDefinitionMD5Checksum(out string md5);
	/// <summary>
	/// The task ID produced here is the uint that RunStimulusProfile, StopStimulusProfile and
	/// UnreserveStimulusProfileManager take.
	/// </summary>
	Error ReserveStimulusProfileManager(out uint taskID);
	Error RestartEngine(string ip, string os);
	Error UnreserveStimulusProfileManager(uint taskID);
	Error RunStimulusProfile(uint taskID, string file_path, string base_log_path, uint timeout, bool auto_start, bool stop_on_disconnect);
	Error RunStimulusProfile(uint taskID, string file_path, string base_log_path, uint timeout, bool auto_start, bool stop_on_disconnect, string[] parameter_files);
	Error StopStimulusProfile(uint taskID);
	Error GetStimulusProfileResult(out byte result, out string file_result);
  }
}
