// Part of the stand-in for the VeriStand Gateway: its custom-device server ("CustomDeviceServer"). The custom
// devices of the system definition, like the project server's tools, understand two commands: Echo answers the data,
// Reverse answers it backwards.
using System.Linq;
using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.Gateway
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    internal class CustomDeviceServer : GatewayService<IServiceStatusCallback>, ICustomDeviceServices
    {
        public CustomDeviceServer(GatewaySystem system)
            : base(system)
        {
        }

        /// <summary>
        /// The timeout goes unused here, since the reply is made at once; VeriStand waits up to the
        /// timeout for the custom device to answer.
        /// </summary>
        public Error SendMessage(string device_path, string command, byte[] data, uint timeout, out byte[] response)
        {
            return Answer(device_path, command, data, out response);
        }

        public Error SendMessage(string device_path, string command, string data, uint timeout, out string response)
        {
            char[] reply;
            Error e = Answer(device_path, command, (data ?? string.Empty).ToCharArray(), out reply);
            response = new string(reply);
            return e;
        }

        private Error Answer<T>(string device_path, string command, T[] data, out T[] response)
        {
            response = new T[0];
            lock (_system.Lock)
            {
                SystemNode device;
                Error e = _system.FindNode(device_path, "CustomDevice", out device);
                return e.IsError ? e : Reply(device.Name, command, data, out response);
            }
        }

        // What the stand-in's devices and tools answer: Echo gives the data back, Reverse gives it backwards.
        internal static Error Reply<T>(string name, string command, T[] data, out T[] response)
        {
            response = command == "Echo" ? data : command == "Reverse" ? data.Reverse().ToArray() : new T[0];
            return command == "Echo" || command == "Reverse" ? Error.NoError :
                GatewaySystem.Fail(GatewayError.NotSupported, name + " does not understand the command " + command);
        }
    }
}
