// Part of the stand-in for the VeriStand Gateway: its stimulus profile session server ("StimulusProfileSessionServer").
// It keeps the deployed sessions and stands in plainly for the real-time sequence engine: Run, Pause, SingleStep,
// Stop and Abort move a sequence between the SequenceState values, and a sequence completes when it is stopped or
// aborted. Its return value is the sum of its parameters: constants, the current values of channels, and the numbers
// of uploaded double-array files (a sequence with no parameters returns nothing).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Contracts;
using NationalInstruments.VeriStand.Data;

namespace NationalInstruments.VeriStand.Gateway
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    internal class StimulusProfileSessionServer : GatewayService<IStimulusProfileSessionServiceStatusCallback>, IStimulusProfileSessionServices
    {
        private class Sequence
        {
            public SequenceCallInfoType Call;
            public SequenceState State = SequenceState.Idle;
            public double Time;
            public DateTime Since = DateTime.UtcNow;
            public DataValue ReturnValue = new VoidValue();

            // The sequence's time grows while it runs and holds otherwise.
            public double Now => Time + (State == SequenceState.Running ? (DateTime.UtcNow - Since).TotalSeconds : 0);
        }

        private class Session
        {
            public StimulusProfileSessionData Data;
            public string Password = string.Empty;
            public Dictionary<string, Sequence> Sequences;
        }

        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private int _lastId;

        public StimulusProfileSessionServer(GatewaySystem system)
            : base(system)
        {
        }

        private Error Find(string session_id, out Session session)
        {
            return _sessions.TryGetValue(session_id ?? string.Empty, out session) ? Error.NoError :
                GatewaySystem.Fail(GatewayError.UnknownNode, "No session is deployed under the id " + session_id);
        }

        public Error GetOwningTarget(string channel, out string target)
        {
            lock (_system.Lock)
            {
                string path;
                Error e = _system.FindChannel(channel, out path);
                target = e.IsError ? null : path.Split('/')[1];
                return e;
            }
        }

        public Error GetDefaultTarget(out string target)
        {
            lock (_system.Lock)
            {
                target = _system.Targets.Keys.FirstOrDefault();
                return target == null ? new Error(ClientErrors.kSystemNotDeployed, "No system is deployed.") : Error.NoError;
            }
        }

        public Error DeploySession(string[] targets, StimulusProfileSessionData session_data, bool auto_start, out string session_id)
        {
            lock (_system.Lock)
            {
                session_id = null;
                string unknown = targets.FirstOrDefault(t => !_system.Targets.ContainsKey(t));
                if (unknown != null)
                {
                    return GatewaySystem.Fail(GatewayError.UnknownNode, "Unknown target: " + unknown);
                }
                session_id = "Session " + ++_lastId;
                _sessions.Add(session_id, new Session
                {
                    Data = session_data,
                    Sequences = session_data.SequenceNames.Select((name, i) => new KeyValuePair<string, Sequence>(name, new Sequence { Call = session_data.SequenceCalls[i] }))
                        .ToDictionary(kv => kv.Key, kv => kv.Value),
                });
                return Error.NoError;
            }
        }

        public Error UndeploySession(string[] targets, string session_id)
        {
            lock (_system.Lock)
            {
                Session session;
                Error e = Find(session_id, out session);
                if (!e.IsError)
                {
                    _sessions.Remove(session_id);
                    _clients.Notify(c => c.OnSessionUndeploy(session_id));
                }
                return e;
            }
        }

        public Error GetSessionData(string session_id, out StimulusProfileSessionData session_data, out bool found)
        {
            lock (_system.Lock)
            {
                Session session;
                found = !Find(session_id, out session).IsError;
                session_data = session?.Data;
                return Error.NoError;
            }
        }

        public Error GetAllDeployedSessions(out string[] session_ids)
        {
            lock (_system.Lock)
            {
                session_ids = _sessions.Keys.ToArray();
                return Error.NoError;
            }
        }

        private Error Change(string session_id, string sequence_name, SequenceState state, bool aborted)
        {
            lock (_system.Lock)
            {
                Session session;
                Error e = Find(session_id, out session);
                if (e.IsError)
                {
                    return e;
                }
                IEnumerable<KeyValuePair<string, Sequence>> sequences = sequence_name == null ? session.Sequences : session.Sequences.Where(s => s.Key == sequence_name);
                if (!sequences.Any())
                {
                    return GatewaySystem.Fail(GatewayError.UnknownNode, "Unknown sequence: " + sequence_name);
                }
                foreach (var sequence in sequences.ToArray())
                {
                    Sequence s = sequence.Value;
                    s.Time = state == SequenceState.Running && s.State != SequenceState.Paused && s.State != SequenceState.SingleStepping ? 0 : s.Now;
                    s.Since = DateTime.UtcNow;
                    s.State = state;
                    _clients.Notify(c => c.OnSequenceStateChange(session_id, sequence.Key, (byte)state, aborted));
                    if (state == SequenceState.Stopped)
                    {
                        s.ReturnValue = ReturnValue(s.Call);
                        _clients.Notify(c => c.OnSequenceComplete(session_id, sequence.Key, s.ReturnValue, aborted, 0, string.Empty));
                    }
                }
                return Error.NoError;
            }
        }

        private DataValue ReturnValue(SequenceCallInfoType call)
        {
            if (call.Parameters == null || call.Parameters.Length == 0)
            {
                return new VoidValue();
            }
            return new DoubleValue
            {
                Value = call.Parameters.Sum(p =>
                {
                    string path;
                    if (p.Channel != null)
                    {
                        return _system.FindChannel(p.Channel, out path).IsError ? 0 : _system.Read(path).Value.Sum();
                    }
                    if (p.FilePath != null)
                    {
                        string uploaded = Path.Combine(FileTransferServer.UploadFolder, Path.GetFileName(p.FilePath));
                        return File.Exists(uploaded) ? File.ReadAllText(uploaded).Split(new[] { ' ', '\n', '\r', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Sum(v => double.Parse(v, CultureInfo.InvariantCulture)) : 0;
                    }
                    return p.Constant;
                }),
            };
        }

        public Error RunSession(string[] targets, string session_id) => Change(session_id, null, SequenceState.Running, false);

        public Error PauseSession(string[] targets, string session_id) => Change(session_id, null, SequenceState.Paused, false);

        public Error SingleStepSession(string[] targets, string session_id) => Change(session_id, null, SequenceState.SingleStepping, false);

        public Error StopSession(string[] targets, string session_id) => Change(session_id, null, SequenceState.Stopped, false);

        public Error AbortSession(string[] targets, string session_id) => Change(session_id, null, SequenceState.Stopped, true);

        public Error RunSequence(string target, string session_id, string sequence_name) => Change(session_id, sequence_name, SequenceState.Running, false);

        public Error PauseSequence(string target, string session_id, string sequence_name) => Change(session_id, sequence_name, SequenceState.Paused, false);

        public Error SingleStepSequence(string target, string session_id, string sequence_name) => Change(session_id, sequence_name, SequenceState.SingleStepping, false);

        public Error StopSequence(string target, string session_id, string sequence_name) => Change(session_id, sequence_name, SequenceState.Stopped, false);

        public Error AbortSequence(string target, string session_id, string sequence_name) => Change(session_id, sequence_name, SequenceState.Stopped, true);

        private Error FindSequence(string session_id, string sequence_name, out Sequence sequence)
        {
            Session session;
            sequence = null;
            Error e = Find(session_id, out session);
            return e.IsError ? e : session.Sequences.TryGetValue(sequence_name, out sequence) ? e : GatewaySystem.Fail(GatewayError.UnknownNode, "Unknown sequence: " + sequence_name);
        }

        public Error GetSequenceState(string target, string session_id, string sequence_name, out byte sequence_state)
        {
            lock (_system.Lock)
            {
                Sequence sequence;
                Error e = FindSequence(session_id, sequence_name, out sequence);
                sequence_state = (byte)(sequence?.State ?? SequenceState.Idle);
                return e;
            }
        }

        public Error GetSequenceTime(string target, string session_id, string sequence_name, out double time)
        {
            lock (_system.Lock)
            {
                Sequence sequence;
                Error e = FindSequence(session_id, sequence_name, out sequence);
                time = sequence?.Now ?? 0;
                return e;
            }
        }

        public Error GetSequenceReturnValue(string target, string session_id, string sequence_name, out DataValue return_value)
        {
            lock (_system.Lock)
            {
                Sequence sequence;
                Error e = FindSequence(session_id, sequence_name, out sequence);
                return_value = sequence?.ReturnValue ?? new VoidValue();
                return e;
            }
        }

        public Error LockSession(string session_id, string old_password, string new_password)
        {
            lock (_system.Lock)
            {
                Session session;
                Error e = Find(session_id, out session);
                if (!e.IsError && (old_password ?? string.Empty) != session.Password)
                {
                    return GatewaySystem.Fail(GatewayError.WrongPassword, "The session is locked with another password.");
                }
                if (!e.IsError)
                {
                    session.Password = new_password ?? string.Empty;
                }
                return e;
            }
        }

        public Error UnlockSession(string session_id, string password) => LockSession(session_id, password, string.Empty);

        public Error IsSessionLocked(string session_id, out bool locked)
        {
            lock (_system.Lock)
            {
                Session session;
                Error e = Find(session_id, out session);
                locked = !e.IsError && session.Password.Length > 0;
                return e;
            }
        }
    }
}
