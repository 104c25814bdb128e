using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.Contracts
{
    /// <summary>
    /// The gateway's error-providing server: turns electrical errors, as JSON, into the channel values that realise them.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IServiceStatusCallback))]
    public interface IErrorProvidingServices : IServiceStatusSubscription
    {
        [OperationContract]
        Error GetChannelNamesAndValuesFromErrors(string[] errorSetJSONs, out string[] channelNames, out double[] channelValues);

        [OperationContract]
        Error LoadErrorProviders(string[] directoriesToLoadFrom, bool loadFromDefaultLocation, bool keepExistingErrorProviders);
    }
}
