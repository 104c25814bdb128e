/*
 * Streams waveforms described by WaveformStreamSpecification arrays. Starting and stopping are
 * separate from registering handlers. Handlers come in DBL and CDB forms, each with a matching
 * unregister call. GetWaveformDtValues returns dtValues for the given waveform paths.
 */
using System;

namespace NationalInstruments.VeriStand.ClientAPI.WaveformStreaming
{
  public interface IWaveformStreaming
  {
	Error StartStreamingWaveforms(WaveformStreamSpecification[] waveformStreamSpecifications);
	Error StopStreamingWaveforms(WaveformStreamSpecification[] waveformStreamSpecifications);
	/// <summary>
	/// Unregister takes the same specification array and handler type as this call.
	/// </summary>
	Error RegisterForDBLWaveformData(WaveformStreamSpecification[] waveformStreamSpecifications, EventHandler<WaveformDataDBLEventArgs> eventHandler);
	Error UnregisterForDBLWaveformData(WaveformStreamSpecification[] waveformStreamSpecifications, EventHandler<WaveformDataDBLEventArgs> eventHandler);
	Error RegisterForCDBWaveformData(WaveformStreamSpecification[] waveformStreamSpecifications, EventHandler<WaveformDataCDBEventArgs> eventHandler);
	Error UnregisterForCDBWaveformData(WaveformStreamSpecification[] waveformStreamSpecifications, EventHandler<WaveformDataCDBEventArgs> eventHandler);
	Error GetWaveformDtValues(string[] waveformPaths, out double[] dtValues);
  }
}
