// Part of the stand-in for the VeriStand Gateway: its fault server ("FaultServer"). A faulted channel reads its
// fault value until the fault is cleared, then the value last set again.
using System.Linq;
using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.Gateway
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    internal class FaultServer : GatewayService<IServiceStatusCallback>, IFaultServices
    {
        public FaultServer(GatewaySystem system)
            : base(system)
        {
        }

        public Error GetFaultList(out string[] channels, out double[] values)
        {
            lock (_system.Lock)
            {
                channels = _system.Faults.Keys.ToArray();
                values = _system.Faults.Values.ToArray();
                return Error.NoError;
            }
        }

        public Error GetFaultValue(string channelName, out bool faulted, out double value)
        {
            lock (_system.Lock)
            {
                string path;
                Error e = _system.FindChannel(channelName, out path);
                value = 0;
                faulted = !e.IsError && _system.Faults.TryGetValue(path, out value);
                value = e.IsError || faulted ? value : _system.Read(path).Value[0];
                return e;
            }
        }

        public Error SetFaultValue(string channelName, double value)
        {
            return SetMultipleFaults(new[] { channelName }, new[] { value });
        }

        public Error SetMultipleFaults(string[] channelNames, double[] faultValues)
        {
            if (channelNames.Length != faultValues.Length)
            {
                return new Error(ErrorCode.NIError_VeriStandClientAPI_ArrayLengthMismatch);
            }
            return Change(channelNames, (path, i) => _system.Faults[path] = faultValues[i]);
        }

        public Error ClearFault(string ChannelName)
        {
            return ClearMultipleFaults(new[] { ChannelName });
        }

        public Error ClearMultipleFaults(string[] channelNames)
        {
            return Change(channelNames, (path, i) => _system.Faults.Remove(path));
        }

        public Error ClearAllFaults()
        {
            lock (_system.Lock)
            {
                return Change(_system.Faults.Keys.ToArray(), (path, i) => _system.Faults.Remove(path));
            }
        }

        // Finds every channel first, so that an unknown one changes nothing; then changes them and tells the monitors.
        private Error Change(string[] channelNames, System.Action<string, int> change)
        {
            lock (_system.Lock)
            {
                string[] paths;
                Error e = _system.FindChannels(channelNames, out paths);
                if (e.IsError)
                {
                    return e;
                }
                for (int i = 0; i < paths.Length; i++)
                {
                    change(paths[i], i);
                }
                _system.RaiseChannelsChanged(paths);
                return Error.NoError;
            }
        }
    }
}
