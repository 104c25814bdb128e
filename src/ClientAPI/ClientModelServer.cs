using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.ClientAPI.Properties;

namespace NationalInstruments.VeriStand.ClientAPI
{
  /// <summary>
  /// WCF dispatches callbacks such as NotifyParameterChange on its own threads instead of posting
  /// them to the caller's synchronization context. Handlers may therefore run off the UI thread and
  /// concurrently with each other.
  /// </summary>
  [CallbackBehavior(UseSynchronizationContext = false)]
  internal class ClientModelServer : ServiceClient<IModelServices2>, IModelServices2, IClientServer, IModelServiceStatusCallback
  {
    #region members
    /// <summary>
    /// Holds one chained delegate per target/parameter pair. A key exists only while it has at
    /// least one handler, which is also while the server registration for that pair is live.
    /// </summary>
    private Dictionary<TargetNameKey, EventHandler<ParameterValueChangeEventArgs>> _singleParameterSubscribers;
    private object _singleParameterSubscribersLock;
    private IWorkspace2 _workspace;
    #endregion

    /// <summary>
    /// Creates the client and its parameter subscriber table.
    /// </summary>
    public ClientModelServer()
    {
      // Key equality is decided by TargetNameKey.EqualityComparer, not by reference.
      _singleParameterSubscribers = new Dictionary<TargetNameKey, EventHandler<ParameterValueChangeEventArgs>>(new TargetNameKey.EqualityComparer());
      // Guards the dictionary and every delegate in it. It is a private object, so no outside code
      // can take this lock.
      _singleParameterSubscribersLock = new object();
    }

    /// <summary>
    /// Initializes the client/server
    /// </summary>
    /// <param name="address">hostname or IP address where the server is located</param>
    public void InitializeServer(String address)
    {
      InitializeChannel("ModelServer", address, ServerServiceLocation.VeriStandServer);
      _workspace = new Factory().GetIWorkspace2(address);
      // Lets OnTargetStateChange complete pending GetSignalValuesResult waits when a target goes
      // Idle or Disconnected.
      _workspace.TargetStateChangeEvent += OnTargetStateChange;
    }



    #region events
    /// <summary>
    /// Adds a subscriber to the ParameterValueChange event.
    /// </summary>
    /// <param name="target">The name of the target for which the event is to be raised.</param>
    /// <param name="parameter">The name of the parameter for which the event is to be raised.</param>
    /// <param name="eventHandler">The eventhandler delegate.</param>
    /// <returns>The result of registering for the parameter value change event.</returns>
    public Error RegisterForParameterValueChange(string target, string parameter, EventHandler<ParameterValueChangeEventArgs> eventHandler)
    {
      Error retVal = Error.NoError;
      // An unknown target/parameter pair throws ArgumentException before any subscriber state
      // changes. The check is a server round trip of its own.
      if (!DoesParameterExist(target, parameter))
      {
        throw new ArgumentException(String.Format(CultureInfo.CurrentCulture, Resources.ParameterValueChangeInvalidParameterTargetCombo, parameter, target));
      }
      EventHandler<ParameterValueChangeEventArgs> eventHandlerDelegate;
      TargetNameKey key = new TargetNameKey(target, parameter);
      bool sendRpcCall = false;
      lock (_singleParameterSubscribersLock)
      {
        // A later subscriber for an existing key only joins the chain; the server is asked to
        // register only for the first one. The same handler added twice is invoked twice.
        if (_singleParameterSubscribers.TryGetValue(key, out eventHandlerDelegate))
        {
          _singleParameterSubscribers[key] += eventHandler;
        }
        else
        {
          _singleParameterSubscribers.Add(key, eventHandler);
          sendRpcCall = true;
        }
      }

      // The RPC runs outside the lock, so a slow or failing server call does not block
      // NotifyParameterChange or other registrations.
      if (sendRpcCall)
      {
        try
        {
          retVal = RegisterForParameterValueChange(target, parameter);
        }
        catch (Exception ex)
        {
          // Exceptions from the RPC are turned into an Error and returned, not rethrown. The
          // two-argument overload has already disposed the channel by then.
          retVal = new Error(ex);
        }
        if (retVal.IsError)
        {
          // Undoes the addition on failure and drops the key once its chain is empty, so a later
          // call retries the server registration.
          lock (_singleParameterSubscribersLock)
          {
            if ((_singleParameterSubscribers[key] -= eventHandler) == null)
            {
              _singleParameterSubscribers.Remove(key);
            }
          }
        }
      }

      return retVal;
    }

