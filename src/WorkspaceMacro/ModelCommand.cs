/*
 * Describes a single operation on one model inside a workspace macro. Target and Path are shared
 * by all three payload classes, and Item holds the one payload, chosen by element name during XML
 * serialization. The static factories build a command from a target, a model path and the
 * operation's argument. Accept passes the command to the visitor overload that matches the
 * payload, or returns NoOperation when there is none.
 */
using System.Xml.Serialization;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.WorkspaceMacro
{
    /// <summary>
    /// An operation on the model Path of Target.
    /// </summary>
    public class ModelCommand : CommandBase
    {
        [XmlAttribute]
        public string Target { get; set; }

        [XmlAttribute]
        public string Path { get; set; }

        /// <summary>
        /// The element name decides which payload class XmlSerializer creates on reading, and the
        /// payload's type decides the name on writing.
        /// </summary>
        [XmlElement("SetExecutionState", typeof(ModelCommandSetExecutionState))]
        [XmlElement("SaveState", typeof(ModelCommandSaveState))]
        [XmlElement("RestoreState", typeof(ModelCommandRestoreState))]
        public object Item { get; set; }

        /// <summary>
        /// The status byte is stored as given; nothing here checks that it is a defined
        /// ClientAPI.ModelCommand value.
        /// </summary>
        public static ModelCommand SetExecutionState(string target, string modelPath, byte status)
        {
            return new ModelCommand { Target = target, Path = modelPath, Item = new ModelCommandSetExecutionState { State = status } };
        }

        public static ModelCommand SaveState(string target, string modelPath, string filePath)
        {
            return new ModelCommand { Target = target, Path = modelPath, Item = new ModelCommandSaveState { Filename = filePath } };
        }

        public static ModelCommand RestoreState(string target, string modelPath, string filePath)
        {
            return new ModelCommand { Target = target, Path = modelPath, Item = new ModelCommandRestoreState { Filename = filePath } };
        }

        /// <summary>
        /// A null Item matches no test and yields NoOperation, whose message names the command type
        /// and its RelativeTime.
        /// </summary>
        public override Error Accept(IMacroCmdVisitor visitor)
        {
            if (Item is ModelCommandSetExecutionState setExecutionState)
            {
                return visitor.VisitMacroCmd(this, setExecutionState);
            }
            if (Item is ModelCommandSaveState saveState)
            {
                return visitor.VisitMacroCmd(this, saveState);
            }
            if (Item is ModelCommandRestoreState restoreState)
            {
                return visitor.VisitMacroCmd(this, restoreState);
            }
            return NoOperation();
        }
    }

    /// <summary>
    /// State is a ClientAPI.ModelCommand value (Start, Pause or Reset).
    /// </summary>
    public class ModelCommandSetExecutionState
    {
        /// <summary>
        /// Kept as a byte so it is written as a numeric XML attribute.
        /// </summary>
        [XmlAttribute]
        public byte State { get; set; }
    }

    /// <summary>
    /// The file path is stored as text, and nothing here checks that it exists.
    /// </summary>
    public class ModelCommandSaveState
    {
        [XmlAttribute]
        public string Filename { get; set; }
    }

    public class ModelCommandRestoreState
    {
        [XmlAttribute]
        public string Filename { get; set; }
    }
}
