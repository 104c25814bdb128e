/*
 * Declares the project service. Open returns a project_id, and every other per-project operation
 * takes that id. SendToolMessage comes in text and binary overloads, and the text one is renamed
 * SendToolTextMessage so the two operation names stay unique. The callback is only the base
 * IServiceStatusCallback, so no project-specific notifications are declared.
 */
using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.Contracts
{
    /// <summary>
    /// The project server: opens VeriStand projects and runs, deploys and connects them; every call names the project by its id.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IServiceStatusCallback))]
    public interface IProjectServices : IServiceStatusSubscription
    {
        /// <summary>
        /// The credentials go in only here. Later calls carry only the returned id.
        /// </summary>
        [OperationContract]
        Error Open(string project_path, string username, string password, out int project_id);

        [OperationContract]
        Error Close(int project_id);

        [OperationContract]
        Error SetVisibility(int project_id, bool visible);

        [OperationContract]
        Error GetVisibility(int project_id, out bool visible);

        [OperationContract]
        Error Run(int project_id, bool show_progress);

        /// <summary>
        /// Unlike Run, Deploy also takes do_not_start_models, a flag DataServices' ConnectToSystem
        /// takes as well.
        /// </summary>
        [OperationContract]
        Error Deploy(int project_id, bool show_progress, bool do_not_start_models);

        [OperationContract]
        Error Undeploy(int project_id);

        [OperationContract]
        Error Connect(int project_id, bool show_progress);

        [OperationContract]
        Error Disconnect(int project_id);

        [OperationContract]
        Error OpenWorkspace(int project_id);

        [OperationContract]
        Error CloseWorkspace(int project_id);

        [OperationContract]
        Error OpenTool(int project_id, string tool_path);

        /// <summary>
        /// Explicit name, because the binary overload below keeps the method name SendToolMessage.
        /// </summary>
        [OperationContract(Name = "SendToolTextMessage")]
        Error SendToolMessage(int project_id, string tool_path, string command, string data, uint timeout, out string response);

        [OperationContract]
        Error SendToolMessage(int project_id, string tool_path, string command, byte[] data, uint timeout, out byte[] response);

        [OperationContract]
        Error Quit(int project_id);

        /// <summary>
        /// Active projects come back as strings, not as project ids.
        /// </summary>
        [OperationContract]
        Error GetActiveProjects(out string[] active_projects);

        [OperationContract]
        Error ConnectUIManager(int project_id);
    }
}
