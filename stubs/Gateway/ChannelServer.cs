// Part of the stand-in for the VeriStand Gateway: its channel server ("ChannelServer"), which tells each client
// the new value of the channels it monitors when they are set.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.Gateway
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    internal class ChannelServer : GatewayService<IChannelServiceStatusCallback>, IChannelServices
    {
        private readonly Dictionary<string, KeyValuePair<IChannelServiceStatusCallback, HashSet<string>>> _monitors =
            new Dictionary<string, KeyValuePair<IChannelServiceStatusCallback, HashSet<string>>>();

        public ChannelServer(GatewaySystem system)
            : base(system)
        {
            _system.ChannelsChanged += OnChannelsChanged;
        }

        public Error RegisterChannelValueMonitor(string channelName)
        {
            lock (_system.Lock)
            {
                string path;
                Error e = _system.FindChannel(channelName, out path);
                if (!e.IsError)
                {
                    string session = OperationContext.Current.SessionId;
                    if (!_monitors.ContainsKey(session))
                    {
                        _monitors.Add(session, new KeyValuePair<IChannelServiceStatusCallback, HashSet<string>>(
                            Subscribers<IChannelServiceStatusCallback>.Current, new HashSet<string>()));
                    }
                    _monitors[session].Value.Add(channelName);
                }
                return e;
            }
        }

        public Error UnRegisterChannelValueMonitor(string channelName)
        {
            lock (_system.Lock)
            {
                KeyValuePair<IChannelServiceStatusCallback, HashSet<string>> monitor;
                bool monitored = _monitors.TryGetValue(OperationContext.Current.SessionId, out monitor) && monitor.Value.Remove(channelName);
                return monitored ? Error.NoError : GatewaySystem.Fail(GatewayError.UnknownNode, "The channel is not monitored: " + channelName);
            }
        }

        // Called under the system's lock after channels were set.
        private void OnChannelsChanged(string[] paths)
        {
            foreach (var monitor in _monitors.Values)
            {
                var changes = new Dictionary<string, DataArray>();
                foreach (string name in monitor.Value)
                {
                    string path;
                    if (!_system.FindChannel(name, out path).IsError && paths.Contains(path))
                    {
                        changes.Add(name, _system.Read(path));
                    }
                }
                if (changes.Count > 0)
                {
                    _clients.Send(new[] { monitor.Key }, c => c.OnChannelValueChangeNotification(changes));
                }
            }
        }
    }
}
