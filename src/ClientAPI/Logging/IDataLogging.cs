/*
 * Manages data logging sessions by name. A session starts from a DataLoggingSpecification and is
 * then queried, stopped, cleared or has its files downloaded under the same name. File opens and
 * closes, state changes, starts, stops, errors and completed log files are raised as events.
 */
using System;

namespace NationalInstruments.VeriStand.ClientAPI.Logging
{
  public interface IDataLogging
  {
	event EventHandler<LogFileClosedEventArgs> LogFileClosed;
	event EventHandler<LogFileOpenedEventArgs> LogFileOpened;
	event EventHandler<DataLoggingSessionStateChangeEventArgs> DataLoggingSessionStateChange;
	event EventHandler<DataLoggingSessionStartEventArgs> DataLoggingSessionStart;
	event EventHandler<DataLoggingSessionStopEventArgs> DataLoggingSessionStop;
	event EventHandler<DataLoggingSessionErrorEventArgs> DataLoggingSessionError;
	event EventHandler<NewLogFilesCompleteEventArgs> NewLogFilesComplete;

	Error StartDataLoggingSession(string sessionName, DataLoggingSpecification dataLoggingSpecification);
	Error StopDataLoggingSession(string sessionName, out string[] logFilePaths);
	Error GetAllDataLoggingSessionsNames(out string[] sessionNames);
	Error GetCurrentLogFileInfo(string sessionName, out string logFilePath, out long size, out DateTime startTime);
	Error GetDataLoggingSessionState(string sessionName, out DataLoggingSessionState state);
	Error GetAllCompleteLogFiles(string sessionName, out string[] logFilePaths);
	Error GetDataLoggingSessionSpecification(string sessionName, out DataLoggingSpecification dataLoggingSpecification);
	Error GetLastError(string sessionName, out Error lastError);
	/// <summary>
	/// Adds a flag to clear the session on stop, which the two-argument overload lacks;
	/// ClearDataLoggingSession clears without stopping.
	/// </summary>
	Error StopDataLoggingSession(string sessionName, bool clearSession, out string[] logFilePaths);
	Error ClearDataLoggingSession(string sessionName);
	/// <summary>
	/// Returns an Error per file alongside the overall Error, so each file's download can fail on
	/// its own.
	/// </summary>
	Error DownloadLogFiles(string sessionName, string[] logFileNames, string targetDir, out Error[] errors);
  }
}
