/*
 * Describes a single channel-fault operation inside a workspace macro: one of five payload classes
 * held in Item. The XmlElement attributes tie each payload to its element name, so XmlSerializer
 * writes and reads the right type. The static factories build commands with the payload filled in.
 * Accept then hands the command to the visitor overload that matches the payload's runtime type. A
 * null or unlisted Item gives back the NoOperation error instead.
 */
using System.Xml.Serialization;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.WorkspaceMacro
{
    /// <summary>
    /// An operation on channel faults.
    /// </summary>
    public class ChannelFaultCommand : CommandBase
    {
        /// <summary>
        /// XmlSerializer names the element after Item's runtime type and picks the type back from
        /// the element name, so a payload class must be listed here to round-trip.
        /// </summary>
        [XmlElement("ClearAllFaults", typeof(ChannelFaultCommandClearAllFaults))]
        [XmlElement("ClearFault", typeof(ChannelFaultCommandClearFault))]
        [XmlElement("SetFaultValue", typeof(ChannelFaultCommandSetFaultValue))]
        [XmlElement("ClearMultipleFaults", typeof(ChannelFaultCommandClearMultipleFaults))]
        [XmlElement("SetMultipleFaults", typeof(ChannelFaultCommandSetMultipleFaults))]
        public object Item { get; set; }

        public static ChannelFaultCommand SetFaultValue(string channelName, double value)
        {
            return new ChannelFaultCommand { Item = new ChannelFaultCommandSetFaultValue { ChannelName = channelName, Value = value } };
        }

        public static ChannelFaultCommand ClearFault(string channelName)
        {
            return new ChannelFaultCommand { Item = new ChannelFaultCommandClearFault { ChannelName = channelName } };
        }

        public static ChannelFaultCommand ClearAllFaults()
        {
            return new ChannelFaultCommand { Item = new ChannelFaultCommandClearAllFaults() };
        }

        /// <summary>
        /// channelNames is cloned, so later edits to the caller's array do not change the command;
        /// a null channelNames throws. Names and values pair up by index: channelNames[i] gets
        /// values[i].
        /// </summary>
        public static ChannelFaultCommand SetMultipleFaults(string[] channelNames, double[] values)
        {
            ChannelFaultCommandSetMultipleFaults args = new ChannelFaultCommandSetMultipleFaults();
            args.ChannelNames = (string[])channelNames.Clone();
            args.Vector = MacroValues.RowVector(values);
            return new ChannelFaultCommand { Item = args };
        }

        public static ChannelFaultCommand ClearMultipleFaults(string[] channelNames)
        {
            return new ChannelFaultCommand { Item = new ChannelFaultCommandClearMultipleFaults { ChannelNames = (string[])channelNames.Clone() } };
        }

        /// <summary>
        /// The five payload classes are unrelated, so at most one test matches. A null Item matches
        /// none of them and falls through to NoOperation.
        /// </summary>
        public override Error Accept(IMacroCmdVisitor visitor)
        {
            if (Item is ChannelFaultCommandClearAllFaults clearAllFaults)
            {
                return visitor.VisitMacroCmd(this, clearAllFaults);
            }
            if (Item is ChannelFaultCommandClearFault clearFault)
            {
                return visitor.VisitMacroCmd(this, clearFault);
            }
            if (Item is ChannelFaultCommandSetFaultValue setFaultValue)
            {
                return visitor.VisitMacroCmd(this, setFaultValue);
            }
            if (Item is ChannelFaultCommandClearMultipleFaults clearMultipleFaults)
            {
                return visitor.VisitMacroCmd(this, clearMultipleFaults);
            }
            if (Item is ChannelFaultCommandSetMultipleFaults setMultipleFaults)
            {
                return visitor.VisitMacroCmd(this, setMultipleFaults);
            }
            return NoOperation();
        }
    }

    public class ChannelFaultCommandClearAllFaults
    {
    }

    public class ChannelFaultCommandClearFault
    {
        [XmlAttribute]
        public string ChannelName { get; set; }
    }

    public class ChannelFaultCommandSetFaultValue
    {
        [XmlAttribute]
        public string ChannelName { get; set; }

        [XmlAttribute]
        public double Value { get; set; }
    }

    public class ChannelFaultCommandClearMultipleFaults
    {
        private string[] _channelNames = new string[0];

        [XmlElement("Channel")]
        public string[] ChannelNames
        {
            get { return _channelNames; }
            // The setter turns a null into an empty array, so the getter never returns null.
            set { _channelNames = value ?? new string[0]; }
        }
    }

    /// <summary>
    /// Sets the fault of ChannelNames[i] to Vector.Data[i].
    /// </summary>
    public class ChannelFaultCommandSetMultipleFaults
    {
        private string[] _channelNames = new string[0];

        [XmlElement("Channel")]
        public string[] ChannelNames
        {
            get { return _channelNames; }
            set { _channelNames = value ?? new string[0]; }
        }

        /// <summary>
        /// Unlike ChannelNames this has no null guard and may be null, which is why
        /// GenMacroCommandLine reads it with ?..
        /// </summary>
        public Vector Vector { get; set; }
    }
}
