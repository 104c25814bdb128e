/*
 * Declares the model service contract and its duplex callback. Many operations come in two forms:
 * one takes a target plus a model or parameter name, the other a single path. Each target form
 * carries an explicit operation name such as GetTargetModelList so that WCF sees unique
 * operations. Some operations exist only with a target, among them registration,
 * DoesParameterExist, the DataArray reads and writes, UpdateParametersFromFile and
 * GetSignalValues. Parameter changes and signal values reach the client through one-way callbacks.
 */
using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.Contracts
{
    /// <summary>
    /// The gateway's model server: models, their execution state and parameters, and signal values.
    /// Overloads without a target address models and parameters by their full path.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IModelServiceStatusCallback))]
    public interface IModelServices2 : IServiceStatusSubscription
    {
        /// <summary>
        /// Registration names one parameter on one target. NotifyParameterChange and
        /// NotifyMultipleParameterChanges carry the same target and parameter names back.
        /// </summary>
        [OperationContract]
        Error RegisterForParameterValueChange(string target, string parameter);

        [OperationContract]
        Error UnregisterForParameterValueChange(string target, string parameter);

        /// <summary>
        /// The only operation here that returns a bool instead of Error, so no error details come
        /// back with the answer.
        /// </summary>
        [OperationContract]
        bool DoesParameterExist(string target, string parameter);

        /// <summary>
        /// The target overload gets the explicit Name. The path overload below keeps the method
        /// name as its wire name.
        /// </summary>
        [OperationContract(Name = "GetTargetModelList")]
        Error GetModelList(string target, out string[] models);

        [OperationContract]
        Error GetModelList(out string[] models);

        [OperationContract(Name = "GetTargetModelExecutionState")]
        Error GetModelExecutionState(string target, string model, out double time, out byte status);

        [OperationContract]
        Error GetModelExecutionState(string modelpath, out double time, out byte status);

        [OperationContract(Name = "SetTargetModelExecutionState")]
        Error SetModelExecutionState(string target, string model, byte status);

        [OperationContract]
        Error SetModelExecutionState(string modelpath, byte status);

        [OperationContract(Name = "SaveRestoreTargetModelState")]
        Error SaveRestoreModelState(string target, string model, string filePath, bool save);

        [OperationContract]
        Error SaveRestoreModelState(string modelPath, string filePath, bool save);

        [OperationContract(Name = "GetTargetParametersList")]
        Error GetParametersList(string target, out string[] parameters);

        /// <summary>
        /// A third GetParametersList overload, named GetTargetParametersDimensions. It adds row and
        /// column dimension arrays, one entry per returned parameter.
        /// </summary>
        [OperationContract(Name = "GetTargetParametersDimensions")]
        Error GetParametersList(string target, out string[] parameters, out uint[] rowDims, out uint[] colDims);

        [OperationContract]
        Error GetParametersList(out string[] parameters);

        [OperationContract(Name = "SetTargetMultipleParameterValues")]
        Error SetMultipleParameterValues(string target, string[] parameters, double[] newValues);

        /// <summary>
        /// The path form sends names and values as two separate arrays, just as the target form
        /// does.
        /// </summary>
        [OperationContract]
        Error SetMultipleParameterValues(string[] parameters, double[] newValues);

        [OperationContract(Name = "SetTargetParameterVectorValues")]
        Error SetParameterVectorValues(string target, string parameter, double[] newValues);

        [OperationContract]
        Error SetParameterVectorValues(string parameter, double[] newValues);

        [OperationContract(Name = "GetTargetMultipleParameterValues")]
        Error GetMultipleParameterValues(string target, string[] parameters, out double[] values);

        [OperationContract]
        Error GetMultipleParameterValues(string[] parameters, out double[] values);

        /// <summary>
        /// Like the channel vector reads, a parameter's matrix comes back flat, with its row and
        /// column dimensions as separate out values.
        /// </summary>
        [OperationContract(Name = "GetTargetParameterVectorValues")]
        Error GetParameterVectorValues(string target, string parameter, out uint rowDim, out uint colDim, out double[] values);

        [OperationContract]
        Error GetParameterVectorValues(string parameter, out uint rowDim, out uint colDim, out double[] values);

        /// <summary>
        /// DataArray versions of the parameter read and write. These exist only in target form.
        /// </summary>
        [OperationContract]
        Error GetMultipleParameterDataArrayValues(string target, string[] parameters, out DataArray[] values);

        [OperationContract]
        Error SetParameterValues(string target, string[] parameters, DataArray[] values);

        [OperationContract]
        Error UpdateParametersFromFile(string target, string[] parameter_files);

        /// <summary>
        /// Has no out parameter for the values. The only member of this contract that carries
        /// signal values back is OnSignalValuesReceived.
        /// </summary>
        [OperationContract]
        Error GetSignalValues(string target, string modelName, int[] signalIndices);
    }

    /// <summary>
    /// What the model server calls back on its clients.
    /// </summary>
    public interface IModelServiceStatusCallback : IServiceStatusCallback
    {
        [OperationContract(IsOneWay = true)]
        void NotifyParameterChange(string target, string parameter, DataArray value);

        [OperationContract(IsOneWay = true)]
        void NotifyMultipleParameterChanges(string target, string[] parameters, DataArray[] values);

        /// <summary>
        /// A one-way call cannot return an Error, so any failure in watching the signals travels as
        /// the signalWatchError argument, next to the indexes and values.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnSignalValuesReceived(string target, string model, int[] indexes, double[] signalValues, Error signalWatchError);
    }
}