    /// <summary>
    /// Removes a subscriber to the ParameterValueChange event.
    /// </summary>
    /// <param name="target">The name of the target for which the event is not to be raised.</param>
    /// <param name="parameter">The name of the parameter for which the event is not to be raised.</param>
    /// <param name="eventHandler">The eventhandler delegate.</param>
    /// <returns>The result of unregistering for the parameter value change event.</returns>
    public Error UnregisterForParameterValueChange(string target, string parameter, EventHandler<ParameterValueChangeEventArgs> eventHandler)
    {
      // Throws ArgumentException both when no handler is registered for the pair and when the
      // given handler is not in its chain. A null handler falls into the second case, because
      // removing null leaves the chain unchanged.
      var key = new TargetNameKey(target, parameter);
      var retVal = Error.NoError;
      var aRpcCallNeedsMade = false;
      lock (_singleParameterSubscribersLock)
      {
        if (_singleParameterSubscribers.ContainsKey(key))
        {
          // Counted before removal to detect a handler that was not in the chain. Delegate removal
          // takes out only the last occurrence, so a handler added twice needs two calls. Example:
          // a chain of 3 drops to 2 and sends no RPC.
          var originalInvocationCount = _singleParameterSubscribers[key].GetInvocationList().Length;
          _singleParameterSubscribers[key] -= eventHandler;
          if (_singleParameterSubscribers[key] == null)
          {
            // Delegate is empty--we can send an unregister RPC call and remove it from the dictionary.
            aRpcCallNeedsMade = true;
            _singleParameterSubscribers.Remove(key);
          }
          else if(originalInvocationCount == _singleParameterSubscribers[key].GetInvocationList().Length)
          {
            // Delegate is not empty and not changed -- we can tell the user that
            // his/her arguments are probably incorrect.
            throw new ArgumentException(String.Format(CultureInfo.CurrentCulture, Resources.ParameterValueChangeInvalidUnregistration,
                                      parameter, target));
          }
        }
        else
        {
          // We don't have this key, so we've asked to remove a delegate that doesn't exist.
          throw new ArgumentException(String.Format(CultureInfo.CurrentCulture, Resources.ParameterValueChangeUnregistrationFromEmptyDelegate,
                                                      parameter, target));
        }
      }

      // Only when the last handler leaves is the server unregistration sent, outside the lock.
      // Unlike registration, exceptions from it propagate to the caller.
      if (aRpcCallNeedsMade)
      {
        retVal = UnregisterForParameterValueChange(target, parameter);
      }

      return retVal;
    }

