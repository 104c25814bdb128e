/*
 * Obtains the server object for an address, connects it and routes its parameter-change callback
 * into this instance; the finalizer detaches that callback again.
 */
using System;

namespace NationalInstruments.VeriStand.ClientAPI
{
    internal partial class ModelManagerImpl : IModelManager2
    {
        ClientModelServer _server;

        public ModelManagerImpl(string address)
        {
            try
            {
                _server = ClientServerManager<ClientModelServer>.TheInstance.GetClientServer(address);
                _server.MakeConnection();
                _server.ParameterValueChangeClientCallBack += OnParameterValueChanged;
            }
            catch (Exception)
            {
                // _server is still null if the lookup itself threw, so only a channel that was
                // actually obtained is disposed before the exception is rethrown.
                if (_server != null)
                {
                    _server.DisposeChannel();
                }
                throw;
            }
        }

        ~ModelManagerImpl()
        {
            if (_server != null)
                _server.ParameterValueChangeClientCallBack -= OnParameterValueChanged;
        }
    }
}
