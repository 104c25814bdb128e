/*
 * Wraps a client fault server for one address to list, read, set and clear channel faults. The
 * constructor connects and disposes the channel if that fails. Each method forwards to the server
 * and returns a thrown exception as an Error, with empty or zero out values.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace NationalInstruments.VeriStand.ClientAPI
{
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "The ClientServer will be disposed when it's removed from the _servers dictionary. There are special cleanup cases in DisposeConnection(...) just in case the connection still exists when it would otherwise be disposed.")]
    internal class ChannelFaultImpl : IChannelFault
    {
        ClientFaultServer _server;

        public ChannelFaultImpl(String address)
        {
            try
            {
                _server = VeriStand.ClientAPI.ClientServerManager<ClientFaultServer>.TheInstance.GetClientServer(address);
                _server.MakeConnection();
            }
            catch (Exception)
            {
                if (_server != null)
                {
                    _server.DisposeChannel();
                }
                throw;
            }
        }

        public Error GetFaultList(out String[] channels, out Double[] values)
        {
            Error error;
            try
            {
                error = _server.GetFaultList(out channels, out values);
            }
            catch (Exception e)
            {
                error = new Error(e);
                // On an exception both arrays come back empty, so they stay the same length.
                channels = new String[0];
                values = new Double[0];
            }
            return error;
        }

        public Error GetFaultValue(String channelName, out Boolean faulted, out Double value)
        {
            // Out parameters are assigned before the try so the exception path returns defined
            // values: not faulted and 0.0.
            value = 0.0;
            faulted = false;
            try
            {
                return _server.GetFaultValue(channelName, out faulted, out value);
            }
            catch (Exception e){ return new Error(e); }
        }

        public Error SetFaultValue(String channelName, Double value)
        {
            try
            {
                return _server.SetFaultValue(channelName, value);
            }
            catch (Exception e){ return new Error(e); }
        }

        public Error ClearFault(String channelName)
        {
            try
            {
                return _server.ClearFault(channelName);
            }
            catch (Exception e){ return new Error(e); }
        }

        public Error ClearAllFaults()
        {
            try
            {
                // Clears every fault on the server in one call, with no channel list.
                return _server.ClearAllFaults();
            }
            catch (Exception e){ return new Error(e); }
        }

        public Error SetMultipleFaults(String[] channelNames, Double[] faultValues)
        {
            // The two arrays pair by index, so their lengths must match; for example, three names
            // with two values return ArrayLengthMismatch without contacting the server.
            if (channelNames.Length != faultValues.Length)
            {
                return new Error(ErrorCode.NIError_VeriStandClientAPI_ArrayLengthMismatch);
            }

            try
            {
                return _server.SetMultipleFaults(channelNames, faultValues);
            }
            catch (Exception e){ return new Error(e); }
        }

        public Error ClearMultipleFaults(String[] channelNames)
        {
            try
            {
                // No length check is needed here because only names are sent.
                return _server.ClearMultipleFaults(channelNames);
            }
            catch (Exception e){ return new Error(e); }
        }
    }
}
