using System.ServiceModel;

namespace NationalInstruments.VeriStand.Contracts
{
    /// <summary>
    /// Lets a client ask to be told when the service closes.
    /// </summary>
    [ServiceContract]
    public interface IServiceStatusSubscription
    {
        [OperationContract]
        void SubscribeServiceClosingEvt();

        [OperationContract]
        void UnsubscribeServiceClosingEvt();
    }

    /// <summary>
    /// What every service calls back on its clients.
    /// </summary>
    public interface IServiceStatusCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnServiceClosing();

        [OperationContract(IsOneWay = true)]
        void MaintainServiceConnection();
    }
}
