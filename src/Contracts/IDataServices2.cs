/*
 * Declares the data service contract and its duplex callback. It covers deployment and connection,
 * engine and target state, channel values, system definition nodes, UDP streaming and stimulus
 * profiles. Most operations return Error and hand results back through out parameters. Several
 * calls send names and values as two separate arrays. Overloads of GetEngineState and
 * RunStimulusProfile carry explicit operation names, because WCF needs each operation name in a
 * contract to be unique. The taskID that ReserveStimulusProfileManager returns is the one
 * RunStimulusProfile, StopStimulusProfile and UnreserveStimulusProfileManager take.
 */
using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.Contracts
{
    /// <summary>
    /// The gateway's data server: deployment, system state, channel values, the system definition and stimulus profiles.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IDataServiceStatusCallback))]
    public interface IDataServices2 : IServiceStatusSubscription
    {
        [OperationContract]
        Error StartDataLogging(string configuration_name, LogInfoType logging_configuration);

        [OperationContract]
        Error RestartEngine(string ip, string os);

        [OperationContract]
        Error StopDataLogging(string configuration_name);

        /// <summary>
        /// Returns the address, port and packet size to receive on, and parallel id arrays for
        /// channels, packets and streams. The streamIds array is what
        /// UndeployUDPChannelStreamSession takes to tear the streams down.
        /// </summary>
        [OperationContract]
        Error DeployUDPChannelStreamSession(string[] channels, double maxRate, bool multicast, ushort clientPort, byte byteOrder,
            out string address, out ushort port, out int max_packet_size, out int[] channel_ids, out int[] packet_ids, out long[] streamIds);

        [OperationContract]
        Error UndeployUDPChannelStreamSession(long[] streamIds);

        [OperationContract]
        Error GetEngineState(out byte state, out string workspace_file, out string systemdefinition_file, out string ip_address);

        /// <summary>
        /// The wire name is GetSystemState, so a client calling by operation name must use that
        /// rather than GetEngineState. The rename also keeps it apart from the other GetEngineState
        /// overload.
        /// </summary>
        [OperationContract(Name = "GetSystemState")]
        Error GetEngineState(out byte state, out string systemdefinition_file, out string[] targets);

        [OperationContract]
        Error RunWorkspaceFile(string file_path, bool launch_workspace, bool deploy_systemdefinition, uint timeout, string user_name, string password);

        [OperationContract]
        Error ConnectToSystem(string file_path, bool deploy, uint timeout, string calibrationFilePath, string[] filteredTargets, bool do_not_start_models);

        [OperationContract]
        Error ReconnectToSystem(string target, bool deploy, uint timeout, string calibrationFilePath);

        [OperationContract]
        Error DisconnectTarget(string target, bool undeploy_system_definition);

        [OperationContract]
        Error DisconnectFromSystem(string password, bool undeploy);

        /// <summary>
        /// One-way and void: the caller neither waits nor receives an Error, unlike
        /// DisconnectFromSystem, which takes the same arguments.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void AsyncDisconnectFromSystem(string password, bool undeploy);

        [OperationContract]
        Error LockConnection(string old_password, string new_password);

        [OperationContract]
        Error GetMultipleChannelValues(string[] channels, out double[] values);

        /// <summary>
        /// The matrix comes back as a single flat double array, with its row and column dimensions
        /// as separate out values.
        /// </summary>
        [OperationContract]
        Error GetChannelVectorValues(string channel, out uint rowDim, out uint colDim, out double[] values);

        [OperationContract]
        Error SetMultipleChannelValues(string[] name, double[] newVal);

        [OperationContract]
        Error SetChannelVectorValues(string channel, double[] newValues);

        /// <summary>
        /// DataArray comes from ClientAPI. This pair sends or returns one DataArray for each name.
        /// </summary>
        [OperationContract]
        Error SetChannelValues(string[] parameters, DataArray[] values);

        [OperationContract]
        Error GetChannelValues(string[] names, out DataArray[] values);

        /// <summary>
        /// System definition nodes come back as NodeInfoType entries holding name, path and type
        /// strings.
        /// </summary>
        [OperationContract]
        Error GetMultipleSystemNodesData(string[] nodeNames, out NodeInfoType[] infos);

        [OperationContract]
        Error GetSystemNodeChildren(string nodeName, out NodeInfoType[] nodes);

        [OperationContract]
        Error GetAliasList(out string[] aliases, out string[] channels);

        [OperationContract]
        Error ReserveStimulusProfileManager(out uint taskID);

        [OperationContract]
        Error UnreserveStimulusProfileManager(uint taskID);

        [OperationContract]
        Error GetStimulusProfileManagerState(out byte state);

        [OperationContract]
        Error RunStimulusProfile(uint taskID, string file_path, string base_log_path, uint timeout, bool auto_start, bool stop_on_disconnect);

        /// <summary>
        /// Renamed so that this overload, which adds parameter files, does not clash with the
        /// shorter RunStimulusProfile.
        /// </summary>
        [OperationContract(Name = "RunStimulusProfileWithParameterFiles")]
        Error RunStimulusProfile(uint taskID, string file_path, string base_log_path, uint timeout, bool auto_start, bool stop_on_disconnect, string[] parameter_files);

        [OperationContract]
        Error StopStimulusProfile(uint taskID);

        [OperationContract]
        Error GetStimulusProfileFile(out string file_path);

        [OperationContract]
        Error GetStimulusProfileResult(out byte result, out string result_file);

        /// <summary>
        /// Target and engine states travel as byte codes, matching the bytes in OnSystemStateChange
        /// and OnTargetStateChange.
        /// </summary>
        [OperationContract]
        Error GetTargetState(string target, out byte state);

        /// <summary>
        /// The checksum is returned as a string rather than as bytes.
        /// </summary>
        [OperationContract]
        Error GetSystemDefinitionMD5Checksum(out string md5);
    }

    /// <summary>
    /// What the data server calls back on its clients.
    /// </summary>
    public interface IDataServiceStatusCallback : IServiceStatusCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnSystemStateChange(byte newState);

        [OperationContract(IsOneWay = true)]
        void OnGatewayStatusNotification(string status);

        /// <summary>
        /// The server pushes errors one-way here, since no reply path exists for an unsolicited
        /// notification.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnGatewayErrorNotification(Error error);

        [OperationContract(IsOneWay = true)]
        void OnTargetStateChange(string target, byte state);
    }
}
