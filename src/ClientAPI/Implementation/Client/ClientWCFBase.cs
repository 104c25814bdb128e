/*
 * Opens and maintains a WCF duplex channel to a service, using named pipes for a local address and
 * TCP for a remote one, with every setting taken from a ServiceConfiguration read in the
 * constructor. InitializeChannel must run before MakeConnection: it builds the channel factory,
 * endpoint address and via URI, and stores its arguments so that MakeConnection can rebuild the
 * factory and retry once when the server cannot be reached. The shared _reconnect flag is true
 * whenever there is no opened proxy. MakeConnectionInternal opens a proxy under a lock and
 * subscribes to the service closing event, while DisposeChannel and OnServiceClosing tear the
 * proxy down and set the flag again. The instance is also the callback object handed to the duplex
 * factory.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.ClientAPI;
using System.Globalization;
using System.Diagnostics;
using NationalInstruments.VeriStand.Internal.HttpServiceLocator;


namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// ProxyType must expose the closing-event subscription so that the subscribe and unsubscribe
    /// calls here can be forwarded to the service through _proxy.
    /// </summary>
    internal class ClientWCFBase<ProxyType> : IServiceStatusSubscription, IServiceStatusCallback
        where ProxyType: IServiceStatusSubscription
    {
        protected ProxyType _proxy;

        private ChannelFactory<ProxyType> _chanFactory;
        /// <summary>
        /// True while no opened proxy exists. It forces the next MakeConnectionInternal to create
        /// one, and it stops the subscribe and unsubscribe calls from touching a missing proxy.
        /// </summary>
        private bool _reconnect;
        private object _synchronize = new object();
        private ServiceConfiguration _configuration;

        /// <summary>
        /// For TCP the endpoint address and the via URI can differ in port: the endpoint carries
        /// actualPort and the via carries defaultPort.
        /// </summary>
        private EndpointAddress _endpointAddress;
        private Uri _via;

        /// <summary>
        /// These three fields keep the InitializeChannel arguments so that MakeConnection can
        /// rebuild the factory after a failed connect.
        /// </summary>
        private ServerServiceLocation _location;
        private String _address;
        private String _serviceName;
 
        #region Creating & Destroying Service Connection

        protected ClientWCFBase()
        {
            _configuration = new ServiceConfiguration();
            _configuration.ReadConfiguration();
        }
 
        /// <summary>
        /// If InitializeChannel never ran, _chanFactory is null, and the resulting exception is
        /// swallowed by the catch below.
        /// </summary>
        ~ClientWCFBase()
        {
            try
            {
                DisposeChannel();
                _chanFactory.Close();
            }
            catch (Exception)
            { 
                //no illegal operation exception handling for non-UI process
            }
        }

        public void InitializeChannel(String serviceName, String address, ServerServiceLocation location)
        {
            String baseAddress = string.Empty;
            String port = string.Empty;

            // This is set before the factory is rebuilt, so the next MakeConnection creates a
            // fresh proxy rather than checking the old one.
            _reconnect = true;

            // this value will be overriden by the configured settings.
            int maxItemsInObjectGraph = 0;

            if (location == ServerServiceLocation.Server_REST)
            {
                baseAddress = _configuration.ServerURIBase;
                port = _configuration.ServerPortNumber.ToString(CultureInfo.InvariantCulture);
            }
            else if (location == ServerServiceLocation.Project_REST)
            {
                baseAddress = _configuration.ProjectURIBase;
                port = _configuration.ProjectPortNumber.ToString(CultureInfo.InvariantCulture);
            }
            else if (location == ServerServiceLocation.MdlWrap_REST)
            {
                // The path is made unique per process and app domain; for process 1234 in domain 1
                // it becomes MdlWrapURIBase + "1234_1/".
                baseAddress = _configuration.MdlWrapURIBase + Process.GetCurrentProcess().Id + "_" + AppDomain.CurrentDomain.Id + "/";
                port = _configuration.MdlWrapPortNumber.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                // Any location other than the three REST values is rejected.
                throw new UnexpectedErrorException();
            }

            // * if a non-null/empty address is sent use that instead
            if (!string.IsNullOrEmpty(address) && address != "localhost")
            {
                String actualPort;
                String defaultPort;
                if (!HttpServiceLocatorUtils.IsServerAvailable(address) ||
                    !HttpServiceLocatorUtils.TryGetServicePorts(address, baseAddress + serviceName, out actualPort, out defaultPort))
                {
                    actualPort = defaultPort = port;
                }

                NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
                binding.TransactionFlow = _configuration.TcpBinding.TransactionFlow;
                binding.TransferMode     = _configuration.TcpBinding.TransferMode;
                binding.MaxBufferPoolSize = _configuration.TcpBinding.MaxBufferPoolSize;
                binding.MaxBufferSize    = _configuration.TcpBinding.MaxBufferSize;
                binding.MaxConnections   = _configuration.TcpBinding.MaxConnections;
                binding.MaxReceivedMessageSize = _configuration.TcpBinding.MaxReceivedMessageSize;
 
                // This limit is held until the factory exists, because it is applied to the
                // factory's callback behavior.
                maxItemsInObjectGraph = _configuration.TcpBinding.MaxItemsInObjectGraph;
                _configuration.TcpBinding.ReaderQuotas.CopyTo(binding.ReaderQuotas);
 
                // Messages are addressed to the actualPort URI but physically sent over a
                // connection to the defaultPort URI.
                _endpointAddress = new System.ServiceModel.EndpointAddress("net.tcp://" + address + ":" + actualPort + baseAddress + serviceName);
                _via = new Uri("net.tcp://" + address + ":" + defaultPort + baseAddress + serviceName);
                binding.ListenBacklog = _configuration.TcpBinding.ListenBackLog;
                binding.PortSharingEnabled = _configuration.TcpBinding.PortSharingEnabled;

                // TimeSpan.Parse throws on a malformed configured string, and that exception
                // escapes InitializeChannel.
                binding.CloseTimeout = TimeSpan.Parse(_configuration.TcpBinding.CloseTimeout);
                binding.OpenTimeout = TimeSpan.Parse(_configuration.TcpBinding.OpenTimeout);
                binding.ReceiveTimeout = TimeSpan.Parse(_configuration.TcpBinding.ReceiveTimeout);
                binding.SendTimeout = TimeSpan.Parse(_configuration.TcpBinding.SendTimeout);

                // Passing this makes the instance receive service callbacks, including
                // OnServiceClosing.
                _chanFactory = new DuplexChannelFactory<ProxyType>(this, binding);
                // This sets the object graph limit used when deserializing incoming callbacks.
                _chanFactory.Endpoint.Behaviors.Find<CallbackBehaviorAttribute>().MaxItemsInObjectGraph = maxItemsInObjectGraph;
            }
            else
            {
                // Named pipes are used for a null or empty address or for "localhost".
                NetNamedPipeBinding binding = new NetNamedPipeBinding();
                binding.TransactionFlow = _configuration.PipeBinding.TransactionFlow;
                binding.TransferMode = _configuration.PipeBinding.TransferMode;
                binding.MaxBufferPoolSize = _configuration.PipeBinding.MaxBufferPoolSize;
                binding.MaxBufferSize = _configuration.PipeBinding.MaxBufferSize;
                binding.MaxConnections = _configuration.PipeBinding.MaxConnections;
                binding.MaxReceivedMessageSize = _configuration.PipeBinding.MaxReceivedMessageSize;

                maxItemsInObjectGraph = _configuration.PipeBinding.MaxItemsInObjectGraph;
                _configuration.PipeBinding.ReaderQuotas.CopyTo(binding.ReaderQuotas);

                _via = new Uri("net.pipe://localhost" + baseAddress + serviceName);
                _endpointAddress = new EndpointAddress(_via); 

                binding.CloseTimeout = TimeSpan.Parse(_configuration.PipeBinding.CloseTimeout);
                binding.OpenTimeout = TimeSpan.Parse(_configuration.PipeBinding.OpenTimeout);
                binding.ReceiveTimeout = TimeSpan.Parse(_configuration.PipeBinding.ReceiveTimeout);
                binding.SendTimeout = TimeSpan.Parse(_configuration.PipeBinding.SendTimeout);

                _chanFactory = new DuplexChannelFactory<ProxyType>(this, binding);
                _chanFactory.Endpoint.Behaviors.Find<CallbackBehaviorAttribute>().MaxItemsInObjectGraph = maxItemsInObjectGraph;
            }

            _serviceName = serviceName;
            _address = address;
            _location = location;
        }
 
        
        /// <summary>
        /// Only one retry is made; a second UnableToConnectToServer failure, or any other error,
        /// reaches the caller.
        /// </summary>
        public void MakeConnection()
        {
            try
            {
                MakeConnectionInternal();                
            }
            catch(VeriStandException ex)
            {
                // if the server could not be reached then recreate the channel
                if(ex.Code == unchecked((uint)ErrorCode.UnableToConnectToServer))
                {
                    // The old factory is aborted and rebuilt, which also repeats the remote port
                    // lookup, before the retry.
                    _chanFactory.Abort();
                    InitializeChannel(_serviceName, _address, _location);
                    // try to connect again.
                    MakeConnectionInternal();
                }
                else
                {
                    throw;
                }
            }
        }
 
        private void MakeConnectionInternal()
        {
            // The lock serializes connect attempts so that two callers cannot create proxies at
            // the same time.
            lock (_synchronize)
            {
                // detect when the connection has been dropped and we're not in the reconnect process.
                if (!_reconnect && (_proxy as ICommunicationObject).State != CommunicationState.Opened)
                {
                    // The flag says connected but the channel is not Opened, for example because
                    // it faulted, so the proxy is torn down and rebuilt.
                    DisposeChannel();
                    _reconnect = true;
                }

                if (_reconnect)
                {
                    try
                    {
                        _reconnect = true;
                        _proxy = _chanFactory.CreateChannel(_endpointAddress, _via);
                        ICommunicationObject iCommObj = _proxy as ICommunicationObject;
                        iCommObj.Open();
                        // The flag is cleared only after Open succeeds, so a failed Open leaves
                        // _reconnect true.
                        _reconnect = false;

                        (_proxy as IContextChannel).OperationTimeout = TimeSpan.FromMinutes(_configuration.OperationTimeoutMinutes);

                        // This must follow clearing _reconnect, because SubscribeServiceClosingEvt
                        // does nothing while the flag is true.
                        SubscribeServiceClosingEvt();
                    }
                    catch (Exception ex)
                    {
                        // Any failure disposes the half-built proxy, which leaves _reconnect true.
                        DisposeChannel();

                        // Only EndpointNotFoundException is translated into
                        // UnableToConnectToServer, which is the one code MakeConnection retries
                        // on.
                        if (ex is EndpointNotFoundException)
                        {
                            throw new VeriStandException(ErrorCode.UnableToConnectToServer, "Could not connect to the VeriStand server.  Make sure you have the correct address to the gateway, the gateway is running, and any firewalls are configured correctly before attempting to connect.", ex);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
        }

        // Dispose the channel.  This will pass the event to unsubscribe us from the ServiceClosing event, which will automatically
        // trigger the channel to dispose of itself on the server.  However, if for some reason the connection has failed, the channel may
        // be bad in which case the event will not be able to be unsubscribed and a channel will be created on the server.
        public void DisposeChannel()
        {
            // Unsubscribe has to run first, while _proxy is still set and _reconnect is false;
            // after DisposeProxyChannel it would be skipped.
            UnsubscribeServiceClosingEvt();
            DisposeProxyChannel();
        }

        private void DisposeProxyChannel()
        {
            // _proxy is null if the class never connected or was already disposed, so repeated
            // calls do nothing.
            if (_proxy != null)
            {
                ICommunicationObject obj = _proxy as ICommunicationObject;
                
                try
                {
                    // The channel gets three seconds to close gracefully; a communication or
                    // timeout failure aborts it instead.
                    obj.Close(TimeSpan.FromSeconds(3));
                }
                catch (CommunicationException)
                {
                    obj.Abort();
                }
                catch (System.TimeoutException)
                {
                    obj.Abort();
                }

                (_proxy as IDisposable).Dispose();

                // Resetting both fields marks the connection as gone for the next
                // MakeConnectionInternal.
                _proxy = default(ProxyType);
                _reconnect = true;
            }
        }
 
        // this is the handler for the service closing event
        // dispose the proxy channel in this case.
        public void OnServiceClosing()
        {
            // Any exception is rethrown unchanged to the callback dispatcher.
            try
            {
                DisposeProxyChannel();
            }
            catch(Exception)
            {
                throw;
            }
        }
        #endregion Service Connection Creation
 
        public void MaintainServiceConnection()
        {
        }


        #region IServiceStatusSubscription Members
 
        public void SubscribeServiceClosingEvt()
        {
            try
            {
                // When there is no opened proxy this is skipped. Failures go only to debug output,
                // so the connection stays usable without closing notifications.
                if (!_reconnect)
                {
                    _proxy.SubscribeServiceClosingEvt();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Failed to subscribe to service events. Exception Message: " + ex.Message);
            }
        }
 
        public void UnsubscribeServiceClosingEvt()
        {
            try
            {
                if (!_reconnect)
                {
                    ICommunicationObject obj = _proxy as ICommunicationObject;
                    // The call is made only on an Opened channel, because calling through a
                    // faulted one would throw.
                    if(obj.State == CommunicationState.Opened)
                    { 
                        _proxy.UnsubscribeServiceClosingEvt();
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed so that DisposeChannel still goes on to close the
                // proxy.
                System.Diagnostics.Debug.WriteLine("Failed to unsubscribe to service events. Exception Message: " + ex.Message);
                //no exception handling for non UI process
            }
        }
        #endregion
    }
}
