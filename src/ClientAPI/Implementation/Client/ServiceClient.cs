/*
 * Owns the duplex WCF channel that the client service classes use to call a VeriStand service and
 * to receive its callbacks. InitializeChannel chooses pipes or TCP, derives the endpoint from the
 * service location, and builds a DuplexChannelFactory with this instance as the callback object,
 * so the server invokes a derived class's callback methods. MakeConnection opens or reopens _proxy
 * under a lock, retries once with a rebuilt factory when the gateway connection is lost, and
 * subscribes to the server's closing notice. When the server reports that it is closing,
 * OnServiceClosing drops the proxy so that the next call reconnects.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.Internal.HttpServiceLocator;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// ProxyType must itself support the closing subscription calls, which this class forwards to
    /// the server after each successful open.
    /// </summary>
    internal class ServiceClient<ProxyType> : IServiceStatusSubscription, IServiceStatusCallback
        where ProxyType : IServiceStatusSubscription
    {
        /// <summary>
        /// Null before the first MakeConnection and after any dispose; derived classes call through
        /// it only after MakeConnection returns.
        /// </summary>
        protected ProxyType _proxy;
        private ChannelFactory<ProxyType> _chanFactory;
        private bool _reconnect;
        private ServiceConfiguration _configuration;
        private EndpointAddress _endpointAddress;
        private Uri _via;
        private ServerServiceLocation _location;
        private string _address;
        private string _serviceName;
        private object _synchronize = new object();

        protected ServiceClient()
        {
            _configuration = new ServiceConfiguration();
            _configuration.ReadConfiguration();
        }

        ~ServiceClient()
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

        public void InitializeChannel(string serviceName, string address, ServerServiceLocation location)
        {
            // Forces the next MakeConnection to create a channel with the new settings instead of
            // reusing the current proxy.
            _reconnect = true;

            Binding binding;
            ChannelBindingSettings bindingSettings;
            string uriBase = string.Empty;
            string portBase = string.Empty;
            int maxItemsInObjectGraph = 0;

            if (location == ServerServiceLocation.VeriStandServer)
            {
                uriBase = _configuration.ServerURIBase;
                portBase = _configuration.ServerPortNumber.ToString(CultureInfo.InvariantCulture);
            }
            else if (location == ServerServiceLocation.VeriStandProject)
            {
                uriBase = _configuration.ProjectURIBase;
                portBase = _configuration.ProjectPortNumber.ToString(CultureInfo.InvariantCulture);
            }
            else if (location == ServerServiceLocation.VeriStandWrapper)
            {
                // The wrapper base is made unique per process and app domain; for process id 1234
                // and app domain 1 it becomes MdlWrapURIBase + "1234_1/".
                uriBase = _configuration.MdlWrapURIBase + Process.GetCurrentProcess().Id + "_" +
                          AppDomain.CurrentDomain.Id + "/";
                portBase = _configuration.MdlWrapPortNumber.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                // Any other location value is rejected before any settings are touched.
                throw new UnexpectedErrorException();
            }

            //connect to a remote system using http to determine ports
            if (!string.IsNullOrEmpty(address) && address != "localhost")
            {
                string securedPort;
                string unsecuredPort;
                // For a remote host, the HTTP locator supplies the secured and unsecured ports for
                // uriBase + serviceName; if the host or the service is unreachable, both ports
                // fall back to the configured portBase.
                if (!HttpServiceLocatorUtils.IsServerAvailable(address) ||
                    !HttpServiceLocatorUtils.TryGetServicePorts(address, uriBase + serviceName, out securedPort,
                        out unsecuredPort))
                {
                    //couldnt reach the http server or a service with the name specified
                    securedPort = unsecuredPort = portBase;
                }

                var tcpSettings = new NetTcpBinding(SecurityMode.None);
                binding = tcpSettings;
                bindingSettings = _configuration.TcpBinding;
                tcpSettings.TransactionFlow = bindingSettings.TransactionFlow;
                tcpSettings.TransferMode = bindingSettings.TransferMode;
                tcpSettings.MaxBufferPoolSize = bindingSettings.MaxBufferPoolSize;
                tcpSettings.MaxBufferSize = bindingSettings.MaxBufferSize;
                tcpSettings.MaxConnections = bindingSettings.MaxConnections;
                tcpSettings.MaxReceivedMessageSize = bindingSettings.MaxReceivedMessageSize;
                maxItemsInObjectGraph = bindingSettings.MaxItemsInObjectGraph;
                _configuration.TcpBinding.ReaderQuotas.CopyTo(tcpSettings.ReaderQuotas);
                // The endpoint address carries the secured port and the via carries the unsecured
                // port; the two match when the fallback port was used.
                _endpointAddress = new EndpointAddress("net.tcp://" + address + ":" + securedPort + uriBase + serviceName
                    );
                _via = new Uri("net.tcp://" + address + ":" + unsecuredPort + uriBase + serviceName);
                tcpSettings.ListenBacklog = _configuration.TcpBinding.ListenBackLog;
                tcpSettings.PortSharingEnabled = _configuration.TcpBinding.PortSharingEnabled;
            }
            else
            {
                var pipeSettings = new NetNamedPipeBinding();
                binding = pipeSettings;
                bindingSettings = _configuration.PipeBinding;
                pipeSettings.TransactionFlow = bindingSettings.TransactionFlow;
                pipeSettings.TransferMode = bindingSettings.TransferMode;
                pipeSettings.MaxBufferPoolSize = bindingSettings.MaxBufferPoolSize;
                pipeSettings.MaxBufferSize = bindingSettings.MaxBufferSize;
                pipeSettings.MaxConnections = bindingSettings.MaxConnections;
                pipeSettings.MaxReceivedMessageSize = bindingSettings.MaxReceivedMessageSize;
                maxItemsInObjectGraph = bindingSettings.MaxItemsInObjectGraph;
                _configuration.PipeBinding.ReaderQuotas.CopyTo(pipeSettings.ReaderQuotas);
                _via = new Uri("net.pipe://localhost" + uriBase + serviceName);
                _endpointAddress = new EndpointAddress(_via);
            }

            // Timeout strings are parsed with TimeSpan.Parse; a malformed value throws
            // FormatException from here.
            binding.CloseTimeout = TimeSpan.Parse(bindingSettings.CloseTimeout);
            binding.OpenTimeout = TimeSpan.Parse(bindingSettings.OpenTimeout);
            binding.ReceiveTimeout = TimeSpan.Parse(bindingSettings.ReceiveTimeout);
            binding.SendTimeout = TimeSpan.Parse(bindingSettings.SendTimeout);

            // Passing this as the callback instance makes the server's callbacks, including
            // OnServiceClosing, land on this object for every channel the factory creates.
            _chanFactory = new DuplexChannelFactory<ProxyType>(this, binding);
            var callbackBehavior = _chanFactory.Endpoint.Behaviors.Find<CallbackBehaviorAttribute>();
            if (callbackBehavior != null) // Mono does not add the callback class's attribute
                callbackBehavior.MaxItemsInObjectGraph = maxItemsInObjectGraph;

            _serviceName = serviceName;
            _address = address;
            _location = location;
        }

        /// <summary>
        /// Retries exactly once when opening fails with the gateway connection lost code. The old
        /// factory is aborted, the channel is rebuilt from the saved arguments (which repeats the
        /// port lookup), and the connection is opened again. A second failure, or any other error,
        /// propagates to the caller.
        /// </summary>
        public void MakeConnection()
        {
            try
            {
                MakeConnectionInternal();
            }
            catch (VeriStandException ex)
            {
                // Code is compared as a uint, so the enum value is converted with unchecked and
                // even a negative value converts without an overflow check.
                if (ex.Code != unchecked((uint)ErrorCode.Error_gatewayConnectionLost))
                {
                    throw;
                }
                else
                {
                    _chanFactory.Abort();
                    InitializeChannel(_serviceName, _address, _location);
                    MakeConnectionInternal();
                }
            }
        }

        private void MakeConnectionInternal()
        {
            lock (this._synchronize)
            {
                ICommunicationObject proxyObject = _proxy as ICommunicationObject;
                // A proxy that is no longer Opened, such as one faulted after a dropped
                // connection, is disposed so that a fresh one is created below.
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
                        _proxy = _chanFactory.CreateChannel(_endpointAddress, _via);
                        (_proxy as ICommunicationObject).Open();
                        // _reconnect must be false before SubscribeServiceClosingEvt runs, because
                        // that method does nothing while it is true; clearing it only after Open
                        // means a failed open leaves the next call retrying.
                        _reconnect = false;
                        (_proxy as IContextChannel).OperationTimeout =
                            TimeSpan.FromMinutes(_configuration.OperationTimeoutMinutes);
                        SubscribeServiceClosingEvt();
                    }
                    catch (Exception ex)
                    {
                        DisposeChannel();
                        if (ex is EndpointNotFoundException)
                        {
                            throw new VeriStandException(ErrorCode.Error_gatewayConnectionLost,
                                "Could not connect to the VeriStand server.  Make sure you have the correct address to the gateway, the gateway is running, and any firewalls are configured correctly before attempting to connect.",
                                ex);
                        }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Unsubscribes first because that call needs the still-open proxy; DisposeProxyChannel
        /// then closes and clears it.
        /// </summary>
        public void DisposeChannel()
        {
            UnsubscribeServiceClosingEvt();
            DisposeProxyChannel();
        }

        /// <summary>
        /// Disposes the proxy channel.
        /// </summary>
        private void DisposeProxyChannel()
        {
            // Gives the channel three seconds to close gracefully and aborts it on communication
            // or timeout errors; other exceptions escape before Dispose is reached. Clearing
            // _proxy and setting _reconnect makes the next MakeConnection open a new channel.
            if (_proxy != null)
            {
                ICommunicationObject proxyObject = _proxy as ICommunicationObject;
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

                ((IDisposable)_proxy).Dispose();
                _proxy = default(ProxyType);
                _reconnect = true;
            }
        }

        /// <summary>
        /// Implementation for IServiceStatusCallback
        /// </summary>
        public void OnServiceClosing()
        {
            try
            {
                // Called by the server through the duplex channel; it releases the proxy without
                // trying to unsubscribe, and the next MakeConnection reconnects.
                DisposeProxyChannel();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// No actual heartbeat
        /// </summary>
        public void MaintainServiceConnection()
        {
            //do not perform heartbeat
        }

        public void SubscribeServiceClosingEvt()
        {
            try
            {
                // Skipped while _reconnect is true, which is whenever no channel has been
                // successfully opened since the last dispose.
                if (!_reconnect)
                {
                    _proxy.SubscribeServiceClosingEvt();
                }
            }
            catch (Exception)
            {
                //we do not care about failure here.  It means the call
                //was not subscribed and we will not get the notification OnClosing
            }
        }

        public void UnsubscribeServiceClosingEvt()
        {
            //Event unsubscription assumes that channel is present - in that case it would fail anyway
            //in FIN code
            try
            {
                // Sends the request only over an open, current proxy; a faulted or closed channel
                // is left for DisposeProxyChannel to tear down.
                if (!_reconnect &&
                    (_proxy as ICommunicationObject).State == CommunicationState.Opened)
                {
                    _proxy.UnsubscribeServiceClosingEvt();
                }
            }
            catch (Exception)
            {
                //we do not care about this failure either.
                //this only happens if we are disposing the channel
            }
        }
    }
}
