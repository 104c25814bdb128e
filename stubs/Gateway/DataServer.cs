// Part of the stand-in for the VeriStand Gateway: its data server ("DataServer"), answered from the system in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.Gateway
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    internal class DataServer : GatewayService<IDataServiceStatusCallback>, IDataServices2
    {
        private readonly Dictionary<long, string[]> _udpStreams = new Dictionary<long, string[]>();
        private readonly Dictionary<string, WorkspaceLog> _logs = new Dictionary<string, WorkspaceLog>();
        private long _lastStreamId;
        private readonly StimulusRunner _stimulus;

        public DataServer(GatewaySystem system)
            : base(system)
        {
            _stimulus = new StimulusRunner(system);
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
                EndSessions();
                Error e = _system.Load(file_path, deploy, filteredTargets);
                if (e.IsError)
                {
                    _clients.Notify(c => c.OnGatewayErrorNotification(e));
                    return e;
                }
                _system.WorkspaceFile = workspaceFile;
                NotifyStates(true);
                _clients.Notify(c => c.OnGatewayStatusNotification((deploy ? "Deployed " : "Connected to ") + _system.SystemDefinitionPath));
                return e;
            }
        }

        // Streams and logs end when the system they run on is taken down or replaced.
        private void EndSessions()
        {
            _udpStreams.Clear();
            foreach (WorkspaceLog log in _logs.Values)
            {
                log.Dispose();
            }
            _logs.Clear();
        }

        /// <summary>
        /// No engine restarts in this stub: ip and os only appear in the two status messages. A
        /// connected system is disconnected without undeploying, and the call always returns
        /// NoError, unlike the real gateway, which restarts the engine on that host.
        /// </summary>
        public Error RestartEngine(string ip, string os)
        {
            lock (_system.Lock)
            {
                _clients.Notify(c => c.OnGatewayStatusNotification("Restarting the VeriStand engine on " + ip + " (" + os + ")"));
                if (_system.Connected)
                {
                    EndSessions();
                    _system.Disconnect(false);
                    NotifyStates(false);
                }
                _clients.Notify(c => c.OnGatewayStatusNotification("The VeriStand engine on " + ip + " restarted"));
                return Error.NoError;
            }
        }

        /// <summary>
        /// The file is deployed as the system definition itself and also recorded as the workspace
        /// file; launch_workspace, timeout, user_name and password are ignored, so no workspace is
        /// launched and no wait happens here, unlike the real gateway, which opens and runs the
        /// workspace.
        /// </summary>
        public Error RunWorkspaceFile(string file_path, bool launch_workspace, bool deploy_systemdefinition, uint timeout, string user_name, string password)
        {
            return Deploy(file_path, deploy_systemdefinition, null, file_path);
        }

        /// <summary>
        /// timeout, calibrationFilePath and do_not_start_models are ignored in this stub: no
        /// calibration file is loaded, and the call returns as soon as the in-memory load ends.
        /// </summary>
        public Error ConnectToSystem(string file_path, bool deploy, uint timeout, string calibrationFilePath, string[] filteredTargets, bool do_not_start_models)
        {
            return Deploy(file_path, deploy, filteredTargets, string.Empty);
        }

        /// <summary>
        /// No target is contacted: deploy, timeout and calibrationFilePath are ignored, and a known
        /// target is only marked Running, with an UnknownNode error for any other name.
        /// </summary>
        public Error ReconnectToSystem(string target, bool deploy, uint timeout, string calibrationFilePath)
        {
            return SetTargetState(target, TargetState.Running);
        }

        /// <summary>
        /// undeploy_system_definition is ignored; the target is only marked Disconnected in memory,
        /// and the system's deployed path stays as it was.
        /// </summary>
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
                EndSessions();
                _system.Disconnect(undeploy);
                NotifyStates(false);
                return Error.NoError;
            }
        }

        /// <summary>
        /// This runs synchronously and drops the returned error, so the caller gets no report of a
        /// wrong password; the real call returns before the disconnect completes.
        /// </summary>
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
                string[] paths;
                Error e = _system.FindChannels(names, out paths);
                values = e.IsError ? new DataArray[0] : paths.Select(_system.Read).ToArray();
                return e;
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
                string[] paths;
                Error e = _system.FindChannels(parameters, out paths);
                if (e.IsError)
                {
                    return e;
                }
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (values[i].Value.Length != _system.Values[paths[i]].Value.Length)
                    {
                        return GatewaySystem.Fail(GatewayError.SizeMismatch, "The value of " + parameters[i] + " has the wrong number of elements.");
                    }
                }
                for (int i = 0; i < paths.Length; i++)
                {
                    _system.Values[paths[i]].Value = (double[])values[i].Value.Clone();
                }
                _system.RaiseChannelsChanged(paths);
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
                string[] paths;
                Error e = _system.FindChannels(name, out paths);
                return e.IsError ? e : SetChannelValues(name, paths.Select((path, i) =>
                    new DataArray { Value = Enumerable.Repeat(newVal[i], _system.Values[path].Value.Length).ToArray() }).ToArray());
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

        // A UDP packet carries a header and, for each channel, its id and value; it fits one Ethernet frame.
        private const int UdpPayloadSize = 1472;
        private const int UdpHeaderSize = 16;
        private const int UdpChannelSize = 12;

        /// <summary>
        /// No UDP packets are ever sent in this stub: maxRate and byteOrder are ignored, and the
        /// stream ids are only recorded until undeployed or until the system is replaced. Channels
        /// are split into packets of (1472 - 16) / 12 = 121 each, so 250 channels give 3 stream ids
        /// and a max_packet_size of 16 + 121 * 12 = 1468.
        /// </summary>
        public Error DeployUDPChannelStreamSession(string[] channels, double maxRate, bool multicast, ushort clientPort, byte byteOrder,
            out string address, out ushort port, out int max_packet_size, out int[] channel_ids, out int[] packet_ids, out long[] streamIds)
        {
            address = string.Empty;
            port = 0;
            max_packet_size = 0;
            channel_ids = new int[channels.Length];
            packet_ids = new int[channels.Length];
            streamIds = new long[0];
            lock (_system.Lock)
            {
                string[] paths;
                Error e = _system.FindChannels(channels, out paths);
                if (e.IsError)
                {
                    return e;
                }
                List<string> all = _system.Definition.OfType("Channel").Select(n => n.Path).ToList();
                int perPacket = (UdpPayloadSize - UdpHeaderSize) / UdpChannelSize;
                streamIds = new long[(channels.Length + perPacket - 1) / perPacket];
                for (int p = 0; p < streamIds.Length; p++)
                {
                    streamIds[p] = ++_lastStreamId;
                    _udpStreams.Add(streamIds[p], paths.Skip(p * perPacket).Take(perPacket).ToArray());
                }
                for (int i = 0; i < channels.Length; i++)
                {
                    channel_ids[i] = all.IndexOf(paths[i]);
                    packet_ids[i] = (int)streamIds[i / perPacket];
                }
                max_packet_size = UdpHeaderSize + Math.Min(channels.Length, perPacket) * UdpChannelSize;
                long first = streamIds.Length > 0 ? streamIds[0] : 0;
                port = clientPort != 0 ? clientPort : (ushort)(49152 + first % 16384);
                // The stream comes from the gateway, or from a multicast group the gateway picks for it.
                address = multicast ? string.Format(CultureInfo.InvariantCulture, "239.255.{0}.{1}", (first >> 8) & 255, first & 255) : _system.Address;
                return Error.NoError;
            }
        }

        public Error UndeployUDPChannelStreamSession(long[] streamIds)
        {
            lock (_system.Lock)
            {
                if (streamIds == null || !streamIds.All(_udpStreams.ContainsKey))
                {
                    return new Error(ErrorCode.UnknownSession);
                }
                foreach (long id in streamIds)
                {
                    _udpStreams.Remove(id);
                }
                return Error.NoError;
            }
        }

        public Error StartDataLogging(string configuration_name, LogInfoType logging_configuration)
        {
            lock (_system.Lock)
            {
                string[] names = logging_configuration.Channels ?? new string[0];
                string[] paths;
                Error e = _system.FindChannels(names, out paths);
                if (e.IsError)
                {
                    return e;
                }
                if (_logs.ContainsKey(configuration_name) || names.Length == 0 || !(logging_configuration.Rate > 0))
                {
                    return GatewaySystem.Fail(GatewayError.InvalidLogging, "A logging configuration needs a new name, channels and a rate above 0.");
                }
                try
                {
                    _logs.Add(configuration_name, new WorkspaceLog(_system, logging_configuration.FilePath, names, paths, logging_configuration.Rate));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
                {
                    return new Error(ex);
                }
                return Error.NoError;
            }
        }

        public Error StopDataLogging(string configuration_name)
        {
            lock (_system.Lock)
            {
                WorkspaceLog log;
                if (!_logs.TryGetValue(configuration_name, out log))
                {
                    return GatewaySystem.Fail(GatewayError.InvalidLogging, "No logging configuration runs under the name " + configuration_name);
                }
                _logs.Remove(configuration_name);
                log.Dispose();
                return Error.NoError;
            }
        }

        /// <summary>
        /// A running logging configuration: a tab-separated text file with a row of the channels' values
        /// when it starts, at each tick of its rate, and when it stops.
        /// </summary>
        private sealed class WorkspaceLog : IDisposable
        {
            private readonly GatewaySystem _system;
                private readonly StreamWriter _writer;
            private readonly string[] _paths;
            private readonly Timer _timer;
            private readonly DateTime _start = DateTime.UtcNow;
            private bool _stopped;

            public WorkspaceLog(GatewaySystem system, string filePath, string[] names, string[] paths, double rate)
            {
                _system = system;
                _paths = paths;
                _writer = new StreamWriter(filePath);
                _writer.WriteLine("Time\t" + string.Join("\t", names));
                WriteRow();
                int period = (int)Math.Max(1, 1000 / rate);
                _timer = new Timer(state => WriteRow(), null, period, period);
            }

            private void WriteRow()
            {
                lock (_system.Lock)
                {
                    if (!_stopped)
                    {
                        IEnumerable<string> values = _paths.Select(p => string.Join(" ", _system.Read(p).Value.Select(v => v.ToString("R", CultureInfo.InvariantCulture))));
                        _writer.WriteLine((DateTime.UtcNow - _start).TotalSeconds.ToString("F3", CultureInfo.InvariantCulture) + "\t" + string.Join("\t", values));
                    }
                }
            }

            public void Dispose()
            {
                _timer.Dispose();
                WriteRow();
                _stopped = true;
                _writer.Dispose();
            }
        }

        public Error ReserveStimulusProfileManager(out uint taskID) => _stimulus.Reserve(out taskID);

        public Error UnreserveStimulusProfileManager(uint taskID) => _stimulus.Unreserve(taskID);

        public Error GetStimulusProfileManagerState(out byte state) => _stimulus.GetState(out state);

        /// <summary>
        /// timeout and auto_start are not passed on, so the profile's start does not depend on
        /// auto_start here.
        /// </summary>
        public Error RunStimulusProfile(uint taskID, string file_path, string base_log_path, uint timeout, bool auto_start, bool stop_on_disconnect) =>
            _stimulus.Run(taskID, file_path, base_log_path, stop_on_disconnect, null);

        public Error RunStimulusProfile(uint taskID, string file_path, string base_log_path, uint timeout, bool auto_start, bool stop_on_disconnect, string[] parameter_files) =>
            _stimulus.Run(taskID, file_path, base_log_path, stop_on_disconnect, parameter_files);

        public Error StopStimulusProfile(uint taskID) => _stimulus.Stop(taskID);

        public Error GetStimulusProfileFile(out string file_path) => _stimulus.GetFile(out file_path);

        public Error GetStimulusProfileResult(out byte result, out string result_file) => _stimulus.GetResult(out result, out result_file);
    }
}
