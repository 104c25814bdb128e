/*
 * Client proxy for the custom device service, offering SendMessage in a byte-array form and a
 * string form. Both connect, pass the device path, command, payload and timeout to the proxy
 * unchanged, and return the proxy's Error with the reply in response. If the call throws, the
 * channel is disposed and the exception rethrown.
 */
namespace NationalInstruments.VeriStand.ClientAPI
{
    using System.ServiceModel;
    using NationalInstruments.VeriStand.ClientAPI.Properties;
    using NationalInstruments.VeriStand.Contracts;

    [CallbackBehavior(UseSynchronizationContext = false)]
    internal class ClientCustomDeviceServer : ServiceClient<ICustomDeviceServices>, ICustomDeviceServices, IClientServer
    {
        public ClientCustomDeviceServer()
            : base()
        {
        }

        public void InitializeServer(string address)
        {
            this.InitializeChannel("CustomDeviceServer", address, ServerServiceLocation.VeriStandServer);
        }

        public Error SendMessage(string device_path, string command, byte[] data, uint timeout, out byte[] response)
        {
            try
            {
                this.MakeConnection();
                return this._proxy.SendMessage(device_path, command, data, timeout, out response);
            }
            catch
            {
                this.DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// String overload; it resolves to the matching string SendMessage on the proxy, so the
        /// payload is not converted here.
        /// </summary>
        public Error SendMessage(string device_path, string command, string data, uint timeout, out string response)
        {
            try
            {
                this.MakeConnection();
                return this._proxy.SendMessage(device_path, command, data, timeout, out response);
            }
            catch
            {
                this.DisposeChannel();
                throw;
            }
        }
    }
}
