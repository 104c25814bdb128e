/*
 * Gives one workspace API over two back ends, chosen by address. Create and GetChannelMonitor test
 * the address with IsDataEngineAddress, which takes it by ref and may rewrite it. For a Data
 * Engine address they start CompositionManager and use PefWorkspace or the shared TagService;
 * otherwise they use WorkspaceImpl or ChannelMonitorImpl. WorkspaceAggregator checks local file
 * paths and then forwards each call to ActiveWorkspace, turning exceptions into Error objects.
 * PefWorkspace serves a subset of calls from CompositionManager.Engine and TagService, blocking on
 * their async calls, and throws NotSupportedException for the rest.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.Restricted.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.ClientAPI
{
    internal class WorkspaceAggregator : WorkspaceBase
    {
        #region Public members
        /// <summary>
        /// The address may be changed by IsDataEngineAddress, and the changed value is the one
        /// handed to the new workspace and to the base class.
        /// </summary>
        public static WorkspaceAggregator Create(string address)
        {
            if(DataEngineExtensions.IsDataEngineAddress(ref address))
            {
                CompositionManager.InitializeAndIgnoreAwait();
                return new WorkspaceAggregator(address, new PefWorkspace(address));
            }

            return new WorkspaceAggregator(address, new WorkspaceImpl(address));
        }

        /// <summary>
        /// A Data Engine address gets the shared CompositionManager.TagService; any other address
        /// gets a new ChannelMonitorImpl on every call.
        /// </summary>
        public static IChannelMonitor GetChannelMonitor(string address)
        {
            if (DataEngineExtensions.IsDataEngineAddress(ref address))
            {
                CompositionManager.InitializeAndIgnoreAwait();
                return CompositionManager.TagService;
            }

            return new ChannelMonitorImpl(address);
        }

        /// <summary>
        /// The four backend events are forwarded through the base class, so subscribers of the
        /// aggregator receive them whichever back end is active.
        /// </summary>
        protected WorkspaceAggregator(string address, IWorkspace2 workspace)
            : base(address)
        {
            ActiveWorkspace = workspace;

            ActiveWorkspace.OnSystemStateChange += InvokeOnSystemStateChange;
            ActiveWorkspace.OnGatewayStatusNotification += InvokeOnGatewayStatusNotification;
            ActiveWorkspace.OnGatewayErrorNotification += InvokeOnGatewayErrorNotification;
            ActiveWorkspace.TargetStateChangeEvent += TargetStateChangeEventHandler;
        }
        #endregion

        #region IWorkspace2 Implementation

        private IWorkspace2 ActiveWorkspace { get; set; }


        /// <summary>
        /// Not wrapped in ConvertExceptionToError, so exceptions from the back end reach the
        /// caller.
        /// </summary>
        public override void AsyncDisconnectFromSystem(string password, bool undeploy_system_definition)
        {
            ActiveWorkspace.AsyncDisconnectFromSystem(password, undeploy_system_definition);
        }

        public override Error ConnectToSystem(string systemdefinition_file_path, DeployOptions options)
        {
            // Both local paths are checked before anything is sent to the back end; a missing file
            // returns kPathNotFound with that path.
            if (!File.Exists(systemdefinition_file_path))
            {
                return new Error(ClientErrors.kPathNotFound, systemdefinition_file_path);
            }

            // The calibration file is checked only when a path is given.
            if (!string.IsNullOrEmpty(options.CalibrationFilePath) && !File.Exists(options.CalibrationFilePath))
            {
                return new Error(ClientErrors.kPathNotFound, options.CalibrationFilePath);
            }

            return ConvertExceptionToError(() => ActiveWorkspace.ConnectToSystem(systemdefinition_file_path, options));
        }

        public override Error DisconnectFromSystem(string password, bool undeploy_system_definition)
        {
            return ConvertExceptionToError(() => ActiveWorkspace.DisconnectFromSystem(password, undeploy_system_definition));
        }

        public override Error DisconnectTarget(string target, bool undeploy_system_definition)
        {
            return ConvertExceptionToError(() => ActiveWorkspace.DisconnectTarget(target, undeploy_system_definition));
        }

        /// <summary>
        /// The out arrays are assigned before the call so the method can return through the catch
        /// with them already set.
        /// </summary>
        public override Error GetAliasList(out string[] aliases, out string[] channels)
        {
            aliases = new string[0];
            channels = new string[0];

            try
            {
                return ActiveWorkspace.GetAliasList(out aliases, out channels);
            }
            catch (Exception ex)
            {
                return new Error(ex);
            }
        }

        public override Error GetChannelValues(string[] names, out DataArray[] values)
        {
            try
            {
                return ActiveWorkspace.GetChannelValues(names, out values);
            }
            catch (Exception ex)
            {
                values = new DataArray[0];
                return new Error(ex);
            }
        }

        public override Error GetChannelVectorValues(string channel, out uint rowDim, out uint colDim, out double[] values)
        {
            // On failure both dimensions are zero and values is empty.
            try
            {
                return ActiveWorkspace.GetChannelVectorValues(channel, out rowDim, out colDim, out values);
            }
            catch (Exception ex)
            {
                values = new double[0];
                colDim = rowDim = 0;

                return new Error(ex);
            }
        }

        public override Error GetEngineState(out SystemState state, out string workspace_file, out string systemdefinition_file, out string ip_address)
        {
            try
            {
                // On failure the engine is reported as Idle with empty strings; the returned Error
                // carries the real outcome.
                return ActiveWorkspace.GetEngineState(out state, out workspace_file, out systemdefinition_file, out ip_address);
            }
            catch (Exception ex)
            {
                state = SystemState.Idle;
                workspace_file = systemdefinition_file = ip_address = string.Empty;

                return new Error(ex);
            }
        }

        /// <summary>
        /// Passed straight through, so the NotSupportedException from PefWorkspace is not
        /// converted.
        /// </summary>
        public override IUDPChannelStreamSession GetIUDPChannelStreamSession(string[] channels)
        {
            return ActiveWorkspace.GetIUDPChannelStreamSession(channels);
        }

        public override Error GetMultipleChannelValues(string[] names, out double[] newValues)
        {
            newValues = new double[0];
            // An empty name list returns NoError and an empty array without calling the back end.
            if (names.GetLength(0) == 0)
                return Error.NoError;

            try
            {
                return ActiveWorkspace.GetMultipleChannelValues(names, out newValues);
            }
            catch (Exception ex)
            {
                return new Error(ex);
            }
        }

        public override Error GetMultipleSystemNodesData(string[] names, out NodeInfo[] infos)
        {
            infos = new NodeInfo[0];
            // An empty name list returns NoError and an empty array without calling the back end.
            if (names.GetLength(0) == 0)
                return Error.NoError;

            try
            {
                return ActiveWorkspace.GetMultipleSystemNodesData(names, out infos);
            }
            catch (Exception ex)
            {
                return new Error(ex);
            }
        }

        public override Error GetSystemDefinitionMD5Checksum(out string md5)
        {
            md5 = string.Empty;

            try
            {
                return ActiveWorkspace.GetSystemDefinitionMD5Checksum(out md5);
            }
            catch (Exception ex)
            {
                return new Error(ex);
            }
        }

        public override Error GetSystemNodeChildren(string nodeName, out NodeInfo[] nodes)
        {
            nodes = new NodeInfo[0];

            try
            {
                return ActiveWorkspace.GetSystemNodeChildren(nodeName, out nodes);
            }
            catch (Exception ex)
            {
                return new Error(ex);
            }
        }

        public override Error GetSystemState(out SystemState state, out string systemdefinition_file, out string[] targets)
        {
            try
            {
                return ActiveWorkspace.GetSystemState(out state, out systemdefinition_file, out targets);
            }
            catch (Exception  ex)
            {
                state = SystemState.Idle;
                systemdefinition_file = string.Empty;
                targets = new string[0];

                return new Error(ex);
            }
        }

        public override Error GetTargetState(string target, out TargetState state)
        {
            try
            {
                return ActiveWorkspace.GetTargetState(target, out state);
            }
            catch (Exception ex)
            {
                // On failure state is set to Running; callers must check the returned Error before
                // trusting it.
                state = TargetState.Running;
                return new Error(ex);
            }
        }

        public override Error LockConnection(string old_password, string new_password)
        {
            // The new password is trimmed before the test, so null, "" and "   " are all rejected
            // with kUnsecurePassword without calling the back end.
            if (string.IsNullOrEmpty(new_password?.Trim()))
                return ClientErrors.kUnsecurePassword;

            return ConvertExceptionToError(() => ActiveWorkspace.LockConnection(old_password, new_password));
        }

        public override Error ReconnectToSystem(string target, DeployOptions options)
        {
            if (!string.IsNullOrEmpty(options.CalibrationFilePath) && !File.Exists(options.CalibrationFilePath))
            {
                return new Error(ClientErrors.kPathNotFound, options.CalibrationFilePath);
            }

            return ConvertExceptionToError(() => ActiveWorkspace.ReconnectToSystem(target, options));
        }

        public override Error RestartEngine(string ip, string os)
        {
            return ConvertExceptionToError(() => ActiveWorkspace.RestartEngine(ip, os));
        }

        public override Error RunWorkspaceFile(string file_path, bool launchworkspace, bool deploysystemdefinition, uint timeout, string user_name, string password)
        {
            FileInfo file_info = new FileInfo(file_path);
            // Unlike ConnectToSystem, the kPathNotFound returned here carries no path text.
            if (!file_info.Exists)
                return ClientErrors.kPathNotFound;

            return ConvertExceptionToError(() => ActiveWorkspace.RunWorkspaceFile(file_path, launchworkspace, deploysystemdefinition, timeout, user_name, password));
        }

        public override Error SetChannelValues(string[] names, DataArray[] newVals)
        {
            return ConvertExceptionToError(() => ActiveWorkspace.SetChannelValues(names, newVals));
        }

        public override Error SetChannelVectorValues(string channel, double[] newValues)
        {
            return ConvertExceptionToError(() => ActiveWorkspace.SetChannelVectorValues(channel, newValues));
        }

        public override Error SetMultipleChannelValues(string[] names, double[] values)
        {
            // An empty name list returns NoError without calling the back end.
            if (names.GetLength(0) == 0)
                return Error.NoError;

            return ConvertExceptionToError(() => ActiveWorkspace.SetMultipleChannelValues(names, values));
        }

        public override Error StartDataLogging(string configuration_name, LogInfo logging_configuration)
        {
            return ConvertExceptionToError(() => ActiveWorkspace.StartDataLogging(configuration_name, logging_configuration));
        }

        public override Error StopDataLogging(string configuration_name)
        {
            return ConvertExceptionToError(() => ActiveWorkspace.StopDataLogging(configuration_name));
        }

        public override Error UnlockConnection(string password)
        {
            return ConvertExceptionToError(() => ActiveWorkspace.UnlockConnection(password));
        }

        /// <summary>
        /// Runs the forwarded call and turns any exception, including NotSupportedException from
        /// PefWorkspace, into an Error built from it.
        /// </summary>
        private Error ConvertExceptionToError(Func<Error> function)
        {
            try
            {
                return function();
            }
            catch (Exception ex)
            {
                return new Error(ex);
            }
        }

        #endregion

        #region Private members
        /// <summary>
        /// True only when the engine is enabled and the system definition holds a Data Engine node;
        /// the first check blocks until CompositionManager has initialized.
        /// </summary>
        private bool ShouldCallPef(string systemDefinitionPath)
        {
            return(PefWorkspace.IsPefEngineEnabled() && PefWorkspace.HasPefEngine(systemDefinitionPath));
        }
        #endregion
    }

    /// <summary>
    /// Backs the workspace API with CompositionManager.Engine and TagService. Most members either
    /// block on an engine task or read the engine's RuntimeState, where null means nothing is
    /// deployed.
    /// </summary>
    internal class PefWorkspace : WorkspaceBase
    {
        #region Public Members

        /// <summary>
        /// Name prefix that HasPefEngine looks for on system definition nodes.
        /// </summary>
        const string PefNodePrefix = "Data Engine";
        /// <summary>
        /// Count of leading characters that GetAliasList strips from each alias key.
        /// </summary>
        const int AliasPrefixLength = 8;

        public PefWorkspace(string address)
            : base(address)
        {
        }
        /// <summary>
        /// The task is started and not awaited, so this returns before the disconnect has finished.
        /// </summary>
        public override void AsyncDisconnectFromSystem(string password, bool undeploy_system_definition)
        {
            DisconnectFromSystemAsync(password, undeploy_system_definition);
        }

        public override Error ConnectToSystem(string systemdefinition_file_path, DeployOptions options)
        {
            // Deploy runs to completion before connect starts. Failures surface as exceptions, not
            // as the returned Error.
            if (options.DeploySystemDefinition)
            {
                RunSynchronously(() => CompositionManager.Engine.DeployAsync(systemdefinition_file_path));
            }

            RunSynchronously(() => CompositionManager.Engine.ConnectAsync(systemdefinition_file_path));

            return Error.NoError;
        }

        public override Error DisconnectFromSystem(string password, bool undeploy_system_definition)
        {
            RunSynchronously(() => DisconnectFromSystemAsync(password, undeploy_system_definition));

            return Error.NoError;
        }

        /// <summary>
        /// Undeploy runs only after the disconnect has finished. The password is not used.
        /// </summary>
        async Task DisconnectFromSystemAsync(string password, bool undeploy)
        {
            await CompositionManager.Engine.DisconnectAsync();
            if (undeploy)
                await CompositionManager.Engine.UndeployAsync();
        }

        public override Error DisconnectTarget(string target, bool undeploy_system_definition)
        {
            throw new NotSupportedException();
        }

        public override Error GetAliasList(out string[] aliases, out string[] channels)
        {
            aliases = new string[0];
            channels = new string[0];

            // Throws VeriStandException(kSystemNotDeployed) when nothing is deployed; the
            // aggregator turns it into an Error.
            var runtimeState = GetRuntimeStateAndThrowIfNotDeployed();

            // Each key loses its first AliasPrefixLength characters, so a 13-character key becomes
            // its last 5 characters. A key shorter than that makes Substring throw. The aliases
            // and channels arrays are paired by index.
            aliases = runtimeState.Aliases.Keys.Select(a => a.Substring(AliasPrefixLength)).ToArray();
            channels = runtimeState.Aliases.Values.ToArray();

            return Error.NoError;
        }

        public override Error GetChannelValues(string[] names, out DataArray[] values)
        {
            values = new DataArray[0];

            GetRuntimeStateAndThrowIfNotDeployed();

            double[] newValues;
            CompositionManager.TagService.GetChannelValues(names, out newValues);
            
            // Each double is wrapped in its own DataArray, so three names give three DataArray
            // objects holding one value each.
            values = new DataArray[newValues.Length];
            for (int i = 0; i < newValues.Length; i++)
            {
                values[i] = new DataArray();
                values[i].FromDouble(newValues[i]);
            }

            return Error.NoError;
        }

        public override Error GetChannelVectorValues(string channel, out uint rowDim, out uint colDim, out double[] values)
        {
            throw new NotSupportedException();
        }

        public override Error GetEngineState(out SystemState state, out string workspace_file, out string systemdefinition_file, out string ip_address)
        {
            // ip_address is always this workspace's Address and workspace_file is always empty.
            // State becomes Active only when RuntimeState is non-null.
            state = SystemState.Idle;
            workspace_file = string.Empty;
            systemdefinition_file = string.Empty;
            ip_address = Address;

            var runtimeState = CompositionManager.Engine.RuntimeState;

            if (runtimeState != null)
            {
                state = SystemState.Active;
                systemdefinition_file = runtimeState.DeployedSystemDefinitionPath;
            }

            return Error.NoError;
        }

        public override Error GetSystemState(out SystemState state, out string systemdefinition_file, out string[] targets)
        {
            state = SystemState.Idle;
            systemdefinition_file = string.Empty;
            targets = new string[0];

            var runtimeState = CompositionManager.Engine.RuntimeState;

            // Targets are copied from the runtime state only when something is deployed; otherwise
            // the array stays empty.
            if (runtimeState != null)
            {
                state = SystemState.Active;
                systemdefinition_file = runtimeState.DeployedSystemDefinitionPath;
                targets = runtimeState.Targets.ToArray();
            }

            return Error.NoError;
        }

        public override IUDPChannelStreamSession GetIUDPChannelStreamSession(string[] channels)
        {
            throw new NotSupportedException();
        }

        public override Error GetMultipleChannelValues(string[] names, out double[] newValues)
        {
            newValues = new double[0];
            GetRuntimeStateAndThrowIfNotDeployed();

            CompositionManager.TagService.GetChannelValues(names, out newValues);

            return Error.NoError;
        }

        public override Error GetMultipleSystemNodesData(string[] names, out NodeInfo[] infos)
        {
            var runtimeState = GetRuntimeStateAndThrowIfNotDeployed();

            // One NodeInfo per name, in the same order as names.
            infos = new NodeInfo[names.Length];
            int i = 0;

            foreach (var name in names)
            {
                infos[i++] = runtimeState.GetNodeInformation(name);
            }

            return Error.NoError;
        }

        public override Error GetSystemDefinitionMD5Checksum(out string md5)
        {
            // A null RuntimeState or an empty checksum is returned as a kSystemNotDeployed Error,
            // not thrown.
            md5 = CompositionManager.Engine.RuntimeState?.MD5;

            if (string.IsNullOrEmpty(md5))
                return new Error(ClientErrors.kSystemNotDeployed);

            return Error.NoError;
        }

        public override Error GetSystemNodeChildren(string nodeName, out NodeInfo[] nodes)
        {
            throw new NotSupportedException();
        }

        public override Error GetTargetState(string target, out TargetState state)
        {
            throw new NotSupportedException();
        }

        public override Error LockConnection(string old_password, string new_password)
        {
            throw new NotSupportedException();
        }

        public override Error ReconnectToSystem(string target, DeployOptions options)
        {
            throw new NotSupportedException();
        }

        public override Error RestartEngine(string ip, string os)
        {
            throw new NotSupportedException();
        }

        public override Error RunWorkspaceFile(string file_path, bool launchworkspace, bool deploysystemdefinition, uint timeout, string user_name, string password)
        {
            throw new NotSupportedException();
        }

        public override Error SetChannelValues(string[] names, DataArray[] newVals)
        {
            throw new NotSupportedException();
        }

        public override Error SetChannelVectorValues(string channel, double[] newValues)
        {
            throw new NotSupportedException();
        }

        public override Error SetMultipleChannelValues(string[] names, double[] values)
        {
            throw new NotSupportedException();
        }

        public override Error StartDataLogging(string configuration_name, LogInfo logging_configuration)
        {
            throw new NotSupportedException();
        }

        public override Error StopDataLogging(string configuration_name)
        {
            throw new NotSupportedException();
        }

        public override Error UnlockConnection(string password)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region Private Members
        /// <summary>
        /// Reads RuntimeState once to check for null and again to return it.
        /// </summary>
        private IVeriStandPefEngineRuntimeState GetRuntimeStateAndThrowIfNotDeployed()
        {
            if (CompositionManager.Engine.RuntimeState == null)
            {
                throw new VeriStandException(ClientErrors.kSystemNotDeployed);
            }

            return CompositionManager.Engine.RuntimeState;
        }

        internal static bool IsPefEngineEnabled()
        {
            // Blocks until CompositionManager's initialization task has finished. A null Engine or
            // an uninitialized manager gives false.
            RunSynchronously(() => CompositionManager.InitializationTask);

            if (CompositionManager.Initialized)
                return CompositionManager.Engine?.IsEnabled ?? false;

            return false;
        }

        internal static bool HasPefEngine(string systemDefinitionPath)
        {
            try
            {
                // Only the children of "Root" elements under the document root are searched. An
                // element with no Name attribute counts as no match, and one named "Data Engine 1"
                // does match.
                var targetNode = XDocument.Load(systemDefinitionPath).Root
                                    .Elements("Root")
                                    .Elements()
                                    .FirstOrDefault(item => item.Attribute("Name")?.Value.StartsWith(PefNodePrefix)??false);
                return (targetNode != null);
            }
            catch (Exception)
            { }

            // Any load or parse failure, such as a missing file or bad XML, gives false.
            return false;
        }
        #endregion Private Members
    }
}