    /// <summary>
    /// Called when the value of a particular parameter on the Stimulus Profile Execution Engine has changed;
    /// raises the global and the per-parameter change events.
    /// </summary>
    /// <param name="target">The name of the target where the parameter is located.</param>
    /// <param name="parameter">The name of the parameter on the Stimulus Profile Execution Engine that has changed.</param>
    /// <param name="value">
    /// An object that represents the new value of the parameter on the Stimulus Profile Execution Engine.
    /// </param>
    public void NotifyParameterChange (string target, string parameter, DataArray value)
    {
      TargetNameKey key = new TargetNameKey(target, parameter);

      // Call the callback for the global invocation list of all subscribed events.
      if(ParameterValueChangeClientCallBack != null)
      {
        // The global event fires first, for every parameter, whether or not the pair has per-key
        // handlers.
        ParameterValueChangeClientCallBack(this, new ParameterValueChangeEventArgs(target, parameter, value));
      }
      
      // Call the callback for the invocation list of only the subscribed TargetNameKey.
      lock (_singleParameterSubscribersLock)
      {
        // Per-key handlers run while the lock is held, so Register and Unregister calls on other
        // threads wait until they return. Each event gets its own EventArgs instance.
        if (_singleParameterSubscribers.ContainsKey(key) && _singleParameterSubscribers[key] != null)
        {
          _singleParameterSubscribers[key](this, new ParameterValueChangeEventArgs(target, parameter, value));
        }
      }
    }

    /// <summary>
    /// Called when multiple parameters in the Stimulus Profile Execution Engine have changed.
    /// </summary>
    /// <param name="target">The name of the target where the parameters are located.</param>
    /// <param name="parameters">An array containing the names of the changed parameters.</param>
    /// <param name="values">
    /// An array containing the values of the changed parameters. The indices in this array correspond with the indices
    /// in the parameter names array.
    /// </param>
    public void NotifyMultipleParameterChanges(string target, string[] parameters, DataArray[] values)
    {
      // Values are paired with parameters by index. values must be at least as long as parameters,
      // or IndexOutOfRangeException is thrown after the earlier pairs were already raised. Extra
      // values are ignored.
      for(int i=0; i<parameters.Length; i++)
      {
        NotifyParameterChange(target, parameters[i], values[i]);
      }
    }
    #endregion

    /// <summary>
    /// registers to receive notifications when the specified parameter value is changed
    /// </summary>
    /// <param name="target">the target that hosts the parameter</param>
    /// <param name="parameter">the full path to the parameter</param>
    /// <returns>success if registration is successful</returns>
    
