using System;
using NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// Class to hold the alarm change event arguments
    /// </summary>
    public class AlarmChangeEventArgs : EventArgs
    {
        /// <summary>
        /// Only the flag is stored separately. Every alarm-specific property below reads from the
        /// stored AlarmInfo each time it is accessed.
        /// </summary>
        internal AlarmChangeEventArgs(string target, AlarmInfo data, AlarmFlag alarmFlag)
        {
            _target = target;
            _alarminfo = data;
            _alarmFlag = alarmFlag;
        }

        /// <summary>
        /// Target that raised the event
        /// </summary>
        public string Target
        {
            get
            {
                return _target;
            }
        }

        /// <summary>
        /// Alarm Info
        /// </summary>
        public AlarmInfo AlarmInfo
        {
            get
            {
                return _alarminfo;
            }
        }

        /// <summary>
        /// The name of the Alarm
        /// </summary>
        public string AlarmName
        {
            get
            {
                return _alarminfo.Name;
            }
        }

        /// <summary>
        /// Runtime Value of the aliased Channel
        /// </summary>
        public double Value
        {
            // Returns the alarm's TripValue. No separate channel reading is taken here.
            get
            {
                return _alarminfo.TripValue;
            }
        }

        /// <summary>
        /// Path of the alarm in the System Explorer
        /// </summary>
        public string Path
        {
            get
            {
                return _alarminfo.FullName;
            }
        }

        /// <summary>
        /// Indicates that this is a set, cleared, or acknowledged event
        /// </summary>
        public AlarmFlag Flag
        {
            // Comes from the constructor argument, not from AlarmInfo. It tells which transition
            // raised this event, while SetFlag, AcknowledgeFlag and ClearedFlag still carry data
            // for all three.
            get
            {
                return _alarmFlag;
            }
        }

        /// <summary>
        /// Set Flag Data Information
        /// </summary>
        public AlarmFlagData SetFlag
        {
            get
            {
                return _alarminfo.SetFlag;
            }
        }

        /// <summary>
        /// Acknowledge Flag Information
        /// </summary>
        public AlarmFlagData AcknowledgeFlag
        {
            get
            {
                return _alarminfo.AcknowledgeFlag;
            }
        }

        /// <summary>
        /// Cleared Flag Data Information
        /// </summary>
        public AlarmFlagData ClearedFlag
        {
            get
            {
                return _alarminfo.ClearedFlag;
            }
        }

        #region private variables

        private readonly AlarmInfo _alarminfo;
        private readonly AlarmFlag _alarmFlag;
        private readonly string _target;
        #endregion // private variables
    }
}
