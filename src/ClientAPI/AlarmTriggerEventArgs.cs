namespace NationalInstruments.VeriStand.ClientAPI
{
    using System;

    /// <summary>
    /// Class to hold the alarm trigger event arguments
    /// </summary>
    public class AlarmTriggerEventArgs : EventArgs
    {
        /// <summary>
        /// Values are stored exactly as passed and returned unchanged by the properties below.
        /// </summary>
        internal AlarmTriggerEventArgs(string alarm_name, double value, double system_time, string message, uint priority, string path)
        {
            _alarmName = alarm_name;
            _value = value;
            _systemTime = system_time;
            _message = message;
            _priority = priority;
            _path = path;
        }

        /// <summary>
        /// The name of the triggered alarm
        /// </summary>
        public string alarmName
        {
            get
            {
                return _alarmName;
            }
        }

        /// <summary>
        /// Runtime Value of the aliased Channel
        /// </summary>
        public double value
        {
            get
            {
                return _value;
            }
        }

        /// <summary>
        /// Time in seconds since the execution of the device specific code began
        /// </summary>
        public double systemTime
        {
            get
            {
                return _systemTime;
            }
        }

        /// <summary>
        /// Message associated with the alarm
        /// </summary>
        public string message
        {
            get
            {
                return _message;
            }
        }

        /// <summary>
        /// Path of the alarm in the System Explorer
        /// </summary>
        public string path
        {
            get
            {
                return _path;
            }
        }

        /// <summary>
        /// Priority of the alarm
        /// </summary>
        public UInt32 priority
        {
            get
            {
                return _priority;
            }
        }

        private readonly string _alarmName;

        private readonly double _value;

        private readonly double _systemTime;

        private readonly string _message;

        private readonly UInt32 _priority;

        private readonly string _path;
    }
}
