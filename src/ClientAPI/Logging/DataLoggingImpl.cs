/*
 * Implements the client-facing data logging API on top of a ClientDataLoggingServer, which it
 * obtains by gateway address from ClientServerManager. The constructor connects and subscribes to
 * the server's seven internal events, and the On... handlers re-raise each one on this object's
 * public events with this object as the sender. Request methods forward to the server and turn any
 * thrown exception into a returned Error with empty or default out values. Specifications travel
 * as BinaryFormatter bytes, and reading one back goes through SpecificationBinder, which limits
 * the types the formatter may create. DownloadLogFiles also opens a file transfer connection that
 * lasts only for that call.
 */
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.Contracts.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace NationalInstruments.VeriStand.ClientAPI.Logging
{
    internal class DataLoggingImpl : IDataLogging
    {
        /// <summary>
        /// Obtained from ClientServerManager by gateway address rather than constructed here.
        /// </summary>
        private readonly ClientDataLoggingServer _server;
        /// <summary>
        /// Assigned only once the constructor has succeeded. DownloadLogFiles uses it to open the
        /// file transfer connection to the same gateway.
        /// </summary>
        private string _gatewayIPAddress;

        public event EventHandler<LogFileClosedEventArgs> LogFileClosed;

        public event EventHandler<LogFileOpenedEventArgs> LogFileOpened;

        public event EventHandler<DataLoggingSessionStateChangeEventArgs> DataLoggingSessionStateChange;

        public event EventHandler<DataLoggingSessionStartEventArgs> DataLoggingSessionStart;

        public event EventHandler<DataLoggingSessionStopEventArgs> DataLoggingSessionStop;

        public event EventHandler<DataLoggingSessionErrorEventArgs> DataLoggingSessionError;

        public event EventHandler<NewLogFilesCompleteEventArgs> NewLogFilesComplete;

        internal DataLoggingImpl(string gatewayIPAddress)
        {
            try
            {
                this._server = ClientServerManager<ClientDataLoggingServer>.TheInstance.GetClientServer(gatewayIPAddress);
                // The server connects before any handler is attached, and the address is stored
                // only after every subscription has succeeded.
                this._server.MakeConnection();
                this._server.LogFileClosed += new EventHandler<LogFileClosedEventArgs>(this.OnLogFileClosed);
                this._server.LogFileOpened += new EventHandler<LogFileOpenedEventArgs>(this.OnLogFileOpened);
                this._server.LogSessionError += new EventHandler<DataLoggingSessionErrorEventArgs>(this.OnDataLoggingError);
                this._server.LogSessionStart += new EventHandler<DataLoggingSessionStartEventArgs>(this.OnDataLoggingSessionStart);
                this._server.LogSessionStateChange += new EventHandler<DataLoggingSessionStateChangeEventArgs>(this.OnDataLoggingSessionStateChange);
                this._server.LogSessionStop += new EventHandler<DataLoggingSessionStopEventArgs>(this.OnDataLoggingSessionStop);
                this._server.NewLogFilesComplete += new EventHandler<NewLogFilesCompleteEventArgs>(this.OnNewLogFilesComplete);
                this._gatewayIPAddress = gatewayIPAddress;
            }
            catch (Exception)
            {
                // _server is still null when GetClientServer itself threw, so a channel is
                // disposed only if one was actually obtained.
                if (this._server != null)
                    this._server.DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// Runs even when the constructor threw, hence the null check. A new delegate over the same
        /// target and method compares equal to the one added in the constructor, so each -= removes
        /// the matching subscription.
        /// </summary>
        ~DataLoggingImpl()
        {
            if (this._server == null)
                return;
            this._server.LogFileClosed -= new EventHandler<LogFileClosedEventArgs>(this.OnLogFileClosed);
            this._server.LogFileOpened -= new EventHandler<LogFileOpenedEventArgs>(this.OnLogFileOpened);
            this._server.LogSessionError -= new EventHandler<DataLoggingSessionErrorEventArgs>(this.OnDataLoggingError);
            this._server.LogSessionStart -= new EventHandler<DataLoggingSessionStartEventArgs>(this.OnDataLoggingSessionStart);
            this._server.LogSessionStateChange -= new EventHandler<DataLoggingSessionStateChangeEventArgs>(this.OnDataLoggingSessionStateChange);
            this._server.LogSessionStop -= new EventHandler<DataLoggingSessionStopEventArgs>(this.OnDataLoggingSessionStop);
            this._server.NewLogFilesComplete -= new EventHandler<NewLogFilesCompleteEventArgs>(this.OnNewLogFilesComplete);
        }

        public Error StartDataLoggingSession(string sessionName, DataLoggingSpecification dataLoggingSpecification)
        {
            // This check sits outside the try, so a null specification throws instead of coming
            // back as an Error. A null sessionName is passed on to the server unchecked.
            if (dataLoggingSpecification == null)
                throw new ArgumentNullException("dataLoggingSpecification");
            try
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // Serializes the whole object graph to bytes. If any object in the graph is
                    // not serializable, Serialize throws, and the catch returns that as an Error.
                    new BinaryFormatter().Serialize(memoryStream, dataLoggingSpecification);
                    return this._server.StartDataLoggingSession(sessionName, memoryStream.ToArray());
                }
            }
            catch (Exception ex)
            {
                // Every request method follows this pattern: an exception, including one the
                // server rethrows after disposing its channel, becomes an Error built from that
                // exception.
                return new Error(ex);
            }
        }

        public Error StopDataLoggingSession(string sessionName, out string[] logFilePaths)
        {
            try
            {
                // This overload always passes true for clearSession; the overload further down
                // lets the caller choose.
                return this._server.StopDataLoggingSession(sessionName, true, out logFilePaths);
            }
            catch (Exception ex)
            {
                // On failure the out parameters get empty arrays rather than null, so callers can
                // enumerate them without checking.
                logFilePaths = new string[0];
                return new Error(ex);
            }
        }

        public Error GetAllDataLoggingSessionsNames(out string[] sessionNames)
        {
            try
            {
                return this._server.GetAllDataLoggingSessionsNames(out sessionNames);
            }
            catch (Exception ex)
            {
                sessionNames = new string[0];
                return new Error(ex);
            }
        }

        public Error GetCurrentLogFileInfo(string sessionName, out string logFilePath, out long size, out DateTime startTime)
        {
            try
            {
                return this._server.GetCurrentLogFileInfo(sessionName, out logFilePath, out size, out startTime);
            }
            catch (Exception ex)
            {
                logFilePath = string.Empty;
                size = 0L;
                // On failure the path is empty, the size is zero and the start time is a fixed
                // constructed date rather than DateTime.MinValue.
                startTime = new DateTime(1904, 1, 1);
                return new Error(ex);
            }
        }

        public Error GetDataLoggingSessionState(string sessionName, out DataLoggingSessionState state)
        {
            try
            {
                int sessionState = 0;
                Error error = this._server.GetDataLoggingSessionState(sessionName, out sessionState);
                // When the returned Error converts to true, the server's integer is ignored and
                // Complete is reported; otherwise the integer is cast to the enum without a range
                // check.
                state = error ? DataLoggingSessionState.Complete : (DataLoggingSessionState)sessionState;
                return error;
            }
            catch (Exception ex)
            {
                state = DataLoggingSessionState.Complete;
                return new Error(ex);
            }
        }

        public Error GetAllCompleteLogFiles(string sessionName, out string[] logFilePaths)
        {
            try
            {
                return this._server.GetAllCompleteLogFiles(sessionName,
                    out logFilePaths);
            }
            catch (Exception ex)
            {
                logFilePaths = new string[0];
                return new Error(ex);
            }
        }

        public Error GetDataLoggingSessionSpecification(string sessionName, out DataLoggingSpecification dataLoggingSpecification)
        {
            try
            {
                byte[] specificationData;
                Error error = this._server.GetDataLoggingSessionSpecification(sessionName, out specificationData);
                // The bytes are deserialized only when the server reported no error; otherwise the
                // specification is null. A null byte array makes the MemoryStream constructor
                // throw, which the catch returns as an Error.
                if (!error)
                {
                    using (MemoryStream memoryStream = new MemoryStream(specificationData))
                    {
                        memoryStream.Position = 0L;
                        BinaryFormatter binaryFormatter = new BinaryFormatter();
                        // The binder is consulted for each type named in the stream, so a stream
                        // naming a type it rejects fails with a SerializationException, which the
                        // catch returns as an Error.
                        binaryFormatter.Binder = new SpecificationBinder();
                        dataLoggingSpecification = (DataLoggingSpecification)binaryFormatter.Deserialize(memoryStream);
                    }
                }
                else
                    dataLoggingSpecification = null;
                return error;
            }
            catch (Exception ex)
            {
                dataLoggingSpecification = null;
                return new Error(ex);
            }
        }

        public Error GetLastError(string sessionName, out Error lastError)
        {
            try
            {
                return this._server.GetLastError(sessionName, out lastError);
            }
            catch (Exception ex)
            {
                // On failure lastError is null, whereas the methods with array out parameters
                // return empty arrays.
                lastError = null;
                return new Error(ex);
            }
        }

        public Error StopDataLoggingSession(string sessionName, bool clearSession, out string[] logFilePaths)
        {
            try
            {
                // Identical to the two-argument overload except that the caller supplies
                // clearSession.
                return this._server.StopDataLoggingSession(sessionName, clearSession, out logFilePaths);
            }
            catch (Exception ex)
            {
                logFilePaths = new string[0];
                return new Error(ex);
            }
        }

        public Error ClearDataLoggingSession(string sessionName)
        {
            try
            {
                return this._server.ClearDataLoggingSession(sessionName);
            }
            catch (Exception ex)
            {
                return new Error(ex);
            }
        }

        public Error DownloadLogFiles(string sessionName, string[] logFileNames, string targetDir, out Error[] errors)
        {
            Error result = Error.NoError;
            // logFileNames is read before the try, so a null array throws NullReferenceException
            // instead of coming back as an Error. The errors array gets one slot per name, in the
            // same order.
            errors = new Error[logFileNames.Length];
            ClientIFileTransferServices server = null;
            try
            {
                // The file transfer connection is disposed in the finally block, whether the loop
                // completes or throws.
                DataLoggingImpl.MakeClientFileTransferConnection(this._gatewayIPAddress, out server);
                for (int index = 0; index < logFileNames.Length; ++index)
                {
                    string logFilePath;
                    // Each name is first resolved to a gateway path through the logging server,
                    // and the download runs only if that lookup succeeded, so errors[index] holds
                    // the result of whichever step ran last.
                    errors[index] = this._server.GetLogFilePath(sessionName, logFileNames[index], out logFilePath);
                    if (!errors[index].IsError)
                        errors[index] = server.DownloadFile(logFilePath, targetDir);
                }
                // A failure on one file does not stop the loop. For example, with three names
                // where only the second lookup fails, files one and three are downloaded,
                // errors[1] holds the lookup error, and the method returns LogFileAccessDenied.
                if (errors.Any(x => x.IsError))
                    result = new Error(ErrorCode.LogFileAccessDenied);
            }
            catch (Exception ex)
            {
                // An exception from the connection or from any call ends the loop early, and the
                // entries of errors it had not reached stay null.
                result = new Error(ex);
            }
            finally
            {
                if (server != null)
                    server.DisposeChannel();
            }
            return result;
        }

        internal static void MakeClientFileTransferConnection(string address, out ClientIFileTransferServices server)
        {
            // Set to null first so the catch can tell whether GetClientServer returned a server
            // before the failure. Because the exception propagates, the caller never receives the
            // server.
            server = null;
            try
            {
                server = ClientServerManager<ClientIFileTransferServices>.TheInstance.GetClientServer(address);
                server.MakeConnection();
            }
            catch (Exception)
            {
                if (server != null)
                    server.DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// Each relay passes the event args on unchanged but replaces the sender with this object.
        /// The local copy keeps a handler removed between the check and the call from causing a
        /// NullReferenceException.
        /// </summary>
        internal void OnLogFileClosed(object sender, LogFileClosedEventArgs e)
        {
            EventHandler<LogFileClosedEventArgs> logFileClosed = this.LogFileClosed;
            if (logFileClosed == null)
                return;
            logFileClosed(this, e);
        }

        internal void OnLogFileOpened(object sender, LogFileOpenedEventArgs e)
        {
            EventHandler<LogFileOpenedEventArgs> logFileOpened = this.LogFileOpened;
            if (logFileOpened == null)
                return;
            logFileOpened(this, e);
        }

        internal void OnDataLoggingSessionStateChange(object sender, DataLoggingSessionStateChangeEventArgs e)
        {
            EventHandler<DataLoggingSessionStateChangeEventArgs> stateChange = this.DataLoggingSessionStateChange;
            if (stateChange == null)
                return;
            stateChange(this, e);
        }

        internal void OnDataLoggingSessionStart(object sender, DataLoggingSessionStartEventArgs e)
        {
            EventHandler<DataLoggingSessionStartEventArgs> dataLoggingStart = this.DataLoggingSessionStart;
            if (dataLoggingStart == null)
                return;
            dataLoggingStart(this, e);
        }

        internal void OnDataLoggingSessionStop(object sender, DataLoggingSessionStopEventArgs e)
        {
            EventHandler<DataLoggingSessionStopEventArgs> dataLoggingStop = this.DataLoggingSessionStop;
            if (dataLoggingStop == null)
                return;
            dataLoggingStop(this, e);
        }

        /// <summary>
        /// Error callbacks from the server are relayed here to DataLoggingSessionError, so the
        /// server's LogSessionError and this public event differ in name.
        /// </summary>
        internal void OnDataLoggingError(object sender, DataLoggingSessionErrorEventArgs e)
        {
            EventHandler<DataLoggingSessionErrorEventArgs> dataLoggingError = this.DataLoggingSessionError;
            if (dataLoggingError == null)
                return;
            dataLoggingError(this, e);
        }

        /// <summary>
        /// This is the last of the seven relays; the constructor and finalizer must each list every
        /// one of them.
        /// </summary>
        internal void OnNewLogFilesComplete(object sender, NewLogFilesCompleteEventArgs e)
        {
            EventHandler<NewLogFilesCompleteEventArgs> filesComplete = this.NewLogFilesComplete;
            if (filesComplete == null)
                return;
            filesComplete(this, e);
        }

        /// <summary>
        /// Restricts deserialization of a gateway's specification to the data logging types of this assembly and the
        /// generic collections of mscorlib that hold them.
        /// </summary>
        private sealed class SpecificationBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Rebuilds an assembly-qualified name from the two parts. A type that cannot be
                // resolved gives null and is rejected the same way as a disallowed type.
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if (type == null || !IsSpecificationType(type))
                {
                    throw new SerializationException("Unexpected type in data logging specification: " + typeName);
                }
                return type;
            }

            private static bool IsSpecificationType(Type type)
            {
                // An array is allowed when its element type is allowed, and arrays of arrays
                // recurse until a non-array element is reached.
                if (type.IsArray)
                    return IsSpecificationType(type.GetElementType());
                // A generic type is allowed only if it comes from the same assembly and namespace
                // as List<> and every type argument passes as well. For example, List<string>
                // passes, but a List whose argument comes from another namespace fails on that
                // argument.
                if (type.IsGenericType)
                    return type.Assembly == typeof(List<>).Assembly && type.Namespace == typeof(List<>).Namespace
                        && type.GetGenericArguments().All(IsSpecificationType);
                // A non-generic type passes only if it is primitive, is string, or is declared in
                // the assembly and namespace of DataLoggingSpecification, which includes the enums
                // there. DateTime and decimal are not primitive, so they are rejected.
                return type.IsPrimitive || type == typeof(string)
                    || (type.Assembly == typeof(DataLoggingSpecification).Assembly && type.Namespace == typeof(DataLoggingSpecification).Namespace);
            }
        }
    }
}