    #region expose imodelservices
    public Error RegisterForParameterValueChange(string target, string parameter)
    {
      try
      {
        // Every proxy wrapper below has this shape: MakeConnection first, then forward to _proxy.
        // On any exception the channel is disposed and the exception is rethrown with its original
        // stack trace, so the next call goes through MakeConnection again.
        MakeConnection();
        return _proxy.RegisterForParameterValueChange(target, parameter);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }
    /// <summary>
    /// unregister for receiving notifications when the specified parameter value is changed
    /// </summary>
    /// <param name="target">the target that hosts the parameter</param>
    /// <param name="parameter">the full path to the parameter</param>
    /// <returns>success if un-registration is successful</returns>
    public Error UnregisterForParameterValueChange(string target, string parameter)
    {
      try
      {
        MakeConnection();
        return _proxy.UnregisterForParameterValueChange(target, parameter);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }

    /// <summary>
    /// Returns whether a parameter at a particular target exists
    /// </summary>
    /// <param name="target">the name of the target the parameter is located on</param>
    /// <param name="parameter">the name of the parameter</param>
    /// <returns>whether the parameter exists or not</returns>
    public bool DoesParameterExist(string target, string parameter)
    {
      try
      {
        MakeConnection();
        return _proxy.DoesParameterExist(target, parameter);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }

    /// <summary>
    /// Retrieves the list of SPEEs loaded on the target; recursively collects SPEEs running on children systems.
    /// </summary>
    /// <param name="target">target to get the list of SPEEs for</param>
    /// <param name="models">strings representing targets</param>
    /// <returns>errors if any; the names of the models are paths with backslashes delimiting parent and children</returns>
    public Error GetModelList(string target, out string[] models)
    {
      try
      {
        MakeConnection();
        return _proxy.GetModelList(target, out models);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }

    /// <summary>
    /// Retrieves the list of SPEEs from the Workspace; recursively collects SPEEs running on children systems.
    /// </summary>
    /// <param name="models">strings representing SPEEs</param>
    /// <returns>errors if any; the names of the models are paths with backslashes delimiting parent and children</returns>
    public Error GetModelList(out string[] models)
    {
      try
      {
        MakeConnection();
        return _proxy.GetModelList(out models);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }

    /// <summary>
    /// Retrieves the simulated time and current SPEE state for the specified SPEE.
    /// </summary>
    /// <param name="target">the target in which the SPEE is running</param>
    /// <param name="model">the name of the spee</param>
    /// <param name="time">the simulation time</param>
    /// <param name="status">the spee state (paused, running, idling)</param>
    /// <returns>error if there is any (e.g. spee or target do not exist)</returns>
    public Error GetModelExecutionState(string target, string model, out double time, out byte status)
    {
      try
      {
        MakeConnection();
        return _proxy.GetModelExecutionState(target, model, out time, out status);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }

    }

    /// <summary>
    /// Retrieves the simulated time and current SPEE state for the specified SPEE.
    /// </summary>
    /// <param name="modelpath">the full path to the SPEE (e.g. target/spee)</param>
    /// <param name="time">the simulation time</param>
    /// <param name="status">the spee state (paused, running, idling)</param>
    /// <returns>error if there is any (e.g. spee or target do not exist)</returns>
    public Error GetModelExecutionState(string modelpath, out double time, out byte status)
    {
      try
      {
        MakeConnection();
        return _proxy.GetModelExecutionState(modelpath, out time, out status);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }
    /// <summary>
    /// Sets the state of the specified SPEE (i.e. running, paused, idling)
    /// </summary>
    /// <param name="target">the target where the SPEE is running</param>
    /// <param name="model">the name of the SPEE</param>
    /// <param name="status">the status to set. Use <see cref="NationalInstruments.VeriStand.ClientAPI.ModelCommand"/> constants. </param>
    /// <returns>error if there is any (e.g. spee or target do not exist)</returns>
    public Error SetModelExecutionState(string target, string model, byte status)
    {
      try
      {
        MakeConnection();
        Error retVal = _proxy.SetModelExecutionState(target, model, status);
        // Recorded only when the server returns code 0, so the macro holds only commands the
        // server accepted; an exception skips recording too. Recording happens after the call
        // returns, so the time stamp marks completion, not the request.
        if (retVal.Code == 0)
        {
          ClientMacroRecorder.TheInstance.Model.SetExecutionState(target, model, status);
        }
        return retVal;
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }

    /// <summary>
    /// Sets the state of the specified SPEE (i.e. running, paused, idling)
    /// </summary>
    /// <param name="modelpath">the full path to the SPEE (e.g. target/spee)</param>
    /// <param name="status">the status to set. Use <see cref="NationalInstruments.VeriStand.ClientAPI.ModelCommand"/> constants. </param>
    /// <returns>error if there is any (e.g. spee or target do not exist)</returns>
    public Error SetModelExecutionState(string modelpath, byte status)
    {
      try
      {
        MakeConnection();
        Error retVal = _proxy.SetModelExecutionState(modelpath, status);
        if (retVal.Code == 0)
        {
          // This overload has no target, so it records String.Empty as the target and passes the
          // full modelpath.
          ClientMacroRecorder.TheInstance.Model.SetExecutionState(String.Empty, modelpath, status);
        }
        return retVal;
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }

    /// <summary>
    /// Instructs the specified SPEE to save its state to the specified XML file. Alternatively, reads the SPEE state from the specified file.
    /// </summary>
    /// <param name="target">a target in the workspace</param>
    /// <param name="model">the specified SPEE</param>
    /// <param name="filePath">path to the XML file for reading or writing</param>
    /// <param name="save">save or read</param>
    /// <returns>error if there is any</returns>
    public Error SaveRestoreModelState(string target, string model, string filePath, bool save)
    {
      try
      {
        MakeConnection();
        Error retVal = _proxy.SaveRestoreModelState(target, model, filePath, save);
        if (retVal.Code == 0)
        {
          ClientMacroRecorder macroRecorder = ClientMacroRecorder.TheInstance;
          // save decides whether a SaveState or a RestoreState command is recorded for the same
          // file.
          if (save)
          {
            macroRecorder.Model.SaveState(target, model, filePath);
          }
          else
          {
            macroRecorder.Model.RestoreState(target, model, filePath);
          }
        }

        return retVal;
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }

    /// <summary>
    /// Instructs the specified SPEE to save its state to the specified XML file. Alternatively, reads the SPEE state from the specified file.
    /// </summary>
    /// <param name="modelPath">the full path to the SPEE (e.g. target/spee)</param>
    /// <param name="filePath">path to the XML file for reading or writing</param>
    /// <param name="save">save or read</param>
    /// <returns>error if there is any</returns>
    public Error SaveRestoreModelState(string modelPath, string filePath, bool save)
    {
      try
      {
        MakeConnection();
        Error retVal = _proxy.SaveRestoreModelState(modelPath, filePath, save);
        if (retVal.Code == 0)
        {
          ClientMacroRecorder macroRecorder = ClientMacroRecorder.TheInstance;
          if (save)
          {
            // Recorded with an empty target, like the other overloads that take a full model path.
            macroRecorder.Model.SaveState(String.Empty, modelPath, filePath);
          }
          else
          {
            macroRecorder.Model.RestoreState(String.Empty, modelPath, filePath);
          }
        }

        return retVal;
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }

    /// <summary>
    /// Retrieves the list of controls and indicators on the specified target.
    /// </summary>
    /// <param name="target">the target</param>
    /// <param name="parameters">names of parameters</param>
    /// <returns>error if there is any (e.g. target does not exist)</returns>
    public Error GetParametersList(string target, out string[] parameters)
    {
      try
      {
        MakeConnection();
        // Read-only queries such as this one are never recorded in the macro.
        return _proxy.GetParametersList(target, out parameters);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }// GetParametersList

    /// <summary>
    /// Retrieves the list of controls and indicators on the specified target.
    /// </summary>
    /// <param name="target">the target</param>
    /// <param name="parameters">names of parameters</param>
    /// <param name="rowDims">row dimensions of the parameters</param>
    /// <param name="colDims">column dimension of the parameter</param>
    /// <returns>error if there is any (e.g. target does not exist)</returns>
    public Error GetParametersList(string target, out string[] parameters, out uint[] rowDims, out uint[] colDims)
    {
      try
      {
        MakeConnection();
        return _proxy.GetParametersList(target, out parameters, out rowDims, out colDims);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }//GetParametersList

    /// <summary>
    /// Retrieves the list of controls and indicators from the Workspace.
    /// </summary>
    /// <param name="parameters">names of parameters</param>
    /// <returns>error if there is any.</returns>
    public Error GetParametersList(out string[] parameters)
    {
      try
      {
        MakeConnection();
        return _proxy.GetParametersList(out parameters);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }// GetParametersList

    /// <summary>
    /// Sets new values to specified controls on the indicated target
    /// </summary>
    /// <param name="target">the target where the controls are</param>
    /// <param name="parameters">the controls</param>
    /// <param name="newValues">the new values of the controls</param>
    /// <returns>errors if any (e.g. controls don't exist)</returns>
    public Error SetMultipleParameterValues(string target, string[] parameters, double[] newValues)
    {
      try
      {
        MakeConnection();
        Error retVal = _proxy.SetMultipleParameterValues(target, parameters, newValues);
        if (retVal.Code == 0)
        {
          // Only the accepted call is recorded, using the same arrays the caller passed.
          ClientMacroRecorder.TheInstance.ModelManager.SetMultipleParameterValues(target, parameters, newValues);
        }

        return retVal;
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }

    /// <summary>
    /// Sets new values to specified controls on all targets in the workspace.
    /// </summary>
    /// <param name="parameters">the controls</param>
    /// <param name="newValues">the new values of the controls</param>
    /// <returns>errors if any (e.g. controls don't exist)</returns>
    public Error SetMultipleParameterValues (string[] parameters, double[] newValues)
    {
      try
      {
        MakeConnection();
        Error retVal = _proxy.SetMultipleParameterValues(parameters, newValues);
        if (retVal.Code == 0)
        {
          // A workspace-wide set is recorded with an empty target.
          ClientMacroRecorder.TheInstance.ModelManager.SetMultipleParameterValues(String.Empty, parameters, newValues);
        }

        return retVal;
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }

    /// <summary>
    /// Sets new values to specified vector parameter.
    /// </summary>
    /// <param name="target">the target where the control is</param>
    /// <param name="parameter">the name of the vector control or indicator</param>
    /// <param name="newValues">new values for the control on the specified target</param>
    /// <returns>errors if any (e.g. target is not online; parameter doesn't exist)</returns>
    public Error SetParameterVectorValues(string target, string parameter, double[] newValues)
    {
      try
      {
        MakeConnection();
        Error retVal = _proxy.SetParameterVectorValues(target, parameter, newValues);
        if (retVal.Code == 0)
        {
          ClientMacroRecorder.TheInstance.ModelManager.SetParameterVectorValues(target, parameter, newValues);
        }

        return retVal;
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }

    /// <summary>
    /// Sets new values to specified parameter on all targets in the workspace.
    /// </summary>
    /// <param name="parameter">the name of the vector control or indicator</param>
    /// <param name="newValues">new values for the control on the all targets</param>
    /// <returns>errors if any (e.g. target is not online; parameter doesn't exist)</returns>
    public Error SetParameterVectorValues(string parameter, double[] newValues)
    {
      try
      {
        MakeConnection();
        Error retVal = _proxy.SetParameterVectorValues(parameter, newValues);
        if (retVal.Code == 0)
        {
          ClientMacroRecorder.TheInstance.ModelManager.SetParameterVectorValues(String.Empty, parameter, newValues);
        }

        return retVal;
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }

    /// <summary>
    /// Gets the current value of specified controls or indicators from the specified target
    /// </summary>
    /// <param name="target">the target on which the control or indicator is located</param>
    /// <param name="parameters">names of controls or indicators to read the values from</param>
    /// <param name="values">current values of the parameters</param>
    /// <returns>error if there is any  (e.g. some parameter doesn't exist, target is not available, etc.)</returns>
    public Error GetMultipleParameterValues(string target, string[] parameters, out double[] values)
    {
      try
      {
        MakeConnection();
        return _proxy.GetMultipleParameterValues(target, parameters, out values);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }

    /// <summary>
    /// Gets the current value of specified controls or indicators from all targets in the workspace.
    /// </summary>
    /// <param name="parameters">names of controls or indicators to read the values from</param>
    /// <param name="values">current values of the parameters</param>
    /// <returns>error if there is any  (e.g. some parameter doesn't exist, target is not available, etc.)</returns>
    public Error GetMultipleParameterValues(string[] parameters, out double[] values)
    {
      try
      {
        MakeConnection();
        return _proxy.GetMultipleParameterValues(parameters, out values);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }

    /// <summary>
    /// Gets the current values of the specified vector control or indicator from the specified target
    /// </summary>
    /// <param name="target">the target on which the control or indicator is located</param>
    /// <param name="parameter">the name of the vector control or indicator</param>
    /// <param name="rowDim">number of rows in the vector</param>
    /// <param name="colDim">number of columns in the vector</param>
    /// <param name="values">the values of the vector</param>
    /// <returns>error if there is any  (e.g. some parameter doesn't exist, target is not available, etc.)</returns>
    public Error GetParameterVectorValues(string target, string parameter, out uint rowDim, out uint colDim, out double[] values)
    {
      try
      {
        MakeConnection();
        return _proxy.GetParameterVectorValues(target, parameter, out rowDim, out colDim, out values);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }

    /// <summary>
    /// Gets the current values from the specified vector control or indicator from all targets in the workspace
    /// </summary>
    /// <param name="parameter">the name of the vector control or indicator</param>
    /// <param name="rowDim">number of rows in the vector</param>
    /// <param name="colDim">number of columns in the vector</param>
    /// <param name="values">the values of the vector</param>
    /// <returns>error if there is any  (e.g. some parameter doesn't exist, target is not available, etc.)</returns>
    public Error GetParameterVectorValues(string parameter, out uint rowDim, out uint colDim, out double[] values)
    {
      try
      {
        MakeConnection();
        return _proxy.GetParameterVectorValues(parameter, out rowDim, out colDim, out values);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }

    /// <summary>
    /// Gets the current value of specified controls or indicators from the specified target
    /// </summary>
    /// <param name="target">the target on which the control or indicator is located</param>
    /// <param name="parameters">names of controls or indicators to read the values from</param>
    /// <param name="values">current values of the parameters</param>
    /// <returns>error if there is any  (e.g. some parameter doesn't exist, target is not available, etc.)</returns>
    public Error GetMultipleParameterDataArrayValues(string target, string[] parameters, out DataArray[] values)
    {
      try
      {
        MakeConnection();
        return _proxy.GetMultipleParameterDataArrayValues(target, parameters, out values);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }

    /// <summary>
    /// Sets new values to specified controls on the indicated target
    /// </summary>
    /// <param name="target">the target where the controls are</param>
    /// <param name="parameters">the controls</param>
    /// <param name="values">the new values of the controls</param>
    /// <returns>errors if any (e.g. controls don't exist)</returns>
    public Error SetParameterValues(string target, string[] parameters, DataArray[] values)
    {
      try
      {
        MakeConnection();
        Error retVal = _proxy.SetParameterValues(target, parameters, values);
        if (retVal.Code == 0)
        {
          // DataArray values are recorded through SetParameterValues, which has its own visitor
          // overload.
          ClientMacroRecorder.TheInstance.ModelManager.SetParameterValues(target, parameters, values);
        }

        return retVal;
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }

    /// <summary>
    /// Runs the various BEP/parameter manager macros (import/export/compare/update) on the given target.
    /// </summary>
    /// <param name="target">The target on which to run the parameter manager macro.</param>
    /// <param name="parameter_files">The list of files needed to execute the parameter manager utility.</param>
    /// <returns>Returns any errors that occurred while running the macros.</returns>
    public Error UpdateParametersFromFile(string target, string[] parameter_files)
    {
      try
      {
        MakeConnection();
        return _proxy.UpdateParametersFromFile(target, parameter_files);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }
    #endregion

    #region Sig Watch methods
    /// <summary>
    /// Gets the current signal values from the signal watch buffers.
    /// </summary>
    /// <param name="target">The target on which to acquire data from.</param>
    /// <param name="modelName">The specified model within the target to acquire data for.</param>
    /// <param name="signalIndices">The array of signal indices for which signals to acquire.</param>
    /// <returns>The signal watch error, if any.</returns>
    public Error GetSignalValues(string target, string modelName, int[] signalIndices)
    {
      try
      {
        MakeConnection();
        return _proxy.GetSignalValues(target, modelName, signalIndices);
      }
      catch (Exception)
      {
        DisposeChannel();
        throw;
      }
    }

    /// <summary>
    /// Called when signal values are received from the SigWatch server; hands them to every
    /// matching <see cref="GetSignalValuesResult"/> and unregisters the matched ones.
    /// </summary>
    /// <param name="target">The target from which the signal values were acquired.</param>
    /// <param name="model">The model from which the acquired signal values are sampled.</param>
    /// <param name="indexes">The array of signal indexes that represent the acquired signals.</param>
    /// <param name="signalValues">The acquired signal values.</param>
    /// <param name="signalWatchError">The status from the SigWatch server.</param>
    public void OnSignalValuesReceived(string target, string model, int[] indexes, double[] signalValues, Error signalWatchError)
    {
      // Locks on the list itself; every access to _signalValuesSubscribers takes this same lock.
      lock (_signalValuesSubscribers)
      {
        // Matches are collected and removed after the loop, because removing from a List during
        // foreach throws InvalidOperationException.
        List<GetSignalValuesResult> resultsToUnregistered = new List<GetSignalValuesResult>();
        foreach (var getSignalValuesResult in _signalValuesSubscribers)
        {
          // SetResult decides whether a subscriber matches. Every match receives the same values,
          // and subscribers that do not match stay registered.
          if (getSignalValuesResult.SetResult(target, model, indexes, signalValues, signalWatchError))
          {
            // Only unregister if we are certain it was a match.
            resultsToUnregistered.Add(getSignalValuesResult);
          }
        }

        foreach (var getSignalValuesResult in resultsToUnregistered)
        {
          _signalValuesSubscribers.Remove(getSignalValuesResult);
        }
      }
    }

    private void OnTargetStateChange(object sender, TargetStateChangeEventArgs e)
    {
      // Any other state leaves pending requests untouched.
      if (e.TargetState == TargetState.Idle || e.TargetState == TargetState.Disconnected)
      {
        // Target stopped; complete all pending calls to get signal values on this target
        // with a target-stopped error.
        lock (_signalValuesSubscribers)
        {
          List<GetSignalValuesResult> matchingSubscribers = new List<GetSignalValuesResult>();
          foreach (var getSignalValuesResult in _signalValuesSubscribers)
          {
            // Completes with empty arrays and a SignalWatchTargetStopped error. The model is
            // passed empty, and SetResult alone decides whether that still counts as a match.
            if (getSignalValuesResult.SetResult(e.Target, string.Empty, new int[] { }, new double[] { }, new Error(ErrorCode.SignalWatchTargetStopped)))
            {
              // Only unregister if we are certain it was a match.
              matchingSubscribers.Add(getSignalValuesResult);
            }
          }

          foreach (var getSignalValuesResult in matchingSubscribers)
          {
            _signalValuesSubscribers.Remove(getSignalValuesResult);
          }
        }
      }
    }

    /// <summary>
    /// Registers to listen for signal value processing for the desired signals.
    /// </summary>
    /// <param name="getSignalValuesResult">The <see cref="GetSignalValuesResult"/> class type.</param>
    public void RegisterForSignalValuesReceived(GetSignalValuesResult getSignalValuesResult)
    {
      lock (_signalValuesSubscribers)
      {
        // There is no duplicate check. A result added twice stays registered once after a single
        // Unregister, since List.Remove takes out only the first occurrence.
        _signalValuesSubscribers.Add(getSignalValuesResult);
      }
    }

    /// <summary>
    /// Unregisters to listen for signal value processing for the desired signals.
    /// </summary>
    /// <param name="signalValuesResult">The <see cref="GetSignalValuesResult"/> class type.</param>
    public void UnregisterForSignalValuesReceived(GetSignalValuesResult signalValuesResult)
    {
      lock (_signalValuesSubscribers)
      {
        // Removing a result that is not registered does nothing.
        _signalValuesSubscribers.Remove(signalValuesResult);
      }
    }
    #endregion

    #region member data
    /// <summary>
    /// Required by interface.
    /// </summary>
    public event EventHandler<ParameterValueChangeEventArgs> ParameterValueChangeClientCallBack;

    /// <summary>
    /// Initialized at declaration so it exists before the constructor body runs. It also serves as
    /// its own lock object.
    /// </summary>
    private List<GetSignalValuesResult> _signalValuesSubscribers = new List<GetSignalValuesResult>();
    #endregion
  }
}
