/*
 * Declares the data logging service and its duplex callback. The caller names a session when it
 * starts it, and sends the session's specification as opaque bytes. Later calls use that same name
 * to query the session's state, current file, finished files, stored specification and last error,
 * or to stop and clear it. The server reports file openings and closings, state changes, starts,
 * stops and errors through one-way callbacks.
 */
using System;
using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.Contracts.Logging
{
    /// <summary>
    /// The gateway's data logging server: sessions that log channels to files by a specification, sent serialized.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IDataLoggingServiceStatusCallback))]
    public interface IDataLoggingServices : IServiceStatusSubscription
    {
        [OperationContract]
        Error StartDataLoggingSession(string sessionName, byte[] dataLoggingSpecification);

        /// <summary>
        /// Stopping returns the session's log file paths in the same reply. The clearSession flag
        /// is passed to the server together with the stop.
        /// </summary>
        [OperationContract]
        Error StopDataLoggingSession(string sessionName, bool clearSession, out string[] logFilePaths);

        [OperationContract]
        Error GetAllDataLoggingSessionsNames(out string[] sessionNames);

        /// <summary>
        /// Returns the current file's path, its size as a long, and its start time as a DateTime.
        /// </summary>
        [OperationContract]
        Error GetCurrentLogFileInfo(string sessionName, out string logFilePath, out long size, out DateTime startTime);

        /// <summary>
        /// State is a bare int, and the contract declares no enum for it. Both sides must agree on
        /// the codes, which are also the ones OnDataLoggingSessionStateChange carries.
        /// </summary>
        [OperationContract]
        Error GetDataLoggingSessionState(string sessionName, out int state);

        [OperationContract]
        Error GetAllCompleteLogFiles(string sessionName, out string[] logFilePaths);

        [OperationContract]
        Error GetDataLoggingSessionSpecification(string sessionName, out byte[] dataLoggingSpecification);

        /// <summary>
        /// Two Error values come back from this call: the one it returns and the one in lastError.
        /// </summary>
        [OperationContract]
        Error GetLastError(string sessionName, out Error lastError);

        [OperationContract]
        Error ClearDataLoggingSession(string sessionName);

        [OperationContract]
        Error GetLogFilePath(string sessionName, string logFileName, out string logFilePath);
    }

    /// <summary>
    /// What the data logging server calls back on its clients.
    /// </summary>
    public interface IDataLoggingServiceStatusCallback : IServiceStatusCallback
    {
        /// <summary>
        /// Every callback here is one-way, so the server gets no reply and no fault from the
        /// client's handler.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnLogFileClosed(string sessionName, string logFilePath);

        [OperationContract(IsOneWay = true)]
        void OnLogFileOpened(string sessionName, string logFilePath);

        [OperationContract(IsOneWay = true)]
        void OnDataLoggingSessionStateChange(string sessionName, int state);

        [OperationContract(IsOneWay = true)]
        void OnDataLoggingSessionStart(string sessionName);

        [OperationContract(IsOneWay = true)]
        void OnDataLoggingSessionStop(string sessionName, string[] filePaths);

        [OperationContract(IsOneWay = true)]
        void OnDataLoggingError(string sessionName, Error error);

        /// <summary>
        /// Unlike the other callbacks, this one carries no session name, only paths plus source and
        /// target strings.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnNewLogFilesComplete(string[] paths, string source, string target);
    }
}
