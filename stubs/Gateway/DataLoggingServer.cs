// Part of the stand-in for the VeriStand Gateway: its data logging server ("DataLoggingServer"). A session reads the
// DataLoggingSpecification it is sent and logs the channels of its log file from the system in memory: a row when its
// start trigger fires, then a row every 1/CustomRate s, or, at the target rate, a row each time one of its channels is
// set (the stand-in's targets run no loop of their own). A default trigger fires at once when its result is true and
// never when it is false; a channel trigger is evaluated when its channel is set. A text log file is written as
// TextLogFile describes it; a TDMS log file becomes a plain tab-separated text file of its channels, no real TDMS.
// Formula triggers, pre- and post-trigger durations, retriggering and segmenting are not done: one file a session.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel;
using System.Threading;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.ClientAPI.Logging;
using NationalInstruments.VeriStand.Contracts.Logging;

namespace NationalInstruments.VeriStand.Gateway
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    internal class DataLoggingServer : GatewayService<IDataLoggingServiceStatusCallback>, IDataLoggingServices
    {
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();

        public DataLoggingServer(GatewaySystem system)
            : base(system)
        {
            system.ChannelsChanged += paths =>
            {
                foreach (Session session in _sessions.Values.ToArray())
                {
                    session.OnChannelsChanged(paths);
                }
            };
        }

        private Error Find(string sessionName, out Session session)
        {
            return _sessions.TryGetValue(sessionName ?? string.Empty, out session) ? Error.NoError :
                GatewaySystem.Fail(GatewayError.InvalidLogging, "No data logging session runs under the name " + sessionName);
        }

        public Error StartDataLoggingSession(string sessionName, byte[] dataLoggingSpecification)
        {
            lock (_system.Lock)
            {
                DataLoggingSpecification specification;
                try
                {
                    specification = (DataLoggingSpecification)new BinaryFormatter().Deserialize(new MemoryStream(dataLoggingSpecification));
                }
                catch (Exception ex) when (ex is SerializationException || ex is InvalidCastException)
                {
                    return GatewaySystem.Fail(GatewayError.InvalidLogging, "Not a data logging specification: " + ex.Message);
                }
                if (string.IsNullOrEmpty(sessionName) || _sessions.ContainsKey(sessionName))
                {
                    return GatewaySystem.Fail(GatewayError.InvalidLogging, "A data logging session needs a new name: " + sessionName);
                }
                var session = new Session(this, sessionName, dataLoggingSpecification, specification);
                Error e = session.Resolve();
                if (e.IsError)
                {
                    return e;
                }
                _sessions.Add(sessionName, session);
                _clients.Notify(c => c.OnDataLoggingSessionStart(sessionName));
                session.Begin();
                return Error.NoError;
            }
        }

        public Error StopDataLoggingSession(string sessionName, bool clearSession, out string[] logFilePaths)
        {
            lock (_system.Lock)
            {
                logFilePaths = new string[0];
                Session session;
                Error e = Find(sessionName, out session);
                if (e.IsError)
                {
                    return e;
                }
                session.Complete();
                logFilePaths = session.Files.ToArray();
                string[] paths = logFilePaths;
                _clients.Notify(c => c.OnDataLoggingSessionStop(sessionName, paths));
                if (clearSession)
                {
                    _sessions.Remove(sessionName);
                }
                return Error.NoError;
            }
        }

        public Error GetAllDataLoggingSessionsNames(out string[] sessionNames)
        {
            lock (_system.Lock)
            {
                sessionNames = _sessions.Keys.ToArray();
                return Error.NoError;
            }
        }

        public Error GetCurrentLogFileInfo(string sessionName, out string logFilePath, out long size, out DateTime startTime)
        {
            lock (_system.Lock)
            {
                logFilePath = null;
                size = 0;
                startTime = default(DateTime);
                Session session;
                Error e = Find(sessionName, out session);
                if (e.IsError)
                {
                    return e;
                }
                if (session.Writer == null)
                {
                    return GatewaySystem.Fail(GatewayError.InvalidLogging, "The data logging session " + sessionName + " has no open log file.");
                }
                session.Writer.Flush();
                logFilePath = session.Files.Last();
                size = new FileInfo(logFilePath).Length;
                startTime = session.FileStart;
                return Error.NoError;
            }
        }

        public Error GetDataLoggingSessionState(string sessionName, out int state)
        {
            lock (_system.Lock)
            {
                Session session;
                Error e = Find(sessionName, out session);
                state = (int)(e.IsError ? DataLoggingSessionState.Error : session.State);
                return e;
            }
        }

        public Error GetAllCompleteLogFiles(string sessionName, out string[] logFilePaths)
        {
            lock (_system.Lock)
            {
                Session session;
                Error e = Find(sessionName, out session);
                logFilePaths = e.IsError ? new string[0] : session.Files.Take(session.Files.Count - (session.Writer == null ? 0 : 1)).ToArray();
                return e;
            }
        }

        public Error GetDataLoggingSessionSpecification(string sessionName, out byte[] dataLoggingSpecification)
        {
            lock (_system.Lock)
            {
                Session session;
                Error e = Find(sessionName, out session);
                dataLoggingSpecification = e.IsError ? null : session.Bytes;
                return e;
            }
        }

        public Error GetLastError(string sessionName, out Error lastError)
        {
            lock (_system.Lock)
            {
                Session session;
                Error e = Find(sessionName, out session);
                lastError = e.IsError ? null : session.LastError;
                return e;
            }
        }

        public Error ClearDataLoggingSession(string sessionName)
        {
            lock (_system.Lock)
            {
                Session session;
                Error e = Find(sessionName, out session);
                if (!e.IsError)
                {
                    session.Complete();
                    _sessions.Remove(sessionName);
                }
                return e;
            }
        }

        public Error GetLogFilePath(string sessionName, string logFileName, out string logFilePath)
        {
            lock (_system.Lock)
            {
                logFilePath = null;
                Session session;
                Error e = Find(sessionName, out session);
                if (e.IsError)
                {
                    return e;
                }
                logFilePath = session.Files.FirstOrDefault(f => f == logFileName || Path.GetFileName(f) == logFileName);
                return logFilePath != null ? Error.NoError :
                    new Error(ClientErrors.kPathNotFound, "The data logging session " + sessionName + " has no log file " + logFileName);
            }
        }

        /// <summary>
        /// A running data logging session. Everything it does runs under the system's lock.
        /// </summary>
        private sealed class Session
        {
            private readonly DataLoggingServer _server;
            private readonly string _name;
            private readonly DataLoggingSpecification _specification;
            private readonly Dictionary<SingleChannelTrigger, double> _lastTriggerValues = new Dictionary<SingleChannelTrigger, double>();
            private readonly Dictionary<SingleChannelTrigger, string> _triggerChannels = new Dictionary<SingleChannelTrigger, string>();
            private string[] _names;
            private string[] _paths;
            private string _delimiter = "\t";
            private string _format = "R";
            private Timer _timer;
            public readonly byte[] Bytes;
            public readonly List<string> Files = new List<string>();
            public DataLoggingSessionState State = DataLoggingSessionState.Idle;
            public Error LastError = Error.NoError;
            public StreamWriter Writer;
            public DateTime FileStart;

            public Session(DataLoggingServer server, string name, byte[] bytes, DataLoggingSpecification specification)
            {
                _server = server;
                _name = name;
                Bytes = bytes;
                _specification = specification;
            }

            /// <summary>
            /// Finds the log file's channels and the triggers' channels.
            /// </summary>
            public Error Resolve()
            {
                var text = _specification.LogFile as TextLogFile;
                var tdms = _specification.LogFile as TdmsLogFile;
                if (text != null)
                {
                    _names = text.Channels.Select(c => c.Name).ToArray();
                    _paths = text.Channels.Select(c => c.ChannelPath).ToArray();
                    _delimiter = text.Delimiter == Delimiter.Comma ? "," : "\t";
                    _format = "F" + text.DecimalPlaces.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    TdmsChannel[] channels = tdms.GetChannelGroupNames().Select(tdms.GetChannelGroup)
                        .SelectMany(g => g.GetChannelNames().Select(g.GetChannel)).ToArray();
                    _names = channels.Select(c => c.Name).ToArray();
                    _paths = channels.Select(c => c.ChannelPath).ToArray();
                }
                Error e = _server._system.FindChannels(_paths, out _paths);
                if (e.IsError || _paths.Length == 0)
                {
                    return e.IsError ? e : GatewaySystem.Fail(GatewayError.InvalidLogging, "The log file has no channels.");
                }
                foreach (Trigger trigger in new[] { _specification.StartTrigger, _specification.StopTrigger })
                {
                    var channelTrigger = trigger as SingleChannelTrigger;
                    string path;
                    if (channelTrigger != null)
                    {
                        e = _server._system.FindChannel(channelTrigger.ChannelPath, out path);
                        if (e.IsError)
                        {
                            return e;
                        }
                        _triggerChannels[channelTrigger] = path;
                        _lastTriggerValues[channelTrigger] = _server._system.Read(path).Value[0];
                    }
                    else if (!(trigger is DefaultTrigger))
                    {
                        return GatewaySystem.Fail(GatewayError.NotSupported, "The stand-in evaluates no " + trigger.GetType().Name);
                    }
                }
                return Error.NoError;
            }

            public void Begin()
            {
                SetState(DataLoggingSessionState.WaitingOnTrigger);
                OnChannelsChanged(new string[0]);
            }

            public void OnChannelsChanged(string[] paths)
            {
                if (State == DataLoggingSessionState.WaitingOnTrigger && Fires(_specification.StartTrigger, paths))
                {
                    Open();
                }
                if (State == DataLoggingSessionState.Triggered)
                {
                    if (_specification.LogDataAtTargetRate && paths.Intersect(_paths).Any())
                    {
                        WriteRow();
                    }
                    if (Fires(_specification.StopTrigger, paths))
                    {
                        Complete();
                    }
                }
            }

            private bool Fires(Trigger trigger, string[] paths)
            {
                var defaultTrigger = trigger as DefaultTrigger;
                if (defaultTrigger != null)
                {
                    return defaultTrigger.DefaultResult;
                }
                var channelTrigger = (SingleChannelTrigger)trigger;
                if (!paths.Contains(_triggerChannels[channelTrigger]))
                {
                    return false;
                }
                double last = _lastTriggerValues[channelTrigger];
                double value = _server._system.Read(_triggerChannels[channelTrigger]).Value[0];
                _lastTriggerValues[channelTrigger] = value;
                var digital = trigger as DigitalEdgeTrigger;
                var analog = trigger as AnalogEdgeTrigger;
                var range = trigger as InRangeTrigger;
                var change = trigger as ValueChangeTrigger;
                if (digital != null)
                {
                    return digital.Slope == Slope.Rising ? last == 0 && value != 0 : last != 0 && value == 0;
                }
                if (analog != null)
                {
                    double before = analog.Slope == Slope.Rising ? last : -last;
                    double after = analog.Slope == Slope.Rising ? value : -value;
                    double threshold = analog.Slope == Slope.Rising ? analog.Threshold : -analog.Threshold;
                    return before < threshold && (analog.StrictEdge ? after > threshold : after >= threshold);
                }
                if (range != null)
                {
                    return (value >= range.LowLimit && value <= range.HighLimit) != range.Invert;
                }
                return Math.Abs(value - last) > change.Deadband;
            }

            private void Open()
            {
                try
                {
                    string path = FilePath();
                    bool append = _specification.LogFile.FileConflictOperation == FileConflictOperation.AppendToExisting && File.Exists(path) && new FileInfo(path).Length > 0;
                    Writer = new StreamWriter(path, append);
                    Files.Add(path);
                    FileStart = DateTime.Now;
                    var text = _specification.LogFile as TextLogFile;
                    if (text != null && text.HeaderText.Length > 0 && !append)
                    {
                        Writer.WriteLine(text.HeaderText);
                    }
                    if (!append)
                    {
                        Writer.WriteLine(string.Join(_delimiter, _names));
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
                {
                    Writer = null;
                    LastError = new Error(ex);
                    SetState(DataLoggingSessionState.Error);
                    _server._clients.Notify(c => c.OnDataLoggingError(_name, LastError));
                    return;
                }
                _server._clients.Notify(c => c.OnLogFileOpened(_name, Files.Last()));
                SetState(DataLoggingSessionState.Triggered);
                WriteRow();
                if (!_specification.LogDataAtTargetRate)
                {
                    int period = (int)Math.Max(1, 1000 / _specification.CustomRate);
                    _timer = new Timer(state =>
                    {
                        lock (_server._system.Lock)
                        {
                            WriteRow();
                        }
                    }, null, period, period);
                }
            }

            /// <summary>
            /// The log file's path by its file conflict operation: CreateUnique puts a sequence number before the
            /// extension when the file exists.
            /// </summary>
            private string FilePath()
            {
                string path = Path.GetFullPath(_specification.LogFile.BaseFilePath);
                for (int n = 1; _specification.LogFile.FileConflictOperation == FileConflictOperation.CreateUnique && File.Exists(path); n++)
                {
                    string basePath = Path.GetFullPath(_specification.LogFile.BaseFilePath);
                    path = Path.Combine(Path.GetDirectoryName(basePath), Path.GetFileNameWithoutExtension(basePath) + "_" + n + Path.GetExtension(basePath));
                }
                return path;
            }

            private void WriteRow()
            {
                if (Writer != null)
                {
                    Writer.WriteLine(string.Join(_delimiter, _paths.Select(p => string.Join(" ",
                        _server._system.Read(p).Value.Select(v => v.ToString(_format, CultureInfo.InvariantCulture))))));
                }
            }

            /// <summary>
            /// Closes the open log file and ends the session.
            /// </summary>
            public void Complete()
            {
                _timer?.Dispose();
                _timer = null;
                if (Writer != null)
                {
                    Writer.Dispose();
                    Writer = null;
                    _server._clients.Notify(c => c.OnLogFileClosed(_name, Files.Last()));
                }
                if (State != DataLoggingSessionState.Complete && State != DataLoggingSessionState.Error)
                {
                    SetState(DataLoggingSessionState.Complete);
                }
            }

            private void SetState(DataLoggingSessionState state)
            {
                State = state;
                _server._clients.Notify(c => c.OnDataLoggingSessionStateChange(_name, (int)state));
            }
        }
    }
}
