/*
 * Manages a one-way WCF channel of type ProxyType to a VeriStand service using the streaming
 * binding settings, and exposes the open channel through Proxy. InitializeChannel picks named
 * pipes for local use or TCP for a remote address, builds the endpoint and a plain ChannelFactory,
 * and must run before MakeConnection. MakeConnection opens or reopens the channel under a lock,
 * and any failure closes the channel and sets the reconnect flag so that the next call starts
 * over. Unlike ServiceClient there is no callback object and no service-closing subscription, so a
 * dropped channel is noticed only through its state on the next MakeConnection.
 */
using System;
using System.Globalization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.Internal.HttpServiceLocator;

namespace NationalInstruments.VeriStand.ClientAPI
{
    internal class ClientStreamWCF<ProxyType>
    {
        protected ClientStreamWCF()
        {
            _configuration = new ServiceConfiguration();
            _configuration.ReadConfiguration();
        }

        /// <summary>
        /// Finalizer: closes the proxy and the factory while swallowing every error, including the
        /// NullReferenceException raised when InitializeChannel never ran and _chanFactory is still
        /// null.
        /// </summary>
        ~ClientStreamWCF()
        {
            try
            {
                DisposeChannel();
                _chanFactory.Close();
            }
            catch (Exception)
            {
                //ignore
            }
        }

        public ProxyType Proxy { get; private set; }

        /// <summary>
        /// Only computes settings and builds the factory; no connection is attempted here. Setting
        /// _reconnect makes the next MakeConnection create a fresh channel.
        /// </summary>
        public void InitializeChannel(string serviceName, string address, ServerServiceLocation location)
        {
            _reconnect = true;
            Binding binding;
            ChannelBindingSettings bindingSettings;
            int maxItemsInObjectGraph = 0;
            string uriBase, portBase;
            if (location == ServerServiceLocation.VeriStandServer)
            {
                // Server services use the streaming port; any other location uses the project base
                // and port.
                uriBase = _configuration.ServerURIBase;
                portBase = _configuration.ServerStreamingPortNumber.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                uriBase = _configuration.ProjectURIBase;
                portBase = _configuration.ProjectPortNumber.ToString(CultureInfo.InvariantCulture);
            }

            //connect to a remote system using http to determine ports
            if (!string.IsNullOrEmpty(address) && address != "localhost")
            {
                string securedPort;
                string unsecuredPort;
                // Asks the remote HTTP service locator for the ports registered under uriBase +
                // serviceName; if the host or the service cannot be found, both ports fall back to
                // the configured portBase.
                if (!HttpServiceLocatorUtils.IsServerAvailable(address) ||
                    !HttpServiceLocatorUtils.TryGetServicePorts(address, uriBase + serviceName, out securedPort,
                        out unsecuredPort))
                {
                    //couldnt reach the http server or a service with the name specified
                    securedPort = unsecuredPort = portBase;
                }

                var tcpSettings = new NetTcpBinding(SecurityMode.None);
                binding = tcpSettings;
                // Most TCP settings come from the TcpStreaming section, but reader quotas, listen
                // backlog and port sharing come from the regular TcpBinding section.
                bindingSettings = _configuration.TcpStreaming;
                tcpSettings.TransactionFlow = bindingSettings.TransactionFlow;
                tcpSettings.TransferMode = bindingSettings.TransferMode;
                tcpSettings.MaxBufferPoolSize = bindingSettings.MaxBufferPoolSize;
                tcpSettings.MaxBufferSize = bindingSettings.MaxBufferSize;
                tcpSettings.MaxConnections = bindingSettings.MaxConnections;
                tcpSettings.MaxReceivedMessageSize = bindingSettings.MaxReceivedMessageSize;
                maxItemsInObjectGraph = bindingSettings.MaxItemsInObjectGraph;
                _configuration.TcpBinding.ReaderQuotas.CopyTo(tcpSettings.ReaderQuotas);

                _endpointAddress = new EndpointAddress("net.tcp://" + address + ":" + securedPort + uriBase + serviceName);
                _via = new Uri("net.tcp://" + address + ":" + unsecuredPort + uriBase + serviceName);
                tcpSettings.ListenBacklog = _configuration.TcpBinding.ListenBackLog;
                tcpSettings.PortSharingEnabled = _configuration.TcpBinding.PortSharingEnabled;
            }
            else
            {
                var pipeSettings = new NetNamedPipeBinding();
                binding = pipeSettings;
                bindingSettings = _configuration.PipeStreaming;
                pipeSettings.TransactionFlow = bindingSettings.TransactionFlow;
                pipeSettings.TransferMode = bindingSettings.TransferMode;
                pipeSettings.MaxBufferPoolSize = bindingSettings.MaxBufferPoolSize;
                pipeSettings.MaxBufferSize = bindingSettings.MaxBufferSize;
                pipeSettings.MaxConnections = bindingSettings.MaxConnections;
                pipeSettings.MaxReceivedMessageSize = bindingSettings.MaxReceivedMessageSize;
                maxItemsInObjectGraph = bindingSettings.MaxItemsInObjectGraph;
                _configuration.PipeBinding.ReaderQuotas.CopyTo(pipeSettings.ReaderQuotas);
                // Local pipes always use localhost with no port, so the endpoint address and the
                // via are the same URI.
                _via = new Uri("net.pipe://localhost" + uriBase + serviceName);
                _endpointAddress = new EndpointAddress(_via);
            }

            // Timeouts are stored as strings and parsed here; a malformed value throws
            // FormatException out of InitializeChannel.
            binding.CloseTimeout = TimeSpan.Parse(bindingSettings.CloseTimeout);
            binding.OpenTimeout = TimeSpan.Parse(bindingSettings.OpenTimeout);
            binding.ReceiveTimeout = TimeSpan.Parse(bindingSettings.ReceiveTimeout);
            binding.SendTimeout = TimeSpan.Parse(bindingSettings.SendTimeout);

            _chanFactory = new ChannelFactory<ProxyType>(binding);
            // Applies the object graph limit to each operation's DataContractSerializer behavior;
            // operations without that behavior keep the default limit.
            foreach (var item in _chanFactory.Endpoint.Contract.Operations)
            {
                var advanced = item.Behaviors.Find<System.ServiceModel.Description.DataContractSerializerOperationBehavior>();
                if (advanced != null) advanced.MaxItemsInObjectGraph = maxItemsInObjectGraph;
            }

            _serviceName = serviceName;
            _address = address;
            _location = location;
        }

