using System.Collections.Generic;
using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.Contracts
{
    /// <summary>
    /// The gateway's channel server: tells a client when the channels it monitors change.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IChannelServiceStatusCallback))]
    public interface IChannelServices : IServiceStatusSubscription
    {
        [OperationContract]
        Error RegisterChannelValueMonitor(string channelName);

        [OperationContract]
        Error UnRegisterChannelValueMonitor(string channelName);
    }

    /// <summary>
    /// What the channel server calls back on its clients.
    /// </summary>
    public interface IChannelServiceStatusCallback : IServiceStatusCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnChannelValueChangeNotification(Dictionary<string, DataArray> channels);
    }
}
