/*
 * Wraps the VeriStand fault service, which reads, sets and clears faults on channels. Each call
 * connects, forwards to _proxy and returns the server's Error; on any exception it disposes the
 * channel and rethrows. Calls that change faults (set, clear, clear all and the multi-channel
 * forms) are mirrored into the ChannelFault recorder of ClientMacroRecorder, but only when the
 * server returns Error.Code 0.
 */
namespace NationalInstruments.VeriStand.ClientAPI;

using System;
using System.ServiceModel;

/// <summary>
/// A class communicating with the fault server.
/// </summary>
[CallbackBehavior(UseSynchronizationContext = false)]
internal class ClientFaultServer : ServiceClient<Contracts.IFaultServices>, Contracts.IFaultServices, IClientServer
{
    /// <summary>
    /// The constructor does no setup of its own; the address comes later through InitializeServer.
    /// </summary>
    public ClientFaultServer()
    {

    }

    public void InitializeServer(string address)
    {
        InitializeChannel("FaultServer", address, Contracts.ServerServiceLocation.VeriStandServer);
    }

    /// <summary>
    /// Channel names and values come back as two out arrays filled by the server.
    /// </summary>
    public Error GetFaultList(out string[] channels, out double[] values)
    {
        try
        {
            MakeConnection();
            return _proxy.GetFaultList(out channels, out values);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }
    public Error SetFaultValue(string channelName, double value)
    {
        try
        {
            MakeConnection();
            Error e = _proxy.SetFaultValue(channelName, value);
            // A nonzero code leaves the macro recording unchanged, so only faults the server
            // applied are recorded.
            if (e.Code == 0)
            {
                ClientMacroRecorder.TheInstance.ChannelFault.SetFaultValue(channelName, value);
            }
            return e;
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }
    /// <summary>
    /// Read-only call, so nothing is recorded; both outputs come straight from the server.
    /// </summary>
    public Error GetFaultValue(string channelName, out bool faulted, out double value)
    {
        try
        {
            MakeConnection();
            return _proxy.GetFaultValue(channelName, out faulted, out value);
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }
    public Error ClearFault(string ChannelName)
    {
        try
        {
            MakeConnection();
            Error e = _proxy.ClearFault(ChannelName);
            if (e.Code == 0)
            {
                ClientMacroRecorder.TheInstance.ChannelFault.ClearFault(ChannelName);
            }
            return e;
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }
    /// <summary>
    /// Recorded as a single ClearAllFaults step, not as one clear per channel.
    /// </summary>
    public Error ClearAllFaults()
    {
        try
        {
            MakeConnection();
            Error e = _proxy.ClearAllFaults();
            if (e.Code == 0)
            {
                ClientMacroRecorder.TheInstance.ChannelFault.ClearAllFaults();
            }
            return e;
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    /// <summary>
    /// The two arrays go to the server and, on code 0, to the recorder exactly as the caller passed
    /// them.
    /// </summary>
    public Error SetMultipleFaults(string[] channelNames, double[] faultValues)
    {
        try
        {
            MakeConnection();
            Error e = _proxy.SetMultipleFaults(channelNames, faultValues);
            if (e.Code == 0)
            {
                ClientMacroRecorder.TheInstance.ChannelFault.SetMultipleFaults(channelNames, faultValues);
            }
            return e;
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }

    public Error ClearMultipleFaults(string[] channelNames)
    {
        try
        {
            MakeConnection();
            Error e = _proxy.ClearMultipleFaults(channelNames);
            if (e.Code == 0)
            {
                ClientMacroRecorder.TheInstance.ChannelFault.ClearMultipleFaults(channelNames);
            }
            return e;
        }
        catch (Exception)
        {
            DisposeChannel();
            throw;
        }
    }
}
