using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.VeriStand.ClientAPI
{
    // ------------------------------------------------------------
    // Parameter access
    // ------------------------------------------------------------
    partial class ModelManagerImpl : IModelManager
    {
        /// <summary>
        /// Event delegate for parameter value changed events.
        /// </summary>
        private EventHandler<ParameterValueChangeEventArgs> _parameterValueChanged;

        /// <summary>
        /// Lock object to ensure multithreaded event delegate handling.
        /// </summary>
        private readonly object _eventLock = new object();

        /// <summary>
        /// Called when the parameter values change.
        /// </summary>
        public event EventHandler<ParameterValueChangeEventArgs> ParameterValueChanged 
        {
            add
            {
                // Holding the lock makes the null check and the change one step. Two concurrent
                // first subscribers therefore register with the server only once.
                lock(_eventLock)
                {
                    if(_parameterValueChanged == null)
                    {
                        // Server registration happens only for the first subscriber, using empty
                        // target and parameter strings.
                        _server.RegisterForParameterValueChange(string.Empty,string.Empty);
                    }
                    _parameterValueChanged += value;
                }
            }
            remove
            {
                lock (_eventLock)
                {
                    _parameterValueChanged -= value;
                    // Server unregistration happens when the last handler is removed. Removing a
                    // handler while none are attached also reaches here and unregisters again.
                    if(_parameterValueChanged == null)
                    {
                        _server.UnregisterForParameterValueChange(string.Empty,string.Empty);
                    }
                }
            }
        }

        protected void OnParameterValueChanged(object sender, ParameterValueChangeEventArgs e)
        {
            // Copy to an EventHandler field to ensure thread safety
            EventHandler<ParameterValueChangeEventArgs> p = _parameterValueChanged;
            // Delegates are immutable, so the local copy cannot become null if a concurrent remove
            // clears the field after the check.
            if(p!=null)
            {
                p(sender,e);

            }       
        }
        /// <summary>
        /// Registers for the ParameterValueChanged event
        /// </summary>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>        
        public Error RegisterForParameterValueChange(string target, string parameter, 
            EventHandler<ParameterValueChangeEventArgs> eventHandler)
        {
            Error error = Error.NoError;
            try
            {
                // This registration goes straight to the server with its own handler, independent
                // of the ParameterValueChanged event and its subscriber count.
                error = _server.RegisterForParameterValueChange(target, parameter, eventHandler);
            }
            catch (Exception e)
            {
                error = new Error(e);
            }

            return error;
        }

        /// <summary>
        /// Unregisters for the ParameterValueChanged event
        /// </summary>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>        
        public Error UnregisterForParameterValueChange(string target, string parameter, 
            EventHandler<ParameterValueChangeEventArgs> eventHandler)
        {
            Error error = Error.NoError;
            try
            {
                error = _server.UnregisterForParameterValueChange(target, parameter, eventHandler);
            }
            catch (Exception e)
            {
                error = new Error(e);
            }

            return error;
        }


        /// <summary>
        /// Gets a list of all the active models' names on the targeted system.
        /// </summary>
        /// <param name="models">A list of model names.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>    
        public Error GetModelList(out string[] models)
        {
            // Pre-set so the out value is a non-null empty array if the server call throws before
            // assigning it.
            models = new string[0];
            try
            {
                return _server.GetModelList(out models);
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }

        public Error GetModelList(string target, out string[] models)
        {
            models = new string[0];
            try
            {
                return _server.GetModelList(target,out models);
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }

        #region GetParametersList versions
        /// <summary>
        /// Gets a list of all parameters 
        /// that are active on the targeted system.
        /// </summary>
        /// <param name="parameters">List of parameters.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>    
        public Error GetParametersList(out string[] parameters)
        {
            parameters = new string[0];
            try
            {
                return _server.GetParametersList(out parameters);
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Gets a list of all parameters 
        /// that are active on the targeted system.
        /// </summary>
        /// <param name="target">Name of the target system
        /// containing the parameters to get.</param>
        /// <param name="parameters">List of parameters.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>
        public Error GetParametersList(string target, out string[] parameters)
        {
            parameters = new string[0];
            try
            {
                return _server.GetParametersList(target,out parameters);
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Gets a list of all parameters 
        /// that are active on the targeted system.
        /// </summary>
        /// <param name="target">Name of the target system
        /// containing the parameters to get.</param>
        /// <param name="parameters">List of parameters.</param>
        /// <param name="rowDims">List of the dimensions of the parameters.</param>
        /// <param name="colDims">List of the dimensions of the parameters.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>
        public Error GetParametersList(string target, out string[] parameters, 
            out uint[] rowDims, out uint[] colDims)
        {
            Error error;
            try
            {
                // The server assigns all three arrays on success. The catch must assign them too,
                // because out parameters need a value on every path.
                error = _server.GetParametersList(target, out parameters, out rowDims, out colDims);
            }
            catch (Exception e)
            {
                error = new Error(e);
                parameters = new string[0];
                rowDims = new uint[0];
                colDims = new uint[0];
            }

            return error;
        }
        #endregion

        /// <summary>
        /// Gets the value of a set of parameters.
        /// The parameter names
        /// should be specified such that
        /// the desired parameter value can be 
        /// determined unambiguously.
        /// e.g. Controller.GetMultipleParameters(
        ///          "model1/acc1/in1","model2/gain2/in2",out values)
        /// If both model1 and model2 contain identically named acc1 and gain2
        /// blocks, then specifying only "acc1/in1" or "gain2/in2"
        /// would cause a failure.
        /// </summary>
        /// <param name="parameters">List of parameters.</param>
        /// <param name="values">List of values at the corresponding
        /// position in the parameters list.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>    
        public Error GetMultipleParameterValues(string[] parameters, out double[] values)
        {
            // A null parameters array throws here, outside the try, so it propagates instead of
            // becoming an Error. The values array is pre-sized to the parameter count.
            values = new double[parameters.GetLength(0)];
            if (parameters.GetLength(0)==0)
            {
                // An empty request returns NoError and an empty values array without contacting
                // the server.
                return Error.NoError;
            }

            try
            {
                return _server.GetMultipleParameterValues(parameters, out values);
            }
            catch (Exception e)
            {
                return new Error(e);
            }

        }

        /// <summary>
        /// Gets the value of a set of parameters.
        /// The parameter names
        /// are relative to the target so no
        /// disambiguation is required.
        /// e.g. Controller.GetMultipleParameters("model1",
        ///              "acc1/in1","acc1/init1", out values)
        /// disambiguates acc1/in1 to the block in model1
        /// rather than to some other model of the same name
        /// containing the same block name.
        /// </summary>
        /// <param name="target">Name of the target system containing the parameters.</param>
        /// <param name="parameters">List of parameters.</param>
        /// <param name="values">List of values at the corresponding
        /// position in the parameters list.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error GetMultipleParameterValues(string target, 
            string[] parameters, out double[] values)
        {
            // Same rules as the untargeted overload: null parameters throws outside the try, and
            // empty returns NoError without a server call.
            values = new double[parameters.GetLength(0)];
            if (parameters.GetLength(0)==0)
            {
                return Error.NoError;
            }

            try
            {
                return _server.GetMultipleParameterValues(target,parameters, out values);
            }
            catch (Exception e)
            {
                return new Error(e);
            }

        }

        /// <summary>
        /// Gets the value of a parameter.
        /// </summary>
        /// <param name="parameter">Parameter name
        /// (e.g. "Model1/Acc1/In1").</param>
        /// <param name="newVal">The value of the parameter.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error GetSingleParameterValue(string parameter,
            out double newVal)
        {
            // NaN is what callers get when no value comes back.
            newVal = double.NaN;

            try
            {
                string[] paramList = new string[] { parameter };
                double[] valList = new double[] { newVal };
                Error result = GetMultipleParameterValues(paramList, out valList);
                // Guards against the server returning an empty array. For {"Model1/Acc1/In1"} a
                // successful call yields values[0] as the result.
                if (valList.GetLength(0) > 0)
                {
                    newVal = valList[0];
                }
                return result;
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Gets the value of a parameter.
        /// </summary>
        /// <param name="target">Target containing
        /// the block/parameter
        /// that is being operated on.
        /// </param>
        /// <param name="parameter">Parameter name
        /// that is relative to the <code>target</code>
        /// (e.g. "Acc1/In1" for a parameter in
        /// the model Model1.</param>
        /// <param name="newVal">The value of the parameter.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error GetSingleParameterValue(string target,
            string parameter, out double newVal)
        {
            newVal = double.NaN;

            try
            {
                string[] paramList = new string[] { parameter };
                // The initial array is replaced by the out argument. It only holds NaN until the
                // call returns.
                double[] valList = new double[] { newVal };
                Error result = GetMultipleParameterValues(target, paramList, out valList);
                if (valList.GetLength(0) > 0)
                {
                    newVal = valList[0];
                }
                return result;
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Gets the values of a parameter.
        /// The parameter names
        /// should be specified such that
        /// the desired parameter value can be 
        /// determined unambiguously.
        /// e.g. Controller.GetMultipleParameters(
        ///          "model1/acc1/in1","model2/gain2/in2",out values)
        /// If both model1 and model2 contain identically named acc1 and gain2
        /// blocks, then specifying only "acc1/in1" or "gain2/in2"
        /// would cause a failure.
        /// </summary>
        /// <param name="parameter">The parameter name.</param>
        /// <param name="rowDim">The dimension of the parameter.</param>
        /// <param name="colDim">The dimension of the parameter.</param>
        /// <param name="values">The values of the parameter.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error GetParameterVectorValues(string parameter,
            out uint rowDim, out uint colDim, out double[] values)
        {
            values = new double[0];
            // Zero dimensions and an empty array are the results when the server call throws.
            rowDim = 0; colDim = 0;
            try
            {
                return _server.GetParameterVectorValues(parameter, out rowDim, out colDim, out values);
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Gets the values of a parameter.
        /// The parameter names
        /// are relative to the target so no
        /// disambiguation is required.
        /// e.g. Controller.GetMultipleParameters("model1",
        ///              "acc1/in1","acc1/init1", out values)
        /// disambiguates acc1/in1 to the block in model1
        /// rather than to some other model of the same name
        /// containing the same block name.
        /// </summary>
        /// <param name="target">Target containing
        /// the block/parameter.
        /// that is being operated on.</param>
        /// <param name="parameter">Parameter name
        /// that is relative to the <code>target</code>
        /// (e.g. "Acc1/In1" for a parameter in
        /// the model Model1.</param>
        /// <param name="rowDim">The dimension of the parameter.</param>
        /// <param name="colDim">The dimension of the parameter.</param>
        /// <param name="values">The values of the parameter.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error GetParameterVectorValues(string target, string parameter, out uint rowDim, out uint colDim, out double[] values)
        {
            values = new double[0];
            rowDim = 0; colDim = 0;
            try
            {
                return _server.GetParameterVectorValues(target, parameter, out rowDim, out colDim, out values);
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }

        public Error GetMultipleParameterDataArrayValues(string target,
            string[] parameters, out DataArray[] values)
        {
            // Unlike GetMultipleParameterValues, an empty or null parameters list is passed on to
            // the server.
            values = new DataArray[0];

            try
            {
                return _server.GetMultipleParameterDataArrayValues(target,
                    parameters, out values);
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Sets the values of a set of parameters.
        /// </summary>
        /// 
        /// The parameter names
        /// should be specified such that
        /// the desired parameter value can be 
        /// determined unambiguously.
        /// e.g. 
        /// String[] parameters = 
        ///     { "model1/acc1/in1","model2/gain2/in2" }
        /// double[] newVals = {5.0, 1.0 }
        /// Controller.SetMultipleParameters(parameters,newVals)
        /// If both model1 and model2 contain identically named acc1 and gain2
        /// blocks, then specifying only "acc1/in1" or "gain2/in2"
        /// would cause a failure.
        /// <param name="parameters">The list of parameters to modify.</param>
        /// <param name="newValues">The corresponding value of the parameter.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error SetMultipleParameterValues(string[] parameters,
            double[] newValues)
        {
            // An empty list returns NoError without a server call. The length of newValues is not
            // compared with parameters here.
            if (parameters.GetLength(0) == 0)
            {
                return Error.NoError;
            }

            // Any exception is converted to an Error rather than thrown.
            try
            {
                return _server.SetMultipleParameterValues(parameters, newValues);
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Sets the values of a set of parameters.
        /// The parameter names
        /// are relative to the target so no
        /// disambiguation is required.
        /// e.g. 
        /// String[] parameters = 
        ///     { "acc1/in1","acc1/init1" }
        /// double[] newVals = {5.0, 6.0}
        /// Controller.SetMultipleParameters("model1",
        ///        parameters, newVals)
        /// disambiguates acc1/in1 to the block in model1
        /// rather than to some other model of the same name
        /// containing the same block name.
        /// </summary>
        /// <param name="target">Target containing the parameters.</param>
        /// <param name="parameters">The list of parameters to modify.</param>
        /// <param name="newValues">The corresponding value of the parameter.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error SetMultipleParameterValues(string target,
            string[] parameters, double[] newValues)
        {
            if (parameters.GetLength(0) == 0)
            {
                return Error.NoError;
            }

            try
            {
                return _server.SetMultipleParameterValues(target,
                    parameters, newValues);
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Sets the value of a parameter.
        /// The parameter name
        /// should be specified such that
        /// the desired parameter value can be 
        /// determined unambiguously.
        /// e.g. Controller.SetSingleParameter(
        ///          "model1/acc1/in1",5.0)
        /// If both model1 and model2 contain identically named acc1 and gain2
        /// blocks, then specifying only "acc1/in1" or "gain2/in2"
        /// would cause a failure.
        /// </summary>
        /// <param name="parameter">The parameter to modify.</param>
        /// <param name="newValue">The corresponding value of the parameter.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error SetSingleParameterValue(string parameter, double newValue)
        {
            try
            {
                // The one-element array is never empty, so the call always reaches the server.
                string[] paramList = new string[] { parameter };
                double[] valList = new double[] { newValue };
                return SetMultipleParameterValues(paramList, valList);
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Sets the value of a parameter.
        /// The parameter name
        /// is relative to the target so no
        /// disambiguation is required.
        /// e.g. Controller.SetSingleParameter("model1",
        ///              "acc1/in1","acc1/init1", 5.0)
        /// disambiguates acc1/in1 to the block in model1
        /// rather than to some other model of the same name
        /// containing the same block name.
        /// </summary>
        /// <param name="target">Target containing the parameter.</param>
        /// <param name="parameter">The parameter to modify.</param>
        /// <param name="newValue">The corresponding value of the parameter.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error SetSingleParameterValue(string target,
            string parameter, double newValue)
        {
            try
            {
                string[] paramList = new string[] { parameter };
                double[] valList = new double[] { newValue };
                return SetMultipleParameterValues(target, paramList, valList);
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Sets the value of a parameter.
        /// </summary>
        /// 
        /// The parameter name
        /// should be specified such that
        /// the desired parameter value can be 
        /// determined unambiguously.
        /// e.g. Controller.SetParameterVectorValues(
        ///          "model1/acc1/in1", newVals)
        /// If both model1 and model2 contain identically named acc1 and gain2
        /// blocks, then specifying only "acc1/in1" or "gain2/in2"
        /// would cause a failure.
        /// <param name="parameter">The parameter to modify.</param>
        /// <param name="newValues">The corresponding value of the parameter.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error SetParameterVectorValues(string parameter,
            double[] newValues)
        {
            try
            {
                return _server.SetParameterVectorValues(parameter, newValues);
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Sets the value of a parameter.
        /// The parameter name
        /// is relative to the target so no
        /// disambiguation is required.
        /// e.g. Controller.SetParameterVectorValues("model1","
        ///              "acc1/in1", newVals)
        /// disambiguates acc1/in1 to the block in model1
        /// rather than to some other model of the same name
        /// containing the same block name.
        /// </summary>
        /// <param name="target">Target containing the parameter.</param>
        /// <param name="parameter">The parameter to modify.</param>
        /// <param name="newValues">The corresponding value of the parameter.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error SetParameterVectorValues(string target, string parameter, double[] newValues)
        {
            try
            {
                return _server.SetParameterVectorValues(target, parameter, newValues);
            }
            catch (System.Exception e)
            {
                return new Error(e);
            }
        }

        public Error SetParameterValues(string target,
            string[] parameters, DataArray[] newValues)
        {
            // Unlike the other setters, errors travel as a uint code. The server result and the
            // exception code are both converted through uint.
            uint result = 0;
            try
            {
                result = (uint)_server.SetParameterValues(target,
                    parameters, newValues);
            }
            catch (System.Exception e)
            {
                // The exception becomes a numeric code here rather than an Error built from the
                // exception.
                result = ErrCode.CvtExcepToErrCode(e);
            }

            return (Error)result;
        }

        /// <summary>
        /// Updates the parameters
        /// from the specified set of parameter files.
        /// </summary>
        /// <param name="target">Target to get parameters from.</param>
        /// <param name="parameter_files">Parameter files to read parameters from.</param>
        /// <returns>An error object, indicating the result
        /// of the invocation.</returns>  
        public Error UpdateParametersFromFile(string target,
            string[] parameter_files)
        {
            try
            {
                return _server.UpdateParametersFromFile(target, parameter_files);
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }

        public Error GetSignalValues(string target, string modelName, int[] signalIndexes, out double[] values)
        {
            // Passes -1 as timeoutMs to the full overload.
            return GetSignalValues(target, modelName, signalIndexes, -1, out values);
        }

        public Error GetSignalValues(string target, string modelName, int[] signalIndexes, int timeoutMs, out double[] values)
        {
            values = new double[0];
            GetSignalValuesResult resultObj = null;
            Error error = Error.NoError;

            try
            {                
                // Create our result object before making the call if the index count is not zero
                if (signalIndexes != null && signalIndexes.Length != 0)
                {
                    // Built only when at least one index is requested. With null or empty indexes,
                    // the request is still sent and values stays empty.
                    resultObj = new GetSignalValuesResult(_server, target, modelName, signalIndexes);
                }

                // Now make the call to get the specificed signals.
                error = _server.GetSignalValues(target, modelName, signalIndexes);

                // If the call was successfully queued and
                // the index count is not zero, get the latest signal values from the result object.
                if ((!error.IsError) && (signalIndexes != null) && (signalIndexes.Length != 0))
                {
                    // Values are read only if the request was queued without error. This also
                    // guarantees resultObj is non-null at this point.
                    error = resultObj.GetResult(timeoutMs, out values);
                }
            }
            catch (Exception e)
            {
                error = new Error(e);
            }
            finally
            {
                // Make sure we remove our callback setup.
                if (resultObj != null)
                {
                    // Runs on success, error and exception alike, so the result object's server
                    // hookup never outlives the call.
                    resultObj.Dispose();
                }
            }

            return error;
        }
    }
}
