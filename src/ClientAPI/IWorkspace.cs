/*
 * Public access to the running system. IWorkspace runs and locks a workspace file, reads and
 * writes channels, and browses system nodes and aliases. IWorkspace2 adds system and target
 * connection, UDP streaming, logging, DataArray channel access and target state. States come as
 * SystemState and TargetState rather than raw bytes.
 */
using System;

namespace NationalInstruments.VeriStand.ClientAPI
{
  public interface IWorkspace
  {
	event DOnSystemStateChange OnSystemStateChange;

	/// <summary>
	/// Reports one IP address; GetSystemState in IWorkspace2 reports a list of targets instead.
	/// </summary>
	Error GetEngineState(out SystemState state, out string workspace_file, out string systemdefinition_file, out string ip_address);
	Error RunWorkspaceFile(string file_path, bool launchworkspace, bool deploysystemdefinition, uint timeout, string user_name, string password);
	Error StopWorkspaceFile(string password);
	Error LockWorkspaceFile(string old_password, string new_password);
	Error UnlockWorkspaceFile(string password);
	Error GetSingleChannelValue(string name, out double newVal);
	Error GetMultipleChannelValues(string[] names, out double[] newValues);
	Error GetChannelVectorValues(string channel, out uint rowDim, out uint colDim, out double[] values);
	Error SetSingleChannelValue(string name, double newVal);
	Error SetChannelVectorValues(string channel, double[] newValues);
	Error SetMultipleChannelValues(string[] names, double[] values);
	Error GetMultipleSystemNodesData(string[] names, out NodeInfo[] infos);
	Error GetSystemNodeChildren(string nodeName, out NodeInfo[] nodes);
	Error GetSystemNodeChannelList(string nodeName, out NodeInfo[] channels);
	Error GetAliasList(out string[] aliases, out string[] channels);
  }

  public interface IWorkspace2 : IWorkspace
  {
	event DOnGatewayStatusNotification OnGatewayStatusNotification;
	event DOnGatewayErrorNotification OnGatewayErrorNotification;
	event EventHandler<TargetStateChangeEventArgs> TargetStateChangeEvent;

	Error GetSystemState(out SystemState state, out string systemdefinition_file, out string[] targets);
	/// <summary>
	/// The first overload takes a plain deploy flag and timeout; the second takes a DeployOptions,
	/// the same type ReconnectToSystem takes.
	/// </summary>
	Error ConnectToSystem(string systemdefintion_file_path, bool deploy_system_definition, uint timeout);
	Error ConnectToSystem(string systemdefinition_file_path, DeployOptions options);
	Error ReconnectToSystem(string target, DeployOptions options);
	Error DisconnectFromSystem(string password, bool undeploy_system_definition);
	/// <summary>
	/// Returns void, so unlike DisconnectFromSystem its outcome is not reported by the call.
	/// </summary>
	void AsyncDisconnectFromSystem(string password, bool undeploy_system_definition);
	Error LockConnection(string old_password, string new_password);
	Error UnlockConnection(string password);
	/// <summary>
	/// Returns a stream session for these channels rather than an Error; the session is then
	/// configured and deployed through IUDPChannelStreamSession.
	/// </summary>
	IUDPChannelStreamSession GetIUDPChannelStreamSession(string[] channels);
	Error StartDataLogging(string configuration_name, LogInfo logging_configuration);
	Error StopDataLogging(string configuration_name);
	Error SetChannelValues(string[] names, DataArray[] newVals);
	Error GetChannelValues(string[] names, out DataArray[] values);
	Error GetSystemNodeWaveformList(string nodeName, out NodeInfo[] waveforms);
	Error GetTargetState(string target, out TargetState state);
	Error GetSystemDefinitionMD5Checksum(out string md5);
	Error DisconnectTarget(string target, bool undeploy_system_definition);
	Error RestartEngine(string ip, string os);
  }
}
