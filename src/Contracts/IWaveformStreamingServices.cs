using System;
using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.Contracts.WaveformStreaming
{
    /// <summary>
    /// The gateway's waveform streaming server. Every byte[] it is sent is a serialized WaveformStreamSpecification[].
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IWaveformStreamingServiceStatusCallback))]
    public interface IWaveformStreamingServices : IServiceStatusSubscription
    {
        [OperationContract]
        Error StartWaveformStreams(byte[] waveformStreamSpecifications);

        [OperationContract]
        Error StopWaveformStreams(byte[] waveformStreamSpecifications);

        [OperationContract]
        Error GetWaveformDtValues(string[] waveformPaths, out double[] dtValues);

        [OperationContract]
        Error RegisterForWaveformData(byte[] waveformStreamSpecifications);

        [OperationContract]
        Error UnregisterForWaveformData(byte[] waveformStreamSpecifications);

        [OperationContract]
        Error CheckDBLStreamSpecs(byte[] waveformStreamSpecifications);

        [OperationContract]
        Error CheckCDBStreamSpecs(byte[] waveformStreamSpecifications);
    }

    /// <summary>
    /// What the waveform streaming server calls back on its clients: one buffer of a waveform, with the one serialized
    /// WaveformStreamSpecification it was registered under.
    /// </summary>
    public interface IWaveformStreamingServiceStatusCallback : IServiceStatusCallback
    {
        [OperationContract(IsOneWay = true)]
        void NotifyDBLWaveformData(byte[] waveformStreamSpecification, long secondsSinceEpoch, ulong fractionsOfASecond, double dt, ulong sampleOffset, double[] data);

        [OperationContract(IsOneWay = true)]
        void NotifyCDBWaveformData(byte[] waveformStreamSpecification, long secondsSinceEpoch, ulong fractionsOfASecond, double dt, ulong sampleOffset, double[] realData, double[] imaginaryData);
    }
}
