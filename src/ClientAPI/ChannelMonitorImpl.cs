/*
 * Connects to a client channel server for an address and lets callers attach or detach a
 * value-change callback for a named channel. The server receives the callback directly, and
 * exceptions from either call come back as Error values.
 */
using System;

namespace NationalInstruments.VeriStand.ClientAPI
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "The ClientServer will be disposed when it's removed from the _servers dictionary. There are special cleanup cases in DisposeConnection(...) just in case the connection still exists when it would otherwise be disposed.")]
    internal class ChannelMonitorImpl : IChannelMonitor
    {
        ClientChannelServer _server;

        public ChannelMonitorImpl(String address)
        {
            try
            {
                _server = VeriStand.ClientAPI.ClientServerManager<ClientChannelServer>.TheInstance.GetClientServer(address);
                _server.MakeConnection();
            }
            catch (Exception)
            {
                // _server is null when GetClientServer itself threw; otherwise the channel is
                // disposed before the exception is rethrown.
                if (_server != null)
                {
                    _server.DisposeChannel();
                }
                throw;
            }
        }

        public Error RegisterChannelValueMontior(String channelName, EventHandler<ChannelValueChangeEventArgs> callback)
        {
            try
            {
                return _server.RegisterChannelValueMonitor(channelName, callback);
            }
            catch (Exception e){ return new Error(e); }
        }

        public Error UnregisterChannelValueMontior(String channelName, EventHandler<ChannelValueChangeEventArgs> callback)
        {
            try
            {
                // Takes the same channel name and callback pair that registration took.
                return _server.UnregisterChannelValueMonitor(channelName, callback);
            }
            catch (Exception e){ return new Error(e); }
        }
    }
}
