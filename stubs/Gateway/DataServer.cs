// Part of the stand-in for the VeriStand Gateway: its data server ("DataServer"), answered from the system in memory.
using System;
using System.Linq;
using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.Gateway
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    internal class DataServer : IDataServices2, IDisposable
    {
        private readonly GatewaySystem _system;
        private readonly Subscribers<IDataServiceStatusCallback> _clients = new Subscribers<IDataServiceStatusCallback>();

        public DataServer(GatewaySystem system)
        {
            _system = system;
        }

        public void SubscribeServiceClosingEvt()
        {
            _clients.Add(Subscribers<IDataServiceStatusCallback>.Current);
        }

        public void UnsubscribeServiceClosingEvt()
        {
            _clients.Remove(Subscribers<IDataServiceStatusCallback>.Current);
        }

        public void Dispose()
        {
            _clients.Notify(c => c.OnServiceClosing());
            _clients.Dispose();
        }

        private void NotifyStates(bool connected)
        {
            var targets = _system.Targets.ToArray();
            _clients.Notify(c =>
            {
                foreach (var target in targets)
                {
                    c.OnTargetStateChange(target.Key, (byte)target.Value);
                }
                c.OnSystemStateChange((byte)(connected ? SystemState.Active : SystemState.Idle));
            });
        }

        private Error Deploy(string file_path, bool deploy, string[] filteredTargets, string workspaceFile)
        {
            lock (_system.Lock)
            {
                Error e = _system.Load(file_path, deploy, filteredTargets);
                if (!e.IsError)
                {
                    _system.WorkspaceFile = workspaceFile;
                    NotifyStates(true);
                }
                return e;
            }
        }

        public Error RunWorkspaceFile(string file_path, bool launch_workspace, bool deploy_systemdefinition, uint timeout, string user_name, string password)
        {
            return Deploy(file_path, deploy_systemdefinition, null, file_path);
        }

        public Error ConnectToSystem(string file_path, bool deploy, uint timeout, string calibrationFilePath, string[] filteredTargets, bool do_not_start_models)
        {
            return Deploy(file_path, deploy, filteredTargets, string.Empty);
        }

        public Error ReconnectToSystem(string target, bool deploy, uint timeout, string calibrationFilePath)
        {
            return SetTargetState(target, TargetState.Running);
        }

        public Error DisconnectTarget(string target, bool undeploy_system_definition)
        {
            return SetTargetState(target, TargetState.Disconnected);
        }

        private Error SetTargetState(string target, TargetState state)
        {
            lock (_system.Lock)
            {
                if (!_system.Targets.ContainsKey(target))
                {
                    return GatewaySystem.Fail(GatewayError.UnknownNode, "Unknown target: " + target);
                }
                _system.Targets[target] = state;
                _clients.Notify(c => c.OnTargetStateChange(target, (byte)state));
                return Error.NoError;
            }
        }

        public Error DisconnectFromSystem(string password, bool undeploy)
        {
            lock (_system.Lock)
            {
                if ((password ?? string.Empty) != _system.Password)
                {
                    return GatewaySystem.Fail(GatewayError.WrongPassword, "The connection is locked with another password.");
                }
                _system.Disconnect(undeploy);
                NotifyStates(false);
                return Error.NoError;
            }
        }

        public void AsyncDisconnectFromSystem(string password, bool undeploy)
        {
            DisconnectFromSystem(password, undeploy);
        }

        public Error LockConnection(string old_password, string new_password)
        {
            lock (_system.Lock)
            {
                if ((old_password ?? string.Empty) != _system.Password)
                {
                    return GatewaySystem.Fail(GatewayError.WrongPassword, "The connection is locked with another password.");
                }
                _system.Password = new_password ?? string.Empty;
                return Error.NoError;
            }
        }

        public Error GetEngineState(out byte state, out string workspace_file, out string systemdefinition_file, out string ip_address)
        {
            lock (_system.Lock)
            {
                state = (byte)(_system.Connected ? SystemState.Active : SystemState.Idle);
                workspace_file = _system.WorkspaceFile;
                systemdefinition_file = _system.SystemDefinitionPath;
                ip_address = _system.Address;
                return Error.NoError;
            }
        }

        public Error GetEngineState(out byte state, out string systemdefinition_file, out string[] targets)
        {
            lock (_system.Lock)
            {
                state = (byte)(_system.Connected ? SystemState.Active : SystemState.Idle);
                systemdefinition_file = _system.SystemDefinitionPath;
                targets = _system.Targets.Keys.ToArray();
                return Error.NoError;
            }
        }

        public Error GetTargetState(string target, out byte state)
        {
            lock (_system.Lock)
            {
                TargetState targetState;
                bool known = _system.Targets.TryGetValue(target, out targetState);
                state = (byte)targetState;
                return known ? Error.NoError : GatewaySystem.Fail(GatewayError.UnknownNode, "Unknown target: " + target);
            }
        }

        public Error GetSystemDefinitionMD5Checksum(out string md5)
        {
            lock (_system.Lock)
            {
                md5 = _system.DeployedPath == null ? string.Empty : _system.Md5;
                return _system.DeployedPath == null ? new Error(ClientErrors.kSystemNotDeployed, "No system is deployed.") : Error.NoError;
            }
        }

        public Error GetChannelValues(string[] names, out DataArray[] values)
        {
            lock (_system.Lock)
            {
                values = new DataArray[names.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    string path;
                    Error e = _system.FindChannel(names[i], out path);
                    if (e.IsError)
                    {
                        values = new DataArray[0];
                        return e;
                    }
                    values[i] = new DataArray(_system.Values[path]);
                }
                return Error.NoError;
            }
        }

        public Error GetMultipleChannelValues(string[] channels, out double[] values)
        {
            DataArray[] arrays;
            Error e = GetChannelValues(channels, out arrays);
            values = arrays.Select(a => a.Value[0]).ToArray();
            return e;
        }

        public Error GetChannelVectorValues(string channel, out uint rowDim, out uint colDim, out double[] values)
        {
            DataArray[] arrays;
            Error e = GetChannelValues(new[] { channel }, out arrays);
            rowDim = e.IsError ? 0 : arrays[0].Dim[0];
            colDim = e.IsError ? 0 : arrays[0].Dim[1];
            values = e.IsError ? new double[0] : arrays[0].Value;
            return e;
        }

        public Error SetChannelValues(string[] parameters, DataArray[] values)
        {
            lock (_system.Lock)
            {
                if (parameters.Length != values.Length)
                {
                    return GatewaySystem.Fail(GatewayError.SizeMismatch, "There must be one value for each channel.");
                }
                var paths = new string[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    Error e = _system.FindChannel(parameters[i], out paths[i]);
                    if (e.IsError)
                    {
                        return e;
                    }
                    if (values[i].Value.Length != _system.Values[paths[i]].Value.Length)
                    {
                        return GatewaySystem.Fail(GatewayError.SizeMismatch, "The value of " + parameters[i] + " has the wrong number of elements.");
                    }
                }
                for (int i = 0; i < paths.Length; i++)
                {
                    _system.Values[paths[i]].Value = (double[])values[i].Value.Clone();
                }
                return Error.NoError;
            }
        }

        public Error SetMultipleChannelValues(string[] name, double[] newVal)
        {
            if (name.Length != newVal.Length)
            {
                return GatewaySystem.Fail(GatewayError.SizeMismatch, "There must be one value for each channel.");
            }
            lock (_system.Lock)
            {
                var arrays = new DataArray[name.Length];
                for (int i = 0; i < name.Length; i++)
                {
                    string path;
                    Error e = _system.FindChannel(name[i], out path);
                    if (e.IsError)
                    {
                        return e;
                    }
                    arrays[i] = new DataArray(_system.Values[path]);
                    arrays[i].Value = Enumerable.Repeat(newVal[i], arrays[i].Value.Length).ToArray();
                }
                return SetChannelValues(name, arrays);
            }
        }

        public Error SetChannelVectorValues(string channel, double[] newValues)
        {
            return SetChannelValues(new[] { channel }, new[] { new DataArray { Value = newValues } });
        }

        public Error GetMultipleSystemNodesData(string[] nodeNames, out NodeInfoType[] infos)
        {
            lock (_system.Lock)
            {
                infos = new NodeInfoType[0];
                SystemNode[] nodes = new SystemNode[nodeNames.Length];
                for (int i = 0; i < nodeNames.Length; i++)
                {
                    Error e = FindNode(nodeNames[i], out nodes[i]);
                    if (e.IsError)
                    {
                        return e;
                    }
                }
                infos = nodes.Select(ToNodeInfo).ToArray();
                return Error.NoError;
            }
        }

        public Error GetSystemNodeChildren(string nodeName, out NodeInfoType[] nodes)
        {
            lock (_system.Lock)
            {
                SystemNode node;
                Error e = FindNode(nodeName, out node);
                nodes = e.IsError ? new NodeInfoType[0] : node.Children.Select(ToNodeInfo).ToArray();
                return e;
            }
        }

        public Error GetAliasList(out string[] aliases, out string[] channels)
        {
            lock (_system.Lock)
            {
                SystemNode[] nodes = _system.Definition == null ? new SystemNode[0] : _system.Definition.OfType("Alias").ToArray();
                aliases = nodes.Select(n => n.Name).ToArray();
                channels = nodes.Select(n => n.AliasOf).ToArray();
                return Error.NoError;
            }
        }

        private Error FindNode(string path, out SystemNode node)
        {
            node = null;
            if (_system.Definition == null)
            {
                return new Error(ClientErrors.kSystemNotDeployed, "No system is deployed.");
            }
            if (string.IsNullOrEmpty(path))
            {
                node = _system.Definition.Root;
            }
            else if (!_system.Definition.Nodes.TryGetValue(path, out node))
            {
                return GatewaySystem.Fail(GatewayError.UnknownNode, "Unknown node: " + path);
            }
            return Error.NoError;
        }

        private static NodeInfoType ToNodeInfo(SystemNode node)
        {
            return new NodeInfoType { Name = node.Name, Path = node.Path, Type = node.Type };
        }

        private static Error NotSupported()
        {
            return GatewaySystem.Fail(GatewayError.NotSupported, "The stand-in gateway does not serve this call yet.");
        }

        public Error StartDataLogging(string configuration_name, LogInfoType logging_configuration) => NotSupported();

        public Error StopDataLogging(string configuration_name) => NotSupported();

        public Error RestartEngine(string ip, string os) => NotSupported();

        public Error DeployUDPChannelStreamSession(string[] channels, double maxRate, bool multicast, ushort clientPort, byte byteOrder,
            out string address, out ushort port, out int max_packet_size, out int[] channel_ids, out int[] packet_ids, out long[] streamIds)
        {
            address = string.Empty;
            port = 0;
            max_packet_size = 0;
            channel_ids = packet_ids = new int[0];
            streamIds = new long[0];
            return NotSupported();
        }

        public Error UndeployUDPChannelStreamSession(long[] streamIds) => NotSupported();

        public Error ReserveStimulusProfileManager(out uint taskID)
        {
            taskID = 0;
            return NotSupported();
        }

        public Error UnreserveStimulusProfileManager(uint taskID) => NotSupported();

        public Error GetStimulusProfileManagerState(out byte state)
        {
            state = 0;
            return NotSupported();
        }

        public Error RunStimulusProfile(uint taskID, string file_path, string base_log_path, uint timeout, bool auto_start, bool stop_on_disconnect) => NotSupported();

        public Error RunStimulusProfile(uint taskID, string file_path, string base_log_path, uint timeout, bool auto_start, bool stop_on_disconnect, string[] parameter_files) => NotSupported();

        public Error StopStimulusProfile(uint taskID) => NotSupported();

        public Error GetStimulusProfileFile(out string file_path)
        {
            file_path = string.Empty;
            return NotSupported();
        }

        public Error GetStimulusProfileResult(out byte result, out string result_file)
        {
            result = 0;
            result_file = string.Empty;
            return NotSupported();
        }
    }
}
