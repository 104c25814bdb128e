using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.Contracts
{
    /// <summary>
    /// The gateway's fault server: a faulted channel reads its fault value until the fault is cleared.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IServiceStatusCallback))]
    public interface IFaultServices : IServiceStatusSubscription
    {
        [OperationContract]
        Error GetFaultList(out string[] channels, out double[] values);

        [OperationContract]
        Error SetFaultValue(string channelName, double value);

        [OperationContract]
        Error GetFaultValue(string channelName, out bool faulted, out double value);

        [OperationContract]
        Error ClearFault(string ChannelName);

        [OperationContract]
        Error ClearAllFaults();

        [OperationContract]
        Error SetMultipleFaults(string[] channelNames, double[] faultValues);

        [OperationContract]
        Error ClearMultipleFaults(string[] channelNames);
    }

    /// <summary>
    /// The gateway's custom-device server: passes a command and its data to a custom device and returns its reply.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IServiceStatusCallback))]
    public interface ICustomDeviceServices : IServiceStatusSubscription
    {
        [OperationContract]
        Error SendMessage(string device_path, string command, byte[] data, uint timeout, out byte[] response);

        [OperationContract(Name = "SendTextMessage")]
        Error SendMessage(string device_path, string command, string data, uint timeout, out string response);
    }
}
