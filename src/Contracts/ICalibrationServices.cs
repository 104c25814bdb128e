using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.Contracts
{
    /// <summary>
    /// The gateway's calibration server: a polynomial per channel, applied to the channel's raw value.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(ICalibrationServicesStatusCallback))]
    public interface ICalibrationServices2 : IServiceStatusSubscription
    {
        [OperationContract]
        Error GetCalibration(string channelName, out double[] coefficients);

        [OperationContract]
        Error GetRawValues(string[] channelNames, out double[] values);

        [OperationContract]
        Error SetCalibration(string channelName, double[] coefficients, bool remove);

        [OperationContract]
        Error IsUsingLegacyCalibration(out bool isLegacy);
    }

    /// <summary>
    /// What the calibration server calls back on its clients.
    /// </summary>
    public interface ICalibrationServicesStatusCallback : IServiceStatusCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnCalibrationUpdate(string channelName, double[] coefficients, bool remove);
    }

    /// <summary>
    /// The gateway's legacy calibration server: polynomial or thermocouple scaling per channel, enums sent as codes.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IServiceStatusCallback))]
    public interface ICalibrationServices : IServiceStatusSubscription
    {
        [OperationContract]
        Error GetCalibration(string channelName, out ushort scaleType, out double[] coefficients, out ushort type, out ushort units, out ushort cjcType, out string cjcChannelName, out double offset, out double scale);

        [OperationContract]
        Error SetCalibration(string channelName, ushort scaleType, double[] coefficients, ushort thermocoupleType, ushort units, ushort cjcType, string cjcChannelName, double offset, double scale);

        [OperationContract]
        Error GetRawValues(string[] channelNames, out double[] values);
    }
}
