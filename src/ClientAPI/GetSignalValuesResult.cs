using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.ClientAPI
{
  /// <summary>
  /// One pending signal-value request. It registers itself with the server so incoming data can be
  /// delivered through SetResult, and it must be disposed to unregister.
  /// </summary>
  internal class GetSignalValuesResult : IDisposable
  {
    #region ctor
    public GetSignalValuesResult(ClientModelServer server, string target, string model, int[] indexes)
    {
      Target = target;
      _error = Error.NoError;
      _server = server;
      _model = model;
      _indexes = indexes;
      // Registration comes last because SetResult may run on another thread as soon as this is
      // registered, and it reads Target, _model and _indexes.
      _server.RegisterForSignalValuesReceived(this);
    }
    #endregion

    #region methods
    public Error GetResult(int millisecondsTimeout, out double[] values)
    {
      values = new double[]{};
      bool gotResult;
      try
      {
        // Waiting after Dispose throws ObjectDisposedException, which is returned as an Error.
        gotResult = _manualResetEvent.WaitOne(millisecondsTimeout);
      }
      catch (Exception e)
      {
        return new Error(e);
      }

      // A stored error is checked before the timeout, so it wins even when the wait timed out.
      if (_error)
      {
        return _error;
      }

      if (!gotResult)
      {
        return new Error(ErrorCode.SignalWatchTimeOut);
      }
      
      // Can be null if SetResult was given null values without an error.
      values = _values;
      return Error.NoError;
    }

    /// <summary>
    /// Returns false when the data belongs to another request. Target and model compare
    /// case-insensitively, so "PXI1" matches "pxi1", and a blank target or model matches any
    /// request.
    /// </summary>
    public bool SetResult(string target, string model, int[] indexes, double[] signalValues, Error error)
    {
      // The target and model might be blank if we are setting the result due to a target stop event.
      if (!String.IsNullOrEmpty(target) && 
          String.Compare(target, Target, true, CultureInfo.InvariantCulture) != 0)
      {
        return false;
      }
      if (!String.IsNullOrEmpty(model) && 
        String.Compare(model, _model, true, CultureInfo.InvariantCulture) != 0)
      {
        return false;
      }

      // The indexes are only meaningful if there are signal values (meaning
      // we did not hit a target stop event). In that case, we only match
      // if the indexes match.
      if ((signalValues != null) && 
          (signalValues.Length > 0) &&
          (!_indexes.SequenceEqual(indexes)))
      {
        return false;
      }

      // Both fields are written before Set so the released waiter reads the delivered values.
      _values = signalValues;
      _error = error;
      try
      {
        _manualResetEvent.Set();
      }
      catch (ObjectDisposedException)
      {
        // If the data arrives after this result has been disposed,
        // the call to Set() throws; the data is no longer needed.
      }
      return true;
    }

    public virtual void Dispose()
    {
      // Safe to call more than once; only the first call unregisters and releases the event.
      if (!_disposedValue)
      {
        _server.UnregisterForSignalValuesReceived(this);
        _manualResetEvent.Dispose();
        _disposedValue = true;
      }
    }
    #endregion

    #region properties
    public string Target { get; }
    #endregion

    #region data members
    private ManualResetEvent _manualResetEvent = new ManualResetEvent(false);
    private double[] _values;
    private Error _error;
    private ClientModelServer _server;
    private string _model;
    private int[] _indexes;
    private bool _disposedValue;
    #endregion
  }
}
