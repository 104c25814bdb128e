// Part of the stand-in for the VeriStand Gateway: its alarm server ("AlarmServer"). Each alarm of the system
// definition watches a channel; when a set takes the channel past a limit, an enabled alarm trips, and when the
// channel comes back inside the limits by the deadband, it resets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Contracts;
using AcknowledgementStatus = NationalInstruments.VeriStand.Contracts.AcknowledgementStatus;

namespace NationalInstruments.VeriStand.Gateway
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    internal class AlarmServer : GatewayService<IAlarmServiceStatusCallback>, IAlarmServices2
    {
        private readonly DateTime _start = DateTime.UtcNow;
        private readonly Dictionary<string, KeyValuePair<IAlarmServiceStatusCallback, HashSet<string>>> _registrations =
            new Dictionary<string, KeyValuePair<IAlarmServiceStatusCallback, HashSet<string>>>();
        private SystemDefinition _definition;
        private List<KeyValuePair<string, AlarmInfoType>> _alarms = new List<KeyValuePair<string, AlarmInfoType>>();

        public AlarmServer(GatewaySystem system)
            : base(system)
        {
            _system.ChannelsChanged += paths =>
            {
                List<KeyValuePair<string, AlarmInfoType>> alarms;
                if (!Alarms(out alarms).IsError)
                {
                    Evaluate(alarms.Where(a => paths.Contains(Channel(a.Value.WatchChannel))));
                }
            };
        }

        // The alarms of the deployed system, by target, made anew from the definition each time one is loaded.
        private Error Alarms(out List<KeyValuePair<string, AlarmInfoType>> alarms)
        {
            alarms = _alarms;
            if (!_system.Connected)
            {
                return new Error(ClientErrors.kSystemNotDeployed, "No system is deployed.");
            }
            if (_definition != _system.Definition)
            {
                _definition = _system.Definition;
                // Every limit is loaded as a constant, so Limit never reads a limit channel in
                // this stub, whereas VeriStand alarm limits can also come from channels.
                _alarms = _definition.OfType("Alarm").Select(node =>
                {
                    Func<string, double> number = key => double.Parse(node.Settings[key], CultureInfo.InvariantCulture);
                    return new KeyValuePair<string, AlarmInfoType>(node.Path.Split('/')[1], new AlarmInfoType
                    {
                        Name = node.Name,
                        FullName = node.Path,
                        WatchChannel = node.Settings["watch"],
                        HighLimit = number("high"),
                        HighLimitIsConstant = true,
                        LowLimit = number("low"),
                        LowLimitIsConstant = true,
                        Deadband = number("deadband"),
                        Priority = (byte)number("priority"),
                        Mode = (byte)number("mode"),
                        State = (byte)(bool.Parse(node.Settings["enabled"]) ? AlarmState.Enabled : AlarmState.Disabled),
                        SetFlag = new AlarmFlagData(),
                        AcknowledgeFlag = new AlarmFlagData(),
                        ClearedFlag = new AlarmFlagData(),
                    });
                }).ToList();
                alarms = _alarms;
            }
            return Error.NoError;
        }

        private Error Find(string target, string name, out KeyValuePair<string, AlarmInfoType> alarm)
        {
            alarm = default(KeyValuePair<string, AlarmInfoType>);
            List<KeyValuePair<string, AlarmInfoType>> alarms;
            Error e = Alarms(out alarms);
            if (e.IsError)
            {
                return e;
            }
            alarm = alarms.FirstOrDefault(a => (target == null || a.Key == target) && a.Value.Name == name);
            return alarm.Value == null ? GatewaySystem.Fail(GatewayError.UnknownNode, "Unknown alarm: " + name) : Error.NoError;
        }

        private string Channel(string name)
        {
            string path;
            return _system.FindChannel(name, out path).IsError ? null : path;
        }

        private double Limit(bool constant, double value, string channel)
        {
            return constant || Channel(channel) == null ? value : _system.Read(Channel(channel)).Value[0];
        }

        // Trips enabled alarms whose channel is past a limit, and resets tripped ones whose channel is back inside.
        private void Evaluate(IEnumerable<KeyValuePair<string, AlarmInfoType>> alarms)
        {
            foreach (var alarm in alarms.ToArray())
            {
                AlarmInfoType a = alarm.Value;
                string watch = Channel(a.WatchChannel);
                if (watch == null || a.State == (byte)AlarmState.Disabled)
                {
                    continue;
                }
                double value = _system.Read(watch).Value[0];
                double high = Limit(a.HighLimitIsConstant, a.HighLimit, a.HighLimitChannelName);
                double low = Limit(a.LowLimitIsConstant, a.LowLimit, a.LowLimitChannelName);
                // In this stub a trip only changes the state and notifies clients, whereas a
                // VeriStand alarm can also start a procedure when it trips.
                if (a.State == (byte)AlarmState.Enabled && (value > high || value < low))
                {
                    a.State = (byte)AlarmState.Tripped;
                    a.TripValue = value;
                    a.SetFlag = new AlarmFlagData { Value = true, Time = DateTime.UtcNow };
                    a.ClearedFlag = new AlarmFlagData();
                    string message = string.Format(CultureInfo.InvariantCulture, "{0} = {1} is outside {2} .. {3}", a.WatchChannel, value, low, high);
                    double time = (DateTime.UtcNow - _start).TotalSeconds;
                    _clients.Notify(c => c.OnAlarmTrigger2(alarm.Key, a.Name, value, time, message, a.Priority, a.FullName));
                    NotifyRegistered(alarm.Key, a, AlarmFlag.Set);
                }
                else if (a.State == (byte)AlarmState.Tripped && value <= high - a.Deadband && value >= low + a.Deadband)
                {
                    a.State = (byte)AlarmState.Enabled;
                    a.ClearedFlag = new AlarmFlagData { Value = true, Time = DateTime.UtcNow };
                    _clients.Notify(c => c.OnAlarmReset(alarm.Key, a));
                    NotifyRegistered(alarm.Key, a, AlarmFlag.Cleared);
                }
            }
        }

        private void NotifyRegistered(string target, AlarmInfoType alarm, AlarmFlag flag)
        {
            string key = target + "/" + alarm.Name;
            _clients.Send(_registrations.Values.Where(r => r.Value.Contains(key)).Select(r => r.Key).ToArray(),
                c => c.NotifyAlarmChange(target, alarm, flag));
        }

        private Error Change(string target, string name, Action<AlarmInfoType> change)
        {
            lock (_system.Lock)
            {
                KeyValuePair<string, AlarmInfoType> alarm;
                Error e = Find(target, name, out alarm);
                if (!e.IsError)
                {
                    change(alarm.Value);
                    Evaluate(new[] { alarm });
                }
                return e;
            }
        }

        public Error GetAlarmList(out string[] alarms)
        {
            return GetAlarmList(null, out alarms);
        }

        public Error GetAlarmList(string target, out string[] alarms)
        {
            lock (_system.Lock)
            {
                List<KeyValuePair<string, AlarmInfoType>> all;
                Error e = Alarms(out all);
                alarms = all.Where(a => target == null || a.Key == target).Select(a => a.Value.Name).ToArray();
                return e;
            }
        }

        public Error GetAlarmsStatus(out bool highAlarm, out bool medAlarm, out bool lowAlarm, out string highAlarmName, out string medAlarmName, out string lowAlarmName)
        {
            return GetAlarmsStatus(null, out highAlarm, out medAlarm, out lowAlarm, out highAlarmName, out medAlarmName, out lowAlarmName);
        }

        // The first tripped alarm of each priority: 2 high, 1 medium, 0 low.
        public Error GetAlarmsStatus(string target, out bool highAlarm, out bool medAlarm, out bool lowAlarm, out string highAlarmName, out string medAlarmName, out string lowAlarmName)
        {
            lock (_system.Lock)
            {
                List<KeyValuePair<string, AlarmInfoType>> all;
                Error e = Alarms(out all);
                Func<AlarmPriority, string> tripped = priority => all.Where(a => (target == null || a.Key == target) && a.Value.State == (byte)AlarmState.Tripped
                    && a.Value.Priority == (byte)priority).Select(a => a.Value.Name).FirstOrDefault();
                highAlarmName = tripped(AlarmPriority.High) ?? string.Empty;
                medAlarmName = tripped(AlarmPriority.Medium) ?? string.Empty;
                lowAlarmName = tripped(AlarmPriority.Low) ?? string.Empty;
                highAlarm = highAlarmName.Length > 0;
                medAlarm = medAlarmName.Length > 0;
                lowAlarm = lowAlarmName.Length > 0;
                return e;
            }
        }

        public Error GetMultipleAlarmsData(string[] alarmNames, uint timeout, out AlarmInfoType[] alarmInfoTypes)
        {
            return GetMultipleAlarmsData(null, alarmNames, timeout, out alarmInfoTypes);
        }

        public Error GetMultipleAlarmsData(string target, string[] alarmNames, uint timeout, out AlarmInfoType[] alarmInfoTypes)
        {
            lock (_system.Lock)
            {
                alarmInfoTypes = new AlarmInfoType[alarmNames.Length];
                for (int i = 0; i < alarmNames.Length; i++)
                {
                    KeyValuePair<string, AlarmInfoType> alarm;
                    Error e = Find(target, alarmNames[i], out alarm);
                    if (e.IsError)
                    {
                        alarmInfoTypes = new AlarmInfoType[0];
                        return e;
                    }
                    alarmInfoTypes[i] = alarm.Value;
                }
                return Error.NoError;
            }
        }

        public Error SetAlarmData(string alarmName, AlarmInfoType alarmInfoType)
        {
            return SetAlarmData(null, alarmName, alarmInfoType);
        }

        public Error SetAlarmData(string target, string alarmName, AlarmInfoType alarmInfoType)
        {
            // Only the enabled state, the limits and the deadband change, as IAlarm.SetAlarmData documents.
            return Change(target, alarmName, a =>
            {
                a.HighLimit = alarmInfoType.HighLimit;
                a.LowLimit = alarmInfoType.LowLimit;
                a.Deadband = alarmInfoType.Deadband;
                a.State = Enable(a, alarmInfoType.State != (byte)AlarmState.Disabled);
            });
        }

        public Error SetEnabledState(string alarmName, bool enabled)
        {
            return SetEnabledState(null, alarmName, enabled);
        }

        public Error SetEnabledState(string target, string alarmName, bool enabled)
        {
            return Change(target, alarmName, a => a.State = Enable(a, enabled));
        }

        private static byte Enable(AlarmInfoType a, bool enabled)
        {
            return (byte)(enabled ? (a.State == (byte)AlarmState.Disabled ? AlarmState.Enabled : (AlarmState)a.State) : AlarmState.Disabled);
        }

        public Error SetAlarmMode(string alarmName, byte mode)
        {
            return SetAlarmMode(null, alarmName, mode);
        }

        public Error SetAlarmMode(string target, string alarmName, byte mode)
        {
            return Change(target, alarmName, a => a.Mode = mode);
        }

        public Error SetAlarmsAcknowledgementStatus(string target, string[] alarmNames, AcknowledgementStatus status)
        {
            lock (_system.Lock)
            {
                foreach (string name in alarmNames)
                {
                    KeyValuePair<string, AlarmInfoType> alarm;
                    Error e = Find(target, name, out alarm);
                    if (e.IsError)
                    {
                        return e;
                    }
                }
                foreach (string name in alarmNames)
                {
                    Change(target, name, a => a.AcknowledgeFlag = new AlarmFlagData { Value = status == AcknowledgementStatus.Acknowledged, Time = DateTime.UtcNow });
                    KeyValuePair<string, AlarmInfoType> alarm;
                    Find(target, name, out alarm);
                    NotifyRegistered(alarm.Key, alarm.Value, AlarmFlag.Acknowledged);
                }
                return Error.NoError;
            }
        }

        public Error RegisterForAlarmChange(string target, string alarm)
        {
            lock (_system.Lock)
            {
                KeyValuePair<string, AlarmInfoType> found;
                Error e = Find(target, alarm, out found);
                if (!e.IsError)
                {
                    string session = OperationContext.Current.SessionId;
                    if (!_registrations.ContainsKey(session))
                    {
                        _registrations.Add(session, new KeyValuePair<IAlarmServiceStatusCallback, HashSet<string>>(
                            Subscribers<IAlarmServiceStatusCallback>.Current, new HashSet<string>()));
                    }
                    _registrations[session].Value.Add(target + "/" + alarm);
                }
                return e;
            }
        }

        public Error UnregisterForAlarmChange(string target, string alarm)
        {
            lock (_system.Lock)
            {
                KeyValuePair<IAlarmServiceStatusCallback, HashSet<string>> registration;
                bool registered = _registrations.TryGetValue(OperationContext.Current.SessionId, out registration) && registration.Value.Remove(target + "/" + alarm);
                return registered ? Error.NoError : GatewaySystem.Fail(GatewayError.UnknownNode, "No change of alarm " + alarm + " is registered.");
            }
        }
    }
}
