/*
 * Describes one recorded macro operation on a named alarm of a target: set all of its data, set
 * its enabled state, or set its mode. The static factories build an AlarmCommand whose Item holds
 * one of three argument classes. XML serialization writes that Item as the element named for its
 * class. Accept checks Item's runtime type to call the matching visitor overload. An Item of any
 * other type, null included, yields the NoOperation error instead of a visit.
 */
using System.Xml.Serialization;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.WorkspaceMacro
{
    /// <summary>
    /// An operation on the alarm Name of Target.
    /// </summary>
    public class AlarmCommand : CommandBase
    {
        [XmlAttribute]
        public string Target { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// The element name in the XML picks Item's class when reading, and Item's class picks the
        /// element name when writing; XmlSerializer accepts only these three classes here.
        /// </summary>
        [XmlElement("SetData", typeof(AlarmCommandSetData))]
        [XmlElement("SetEnabledState", typeof(AlarmCommandSetEnabledState))]
        [XmlElement("SetMode", typeof(AlarmCommandSetMode))]
        public object Item { get; set; }

        /// <summary>
        /// Target and alarmName go on the command itself, and the other thirteen arguments fill the
        /// seven parts of AlarmCommandSetData.
        /// </summary>
        public static AlarmCommand SetData(string target,
                                           string alarmName,
                                           double delayDuration,
                                           string highLimitChannelName,
                                           double highLimit,
                                           bool highLimitIsConstant,
                                           string lowLimitChannelName,
                                           double lowLimit,
                                           bool lowLimitIsConstant,
                                           byte priority,
                                           byte state,
                                           byte mode,
                                           string procedureName,
                                           double tripValue,
                                           string watchChannel)
        {
            AlarmCommandSetData args = new AlarmCommandSetData();
            args.Watch = new AlarmWatchType { ChannelName = watchChannel };
            // Value and ChannelName are both stored whatever IsConstant is, for the high limit and
            // for the low limit.
            args.HighLimit = new AlarmLimitType { Value = highLimit, IsConstant = highLimitIsConstant, ChannelName = highLimitChannelName };
            args.LowLimit = new AlarmLimitType { Value = lowLimit, IsConstant = lowLimitIsConstant, ChannelName = lowLimitChannelName };
            args.Delay = new AlarmDelayType { Duration = delayDuration };
            args.Trip = new AlarmTripType { Value = tripValue };
            args.Procedure = new AlarmProcedureType { Name = procedureName };
            // Only priority goes through a mapping; state and mode are stored as given. For
            // example, a priority of 15 becomes Medium, while 10 becomes Custom and the number 10
            // itself is not kept.
            args.Alarm = new AlarmPropertiesType { Priority = ToPriorityType(priority), State = state, Mode = mode };
            return new AlarmCommand { Target = target, Name = alarmName, Item = args };
        }

        public static AlarmCommand SetEnabledState(string target, string alarmName, bool enabled)
        {
            return new AlarmCommand { Target = target, Name = alarmName, Item = new AlarmCommandSetEnabledState { Value = enabled } };
        }

        public static AlarmCommand SetMode(string target, string alarmName, byte mode)
        {
            return new AlarmCommand { Target = target, Name = alarmName, Item = new AlarmCommandSetMode { Value = mode } };
        }

        public override Error Accept(IMacroCmdVisitor visitor)
        {
            // Each pattern match gives a variable of the argument's own class, so the compiler
            // picks the VisitMacroCmd overload for that class.
            if (Item is AlarmCommandSetData setData)
            {
                return visitor.VisitMacroCmd(this, setData);
            }
            if (Item is AlarmCommandSetEnabledState setEnabledState)
            {
                return visitor.VisitMacroCmd(this, setEnabledState);
            }
            if (Item is AlarmCommandSetMode setMode)
            {
                return visitor.VisitMacroCmd(this, setMode);
            }
            // Reached when Item is null or of an unlisted type, such as a command built without
            // one of the factories.
            return NoOperation();
        }

        // The inverse of the priority numbers the macro player sends for each priority type.
        private static AlarmPriorityType ToPriorityType(byte priority)
        {
            // Only 5, 15 and 25 map to named priorities; every other byte, including 0 and 255,
            // maps to Custom.
            switch (priority)
            {
                case 5:
                    return AlarmPriorityType.High;
                case 15:
                    return AlarmPriorityType.Medium;
                case 25:
                    return AlarmPriorityType.Low;
                default:
                    return AlarmPriorityType.Custom;
            }
        }
    }

    public enum AlarmPriorityType
    {
        High,
        Medium,
        Low,
        Custom,
    }

    /// <summary>
    /// The seven parts have no XML attribute, so each one is written as a child element whose own
    /// values are attributes.
    /// </summary>
    public class AlarmCommandSetData
    {
        public AlarmWatchType Watch { get; set; }

        public AlarmLimitType HighLimit { get; set; }

        public AlarmLimitType LowLimit { get; set; }

        public AlarmDelayType Delay { get; set; }

        public AlarmTripType Trip { get; set; }

        public AlarmProcedureType Procedure { get; set; }

        public AlarmPropertiesType Alarm { get; set; }
    }

    public class AlarmWatchType
    {
        [XmlAttribute]
        public string ChannelName { get; set; }
    }

    /// <summary>
    /// A high or low limit: the constant Value, or the value of the channel ChannelName.
    /// </summary>
    public class AlarmLimitType
    {
        [XmlAttribute]
        public double Value { get; set; }

        [XmlAttribute]
        public bool IsConstant { get; set; }

        [XmlAttribute]
        public string ChannelName { get; set; }
    }

    public class AlarmDelayType
    {
        [XmlAttribute]
        public double Duration { get; set; }
    }

    public class AlarmTripType
    {
        [XmlAttribute]
        public double Value { get; set; }
    }

    public class AlarmProcedureType
    {
        [XmlAttribute]
        public string Name { get; set; }
    }

    public class AlarmPropertiesType
    {
        /// <summary>
        /// XmlSerializer writes the enum member name, such as High, not its number.
        /// </summary>
        [XmlAttribute]
        public AlarmPriorityType Priority { get; set; }

        [XmlAttribute]
        public byte State { get; set; }

        [XmlAttribute]
        public byte Mode { get; set; }
    }

    public class AlarmCommandSetEnabledState
    {
        [XmlAttribute]
        public bool Value { get; set; }
    }

    public class AlarmCommandSetMode
    {
        [XmlAttribute]
        public byte Value { get; set; }
    }
}
