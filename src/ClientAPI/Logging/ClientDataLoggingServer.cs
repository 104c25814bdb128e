/*
 * Acts as the client-side channel to the gateway's data logging service and also receives that
 * service's status callbacks. InitializeServer gives the base class the endpoint to use. Each
 * request method then connects, forwards its arguments to the service proxy, and returns the
 * service's Error and out values unchanged. Each callback wraps its arguments in an event-args
 * object and raises a matching internal event, which DataLoggingImpl subscribes to and relays. An
 * exception during any request disposes the channel before it is rethrown.
 */
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.Contracts.Logging;
using System;
using System.ServiceModel;

namespace NationalInstruments.VeriStand.ClientAPI.Logging
{
    /// <summary>
    /// Tells WCF not to marshal callbacks onto the caller's synchronization context, so the On...
    /// methods and the handlers of every event here run on whatever thread WCF delivers the
    /// callback on, not on a UI thread.
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false)]
    internal class ClientDataLoggingServer : ServiceClient<IDataLoggingServices>, IDataLoggingServices, IDataLoggingServiceStatusCallback, IClientServer
    {
        /// <summary>
        /// These events are raised only from the callback methods at the end of the class, and the
        /// server object passes itself as the sender.
        /// </summary>
        internal event EventHandler<LogFileClosedEventArgs> LogFileClosed;

        internal event EventHandler<LogFileOpenedEventArgs> LogFileOpened;

        internal event EventHandler<DataLoggingSessionStartEventArgs> LogSessionStart;

        internal event EventHandler<DataLoggingSessionStopEventArgs> LogSessionStop;

        internal event EventHandler<DataLoggingSessionStateChangeEventArgs> LogSessionStateChange;

        internal event EventHandler<DataLoggingSessionErrorEventArgs> LogSessionError;

        internal event EventHandler<NewLogFilesCompleteEventArgs> NewLogFilesComplete;

                        /// <summary>Initialization method definition</summary>
        /// <param name = "address">Gateway IP address.</param>
        /// <remarks>This method initializes the channel to call Gateway methods.</remarks>
        public void InitializeServer(string address)
        {
            // Hands the base class the endpoint name, the gateway address and the service location
            // that identify which server channel this object talks to.
            this.InitializeChannel("DataLoggingServer", address, ServerServiceLocation.VeriStandServer);
        }

              public Error StartDataLoggingSession(string sessionName, byte[] dataLoggingSpecification)
        {
            try
            {
                // Each request method calls MakeConnection first and only then touches _proxy; any
                // new request method should keep this order.
                this.MakeConnection();
                return this._proxy.StartDataLoggingSession(sessionName, dataLoggingSpecification);
            }
            catch (Exception)
            {
                // Any exception, including a fault from the service, disposes the channel first.
                // The bare throw then rethrows it with its original stack trace, and
                // DataLoggingImpl turns it into a returned Error.
                this.DisposeChannel();
                throw;
            }
        }

              public Error StopDataLoggingSession(string sessionName, bool clearSession, out string[] logFilePaths)
        {
            try
            {
                this.MakeConnection();
                return this._proxy.StopDataLoggingSession(sessionName, clearSession, out logFilePaths);
            }
            catch (Exception)
            {
                this.DisposeChannel();
                throw;
            }
        }

              public Error GetAllDataLoggingSessionsNames(out string[] sessionNames)
        {
            try
            {
                this.MakeConnection();
                return this._proxy.GetAllDataLoggingSessionsNames(out sessionNames);
            }
            catch (Exception)
            {
                this.DisposeChannel();
                throw;
            }
        }

              public Error GetCurrentLogFileInfo(string sessionName, out string logFilePath, out long size, out DateTime startTime)
        {
            try
            {
                this.MakeConnection();
                // All four out values come from the service. When the call throws, the exception
                // propagates, so the caller never observes the out parameters.
                return this._proxy.GetCurrentLogFileInfo(sessionName, out logFilePath, out size, out startTime);
            }
            catch (Exception)
            {
                this.DisposeChannel();
                throw;
            }
        }

              public Error GetDataLoggingSessionState(string sessionName, out int state)
        {
            try
            {
                this.MakeConnection();
                // The state arrives as a raw integer, and DataLoggingImpl casts it to
                // DataLoggingSessionState.
                return this._proxy.GetDataLoggingSessionState(sessionName, out state);
            }
            catch (Exception)
            {
                this.DisposeChannel();
                throw;
            }
        }

              public Error GetAllCompleteLogFiles(string sessionName, out string[] logFilePaths)
        {
            try
            {
                this.MakeConnection();
                return this._proxy.GetAllCompleteLogFiles(sessionName, out logFilePaths);
            }
            catch (Exception)
            {
                this.DisposeChannel();
                throw;
            }
        }

              public Error GetDataLoggingSessionSpecification(string sessionName, out byte[] dataLoggingSpecification)
        {
            try
            {
                this.MakeConnection();
                return this._proxy.GetDataLoggingSessionSpecification(sessionName, out dataLoggingSpecification);
            }
            catch (Exception)
            {
                this.DisposeChannel();
                throw;
            }
        }

              public Error GetLastError(string sessionName, out Error lastError)
        {
            try
            {
                this.MakeConnection();
                return this._proxy.GetLastError(sessionName, out lastError);
            }
            catch (Exception)
            {
                this.DisposeChannel();
                throw;
            }
        }

              public Error ClearDataLoggingSession(string sessionName)
        {
            try
            {
                this.MakeConnection();
                return this._proxy.ClearDataLoggingSession(sessionName);
            }
            catch (Exception)
            {
                this.DisposeChannel();
                throw;
            }
        }

              public Error GetLogFilePath(string sessionName, string logFileName, out string logFilePath)
        {
            try
            {
                this.MakeConnection();
                return this._proxy.GetLogFilePath(sessionName, logFileName, out logFilePath);
            }
            catch (Exception)
            {
                this.DisposeChannel();
                throw;
            }
        }

              public void OnLogFileClosed(string sessionName, string logFilePath)
        {
            // The delegate is copied to a local before the null check, so a handler removed on
            // another thread between the check and the call cannot cause a NullReferenceException.
            // Every callback below uses the same pattern.
            EventHandler<LogFileClosedEventArgs> handler = this.LogFileClosed;
            if (handler != null)
            {
                handler(this, new LogFileClosedEventArgs(sessionName, logFilePath));
            }
        }

              public void OnLogFileOpened(string sessionName, string logFilePath)
        {
            EventHandler<LogFileOpenedEventArgs> handler = this.LogFileOpened;
            if (handler != null)
            {
                handler(this, new LogFileOpenedEventArgs(sessionName, logFilePath));
            }
        }

              public void OnDataLoggingSessionStateChange(string sessionName, int state)
        {
            EventHandler<DataLoggingSessionStateChangeEventArgs> handler =
                this.LogSessionStateChange;
            if (handler != null)
            {
                // The integer is cast to the enum without a range check, so a value the enum does
                // not name reaches handlers as an unnamed enum value.
                handler(this, new DataLoggingSessionStateChangeEventArgs(sessionName, (DataLoggingSessionState)state));
            }
        }

              public void OnDataLoggingSessionStart(string sessionName)
        {
            EventHandler<DataLoggingSessionStartEventArgs> handler = this.LogSessionStart;
            if (handler != null)
            {
                handler(this, new DataLoggingSessionStartEventArgs(sessionName));
            }
        }

              public void OnDataLoggingSessionStop(string sessionName, string[] filePaths)
        {
            EventHandler<DataLoggingSessionStopEventArgs> handler = this.LogSessionStop;
            if (handler != null)
            {
                // The event args store the array as it is, so handlers receive the same array
                // instance this callback was given.
                handler(this, new DataLoggingSessionStopEventArgs(sessionName, filePaths));
            }
        }

              public void OnDataLoggingError(string sessionName, Error error)
        {
            EventHandler<DataLoggingSessionErrorEventArgs> handler =
                this.LogSessionError;
            if (handler != null)
            {
                handler(this, new DataLoggingSessionErrorEventArgs(sessionName, error));
            }
        }

              public void OnNewLogFilesComplete(string[] paths, string source, string target)
        {
            EventHandler<NewLogFilesCompleteEventArgs> handler =
                this.NewLogFilesComplete;
            if (handler != null)
            {
                // Unlike the other callbacks, this one carries no session name, only the paths
                // plus the source and target strings.
                handler(this, new NewLogFilesCompleteEventArgs(paths, source, target));
            }
        }
    }
}
