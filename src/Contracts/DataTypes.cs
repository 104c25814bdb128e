/*
 * Defines the data contracts the gateway's services exchange: a system definition node, a
 * data-logging configuration, and an alarm's settings and state. Each property is a DataMember, so
 * the DataContractSerializer carries it under its property name. Renaming a property therefore
 * changes its name on the wire, and a peer built against the old name no longer matches it.
 */
using System.Runtime.Serialization;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.Contracts
{
    /// <summary>
    /// A node of the system definition as the gateway sends it.
    /// </summary>
    [DataContract]
    public class NodeInfoType
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public string Type { get; set; }
    }

    /// <summary>
    /// A data-logging configuration as the gateway receives it.
    /// </summary>
    [DataContract]
    public class LogInfoType
    {
        [DataMember]
        public string FilePath { get; set; }

        /// <summary>
        /// The channels to log travel as a plain string array. A null array and an empty array
        /// serialize differently.
        /// </summary>
        [DataMember]
        public string[] Channels { get; set; }

        [DataMember]
        public double Rate { get; set; }
    }

    /// <summary>
    /// An alarm's settings and state as the gateway sends and receives them.
    /// </summary>
    [DataContract]
    public class AlarmInfoType
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string WatchChannel { get; set; }

        [DataMember]
        public double HighLimit { get; set; }

        /// <summary>
        /// The flag, HighLimit and HighLimitChannelName are all serialized whatever the flag's
        /// value. The same holds for the three low-limit members.
        /// </summary>
        [DataMember]
        public bool HighLimitIsConstant { get; set; }

        [DataMember]
        public string HighLimitChannelName { get; set; }

        [DataMember]
        public double LowLimit { get; set; }

        [DataMember]
        public bool LowLimitIsConstant { get; set; }

        [DataMember]
        public string LowLimitChannelName { get; set; }

        [DataMember]
        public double DelayDuration { get; set; }

        [DataMember]
        public double TripValue { get; set; }

        [DataMember]
        public string ProcedureName { get; set; }

        /// <summary>
        /// Priority, State and Mode are single bytes on the wire, so any codes a peer maps onto
        /// them must fit in 0 to 255.
        /// </summary>
        [DataMember]
        public byte Priority { get; set; }

        [DataMember]
        public byte State { get; set; }

        [DataMember]
        public byte Mode { get; set; }

        [DataMember]
        public string FullName { get; set; }

        [DataMember]
        public double Deadband { get; set; }

        /// <summary>
        /// AlarmFlagData comes from the ClientAPI namespace, so any change to that type also
        /// changes the shape of this contract.
        /// </summary>
        [DataMember]
        public AlarmFlagData SetFlag { get; set; }

        [DataMember]
        public AlarmFlagData AcknowledgeFlag { get; set; }

        [DataMember]
        public AlarmFlagData ClearedFlag { get; set; }
    }
}
