// Part of the stand-in for the VeriStand Gateway: its stimulus profile manager. A stimulus profile is a text file of
// its own small format, one step a line: "set <channel> = <value>" or "wait <seconds>". Parameter files hold
// "<channel> = <value>" lines that are set before the profile runs. A run writes each step and its outcome to
// <base log path>/<profile name>.results.txt; it passes when every step did, and fails at a step on an unknown channel
// or a line it cannot read, or when it is stopped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.Gateway
{
    internal class StimulusRunner
    {
        private readonly GatewaySystem _system;
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private uint _reservedTask;
        private uint _lastTask;
        private StimulusState _state = StimulusState.Stopped;
        private StimulusResult _result = StimulusResult.None;
        private string _file = string.Empty;
        private string _resultFile = string.Empty;

        public StimulusRunner(GatewaySystem system)
        {
            _system = system;
        }

        public Error Reserve(out uint taskID)
        {
            lock (this)
            {
                taskID = 0;
                if (_reservedTask != 0)
                {
                    return GatewaySystem.Fail(GatewayError.Reserved, "The stimulus profile manager is reserved by another task.");
                }
                taskID = _reservedTask = ++_lastTask;
                return Error.NoError;
            }
        }

        private Error Check(uint taskID)
        {
            return taskID != 0 && taskID == _reservedTask ? Error.NoError : GatewaySystem.Fail(GatewayError.Reserved, "The task does not hold the stimulus profile manager.");
        }

        public Error Unreserve(uint taskID)
        {
            lock (this)
            {
                Error e = Check(taskID);
                _reservedTask = e.IsError ? _reservedTask : 0;
                return e;
            }
        }

        public Error GetState(out byte state)
        {
            state = (byte)_state;
            return Error.NoError;
        }

        public Error GetFile(out string file_path)
        {
            file_path = _file;
            return Error.NoError;
        }

        public Error GetResult(out byte result, out string result_file)
        {
            lock (this)
            {
                result = (byte)_result;
                result_file = _resultFile;
                return Error.NoError;
            }
        }

        public Error Stop(uint taskID)
        {
            Error e = Check(taskID);
            if (!e.IsError)
            {
                _stop.Set();
            }
            return e;
        }

        public Error Run(uint taskID, string file_path, string base_log_path, bool stop_on_disconnect, string[] parameter_files)
        {
            lock (this)
            {
                Error e = Check(taskID);
                if (e.IsError || _state != StimulusState.Stopped)
                {
                    return e.IsError ? e : GatewaySystem.Fail(GatewayError.Reserved, "A stimulus profile is running.");
                }
                string missing = new[] { file_path }.Concat(parameter_files ?? new string[0]).FirstOrDefault(f => !File.Exists(f));
                if (missing != null)
                {
                    return new Error(ClientErrors.kPathNotFound, missing);
                }
                _file = file_path;
                _resultFile = Path.Combine(base_log_path ?? Path.GetTempPath(), Path.GetFileNameWithoutExtension(file_path) + ".results.txt");
                _result = StimulusResult.None;
                _state = StimulusState.Running;
                _stop.Reset();
                // VeriStand's own stimulus profile files are XML, which this stub does not read;
                // here the profile and parameter files are read as plain lines, and each line that
                // survives trimming and the '#' filter is run as one step.
                var steps = (parameter_files ?? new string[0]).SelectMany(File.ReadAllLines).Where(l => l.Contains("=")).Select(l => "set " + l)
                    .Concat(File.ReadAllLines(file_path)).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray();
                new Thread(() => Execute(steps, stop_on_disconnect)) { IsBackground = true }.Start();
                return Error.NoError;
            }
        }

        private void Execute(string[] steps, bool stopOnDisconnect)
        {
            var log = new List<string>();
            StimulusResult result = StimulusResult.Passed;
            foreach (string step in steps)
            {
                bool ok;
                double number = 0;
                if (step.StartsWith("wait "))
                {
                    ok = double.TryParse(step.Substring(5), NumberStyles.Float, CultureInfo.InvariantCulture, out number) && number >= 0
                        && !_stop.WaitOne(TimeSpan.FromSeconds(number));
                }
                else
                {
                    string[] parts = step.StartsWith("set ") ? step.Substring(4).Split('=') : new string[0];
                    string path = null;
                    lock (_system.Lock)
                    {
                        ok = parts.Length == 2 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                            && !_system.FindChannel(parts[0].Trim(), out path).IsError && !(stopOnDisconnect && !_system.Connected) && !_stop.WaitOne(0);
                        if (ok)
                        {
                            _system.Values[path].Value = _system.Values[path].Value.Select(v => number).ToArray();
                            _system.RaiseChannelsChanged(new[] { path });
                        }
                    }
                }
                log.Add(step + "\t" + (ok ? "passed" : "failed"));
                if (!ok)
                {
                    result = StimulusResult.Failed;
                    break;
                }
            }
            try
            {
                File.WriteAllLines(_resultFile, log.Concat(new[] { "Result\t" + result }));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                result = StimulusResult.Error;
            }
            lock (this)
            {
                _result = result;
                _state = StimulusState.Stopped;
            }
        }
    }
}
