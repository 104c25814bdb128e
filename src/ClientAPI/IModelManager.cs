/*
 * Reads and writes model parameters by name. IModelManager calls take no target. IModelManager2
 * takes a target argument on every method, and adds DataArray values, updates from parameter files
 * and signal reads by index. It also adds change notification through ParameterValueChanged or
 * handlers registered per parameter.
 */
using System;

namespace NationalInstruments.VeriStand.ClientAPI
{
  public interface IModelManager
  {
	Error GetModelList(out string[] models);
	Error GetParametersList(out string[] parameters);
	Error GetMultipleParameterValues(string[] parameters, out double[] values);
	Error GetSingleParameterValue(string parameter, out double value);
	/// <summary>
	/// The vector arrives flat with its dimensions; a 3x2 parameter gives six values with rowDim 3
	/// and colDim 2.
	/// </summary>
	Error GetParameterVectorValues(string parameter, out uint rowDim, out uint colDim, out double[] values);
	Error SetMultipleParameterValues(string[] parameters, double[] newValues);
	Error SetSingleParameterValue(string parameter, double newValue);
	Error SetParameterVectorValues(string parameter, double[] newValues);
  }

  public interface IModelManager2 : IModelManager
  {
	event EventHandler<ParameterValueChangeEventArgs> ParameterValueChanged;

	/// <summary>
	/// Unregister takes the same target, parameter and handler as Register.
	/// </summary>
	Error RegisterForParameterValueChange(string target, string parameter, EventHandler<ParameterValueChangeEventArgs> eventHandler);
	Error UnregisterForParameterValueChange(string target, string parameter, EventHandler<ParameterValueChangeEventArgs> eventHandler);
	Error SetParameterValues(string target, string[] parameters, DataArray[] newValues);
	Error GetModelList(string target, out string[] models);
	Error GetParametersList(string target, out string[] parameters);
	/// <summary>
	/// This overload also returns rowDims and colDims, one entry per name in parameters.
	/// </summary>
	Error GetParametersList(string target, out string[] parameters, out uint[] rowDims, out uint[] colDims);
	Error GetMultipleParameterValues(string target, string[] parameters, out double[] values);
	Error GetSingleParameterValue(string target, string parameter, out double value);
	Error GetParameterVectorValues(string target, string parameter, out uint rowDim, out uint colDim, out double[] values);
	Error GetMultipleParameterDataArrayValues(string target, string[] parameters, out DataArray[] values);
	Error SetMultipleParameterValues(string target, string[] parameters, double[] newValues);
	Error SetSingleParameterValue(string target, string parameter, double newValue);
	Error SetParameterVectorValues(string target, string parameter, double[] newValues);
	Error UpdateParametersFromFile(string target, string[] parameter_files);
	Error GetSignalValues(string target, string modelName, int[] signalIndexes, out double[] values);
	/// <summary>
	/// The second overload adds a timeout in milliseconds; values lines up with signalIndexes by
	/// position.
	/// </summary>
	Error GetSignalValues(string target, string modelName, int[] signalIndexes, int timeoutMs, out double[] values);
  }
}
