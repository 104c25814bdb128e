/*
 * Holds one alarm's configuration and live state on the client side and converts it to and from
 * the contract type AlarmInfoType. The internal constructor copies every field from an
 * AlarmInfoType and casts its byte State and Mode to the enums. toAlarmInfoType does the reverse
 * and narrows PriorityNumber, State and Mode back to byte. Both constructors leave the three flag
 * objects non-null, so readers of SetFlag, AcknowledgeFlag and ClearedFlag need no null checks.
 */
using System;
using System.Runtime.Serialization;
using NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// An alarm's settings and state: what it watches, its limits, delay, deadband, priority, state and mode,
    /// the value that tripped it and when it was last set, acknowledged and cleared.
    /// </summary>
    public class AlarmInfo
    {
        /// <summary>
        /// Starts every flag as a fresh AlarmFlagData, with Value false and Time at its default;
        /// every other property keeps its type's default until it is set.
        /// </summary>
        public AlarmInfo()
        {
            SetFlag = new AlarmFlagData();
            AcknowledgeFlag = new AlarmFlagData();
            ClearedFlag = new AlarmFlagData();
        }

        /// <summary>
        /// A null flag in the contract is replaced by a fresh AlarmFlagData, which keeps the
        /// non-null rule of the public constructor for alarms read from the gateway.
        /// </summary>
        internal AlarmInfo(AlarmInfoType info)
        {
            Name = info.Name;
            FullName = info.FullName;
            WatchChannel = info.WatchChannel;
            HighLimit = info.HighLimit;
            HighLimitIsConstant = info.HighLimitIsConstant;
            HighLimitChannelName = info.HighLimitChannelName;
            LowLimit = info.LowLimit;
            LowLimitIsConstant = info.LowLimitIsConstant;
            LowLimitChannelName = info.LowLimitChannelName;
            DelayDuration = info.DelayDuration;
            Deadband = info.Deadband;
            TripValue = info.TripValue;
            ProcedureName = info.ProcedureName;
            PriorityNumber = info.Priority;
            State = (AlarmState)info.State;
            Mode = (AlarmMode)info.Mode;
            SetFlag = info.SetFlag ?? new AlarmFlagData();
            AcknowledgeFlag = info.AcknowledgeFlag ?? new AlarmFlagData();
            ClearedFlag = info.ClearedFlag ?? new AlarmFlagData();
        }

        /// <summary>
        /// Builds a new AlarmInfoType, but the three flags are assigned as the same instances
        /// rather than copies, so changing a flag after conversion changes it in both objects.
        /// </summary>
        internal AlarmInfoType toAlarmInfoType()
        {
            return new AlarmInfoType
            {
                Name = Name,
                FullName = FullName,
                WatchChannel = WatchChannel,
                HighLimit = HighLimit,
                HighLimitIsConstant = HighLimitIsConstant,
                HighLimitChannelName = HighLimitChannelName,
                LowLimit = LowLimit,
                LowLimitIsConstant = LowLimitIsConstant,
                LowLimitChannelName = LowLimitChannelName,
                DelayDuration = DelayDuration,
                Deadband = Deadband,
                TripValue = TripValue,
                ProcedureName = ProcedureName,
                Priority = (byte)PriorityNumber,
                State = (byte)State,
                Mode = (byte)Mode,
                SetFlag = SetFlag,
                AcknowledgeFlag = AcknowledgeFlag,
                ClearedFlag = ClearedFlag,
            };
        }

        public string Name { get; set; }
        public string FullName { get; set; }
        public string WatchChannel { get; set; }
        public double HighLimit { get; set; }
        public bool HighLimitIsConstant { get; set; }
        public string HighLimitChannelName { get; set; }
        public double LowLimit { get; set; }
        public bool LowLimitIsConstant { get; set; }
        public string LowLimitChannelName { get; set; }
        public double DelayDuration { get; set; }
        public double Deadband { get; set; }
        public double TripValue { get; set; }
        public string ProcedureName { get; set; }
        public uint PriorityNumber { get; set; }
        public AlarmState State { get; set; }
        public AlarmMode Mode { get; set; }
        /// <summary>
        /// Derived rather than stored: every state other than Disabled counts as enabled, so the
        /// only way to change it is to set State.
        /// </summary>
        public bool Enabled => State != AlarmState.Disabled;
        public AlarmFlagData SetFlag { get; set; }
        public AlarmFlagData AcknowledgeFlag { get; set; }
        public AlarmFlagData ClearedFlag { get; set; }
    }

    /// <summary>
    /// One flag of an alarm: whether it is raised, and when it last changed.
    /// </summary>
    [DataContract(Namespace = "http://www.ni.com/VeriStand")]
    public class AlarmFlagData
    {
        [DataMember]
        public bool Value { get; set; }

        [DataMember]
        public DateTime Time { get; set; }
    }
}