        /// <summary>
        /// A channel that is no longer Opened, because it was closed or faulted, is disposed and
        /// recreated. _reconnect stays true until Open succeeds, so a failed open leaves the next
        /// call retrying, and the operation timeout is set only after a successful open.
        /// </summary>
        public void MakeConnection()
        {
            lock (_synchronize)
            {
                ICommunicationObject proxyObject = Proxy as ICommunicationObject;
                if (!_reconnect && proxyObject.State != CommunicationState.Opened)
                {
                    DisposeChannel();
                    _reconnect = true;
                }

                if (_reconnect)
                {
                    try
                    {
                        _reconnect = true;
                        Proxy = _chanFactory.CreateChannel(_endpointAddress, _via);
                        (Proxy as ICommunicationObject).Open();
                        _reconnect = false;
                        (Proxy as IContextChannel).OperationTimeout =
                            TimeSpan.FromMinutes(_configuration.OperationTimeoutMinutes);
                    }
                    catch (Exception ex)
                    {
                        DisposeChannel();
                        // A missing endpoint is turned into a VeriStandException with the gateway
                        // connection lost code and the WCF exception kept as inner; all other
                        // errors are rethrown as they are.
                        if (ex is EndpointNotFoundException)
                            throw new VeriStandException(ErrorCode.Error_gatewayConnectionLost, "Could not connect to the VeriStand server.  Make sure you have the correct address to the gateway, the gateway is running, and any firewalls are configured correctly before attempting to connect.", ex);
                        throw;
                    }
                }
            }
        }

        public void DisposeChannel()
        {
            DisposeProxyChannel();
        }

        /// <summary>
        /// Rebuilds the factory and endpoint from the arguments stored by the last
        /// InitializeChannel call, for use by subclasses.
        /// </summary>
        protected void ReInitializeChannel()
        {
            InitializeChannel(_serviceName, _address, _location);
        }

        /// <summary>
        /// Disposes the proxy channel.
        /// </summary>
        private void DisposeProxyChannel()
        {
            // Tries a graceful close for up to three seconds and aborts on communication or
            // timeout errors; other exceptions escape before Dispose is reached. Afterwards Proxy
            // is cleared and _reconnect is set, so MakeConnection will create a new channel.
            if (Proxy != null)
            {
                ICommunicationObject proxyObject = Proxy as ICommunicationObject;
                try
                {
                    proxyObject.Close(TimeSpan.FromSeconds(3));
                }
                catch (CommunicationException)
                {
                    proxyObject.Abort();
                }
                catch (TimeoutException)
                {
                    proxyObject.Abort();
                }

                ((IDisposable) Proxy).Dispose();
                Proxy = default(ProxyType);
                _reconnect = true;
            }
        }

        private readonly ServiceConfiguration _configuration;
        private ChannelFactory<ProxyType> _chanFactory;
        private bool _reconnect;
        private EndpointAddress _endpointAddress;
        private Uri _via;
        private string _serviceName;
        private string _address;
        private ServerServiceLocation _location;
        /// <summary>
        /// Serializes MakeConnection so that concurrent callers do not open two channels;
        /// DisposeChannel itself takes no lock.
        /// </summary>
        private readonly object _synchronize = new object();
    }
}
