// Stand-in for the VeriStand data engine, which really runs a system definition in process. It exports, through MEF,
// the engine and tag service the client API's de:// workspace calls: it deploys and connects the stand-in gateway's
// plain system-definition file, keeps its channel values, and tells monitors when its host sets one.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.Restricted.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.Gateway;

namespace NationalInstruments.VeriStand.DataEngine
{
    [Export(typeof(IVeriStandPefEngine))]
    [Export(typeof(IVeriStandPefTagService))]
    public class DataEngine : IVeriStandPefEngine, IVeriStandPefTagService
    {
        private readonly Dictionary<string, EventHandler<ChannelValueChangeEventArgs>> _monitors = new Dictionary<string, EventHandler<ChannelValueChangeEventArgs>>();
        private DeployedSystem _deployed;

        public bool IsEnabled => true;

        public VeriStandPefEngineStatus Status { get; private set; } = VeriStandPefEngineStatus.Started;

        public IVeriStandPefEngineRuntimeState RuntimeState => _deployed;

        public Task StartEngineAsync()
        {
            Status = VeriStandPefEngineStatus.Started;
            return Task.FromResult(0);
        }

        public Task StopEngineAsync()
        {
            _deployed = null;
            Status = VeriStandPefEngineStatus.Stopped;
            return Task.FromResult(0);
        }

        public Task DeployAsync(string systemDefinitionPath)
        {
            return Task.Run(() =>
            {
                _deployed = new DeployedSystem(systemDefinitionPath);
                Status = VeriStandPefEngineStatus.Deployed;
            });
        }

        public Task UndeployAsync()
        {
            _deployed = null;
            Status = VeriStandPefEngineStatus.Started;
            return Task.FromResult(0);
        }

        public Task ConnectAsync(string systemDefinitionPath)
        {
            if (_deployed == null || _deployed.DeployedSystemDefinitionPath != Path.GetFullPath(systemDefinitionPath))
            {
                throw new InvalidOperationException(systemDefinitionPath + " is not deployed.");
            }
            Status = VeriStandPefEngineStatus.Connected;
            return Task.FromResult(0);
        }

        public Task DisconnectAsync()
        {
            Status = _deployed == null ? VeriStandPefEngineStatus.Started : VeriStandPefEngineStatus.Deployed;
            return Task.FromResult(0);
        }

        public void GetChannelValues(string[] names, out double[] newValues)
        {
            newValues = names.Select(n => Deployed().Values[Deployed().Channel(n)].Value[0]).ToArray();
        }

        /// <summary>
        /// Sets a channel, as the engine's models and hardware do, and tells its monitors.
        /// </summary>
        public void SetChannelValue(string name, double value)
        {
            string path = Deployed().Channel(name);
            DataArray array = Deployed().Values[path];
            array.Value = array.Value.Select(v => value).ToArray();
            EventHandler<ChannelValueChangeEventArgs> handlers;
            lock (_monitors)
            {
                _monitors.TryGetValue(path, out handlers);
            }
            handlers?.Invoke(this, new ChannelValueChangeEventArgs(array));
        }

        public Error RegisterChannelValueMontior(string channelName, EventHandler<ChannelValueChangeEventArgs> callback)
        {
            return Monitor(channelName, handlers => handlers + callback);
        }

        public Error UnregisterChannelValueMontior(string channelName, EventHandler<ChannelValueChangeEventArgs> callback)
        {
            return Monitor(channelName, handlers => handlers - callback);
        }

        // Changes the handlers of a channel, named by its path or alias, under its path; an unknown channel is an error.
        private Error Monitor(string channelName, Func<EventHandler<ChannelValueChangeEventArgs>, EventHandler<ChannelValueChangeEventArgs>> change)
        {
            string path;
            try
            {
                path = Deployed().Channel(channelName);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is VeriStandException)
            {
                return new Error(ex);
            }
            lock (_monitors)
            {
                _monitors.TryGetValue(path, out EventHandler<ChannelValueChangeEventArgs> handlers);
                _monitors[path] = change(handlers);
            }
            return Error.NoError;
        }

        private DeployedSystem Deployed()
        {
            return _deployed ?? throw new VeriStandException(new Error(ClientErrors.kSystemNotDeployed));
        }

        private class DeployedSystem : IVeriStandPefEngineRuntimeState
        {
            private readonly SystemDefinition _definition;
            public readonly Dictionary<string, DataArray> Values;

            public DeployedSystem(string path)
            {
                _definition = SystemDefinition.Load(path);
                DeployedSystemDefinitionPath = Path.GetFullPath(path);
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    MD5 = BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path))).Replace("-", string.Empty);
                }
                Values = _definition.OfType("Channel").ToDictionary(n => n.Path, n => new DataArray(n.InitialValue));
                Aliases = _definition.OfType("Alias").ToDictionary(n => n.Path, n => n.AliasOf);
            }

            public string DeployedSystemDefinitionPath { get; }

            public IEnumerable<string> Targets => _definition.OfType("Target").Select(t => t.Name);

            public string MD5 { get; }

            public IReadOnlyDictionary<string, string> Aliases { get; }

            public NodeInfo GetNodeInformation(string nodePath)
            {
                SystemNode node;
                if (!_definition.Nodes.TryGetValue(nodePath ?? throw new ArgumentNullException(nameof(nodePath)), out node))
                {
                    throw new ArgumentException("Unknown node: " + nodePath, nameof(nodePath));
                }
                return new NodeInfo(new NodeInfoType { Name = node.Name, Path = node.Path, Type = node.Type });
            }

            // A channel's path from its path or alias.
            public string Channel(string name)
            {
                string path = Aliases.TryGetValue("Aliases/" + name, out string aliased) ? aliased : name;
                return Values.ContainsKey(path) ? path : throw new ArgumentException("Unknown channel: " + name, nameof(name));
            }
        }
    }
}
