using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.WorkspaceMacro
{
    /// <summary>
    /// A recorded workspace macro: the commands and their timing, stored as an XML document (.macro file).
    /// </summary>
    public class Macro
    {
        private const string XmlNamespace = "http://www.ni.com/VeriStand/WorkspaceMacro";

        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(Macro), XmlNamespace);

        public Macro()
        {
            Commands = new CommandsType();
        }

        public CommandsType Commands { get; set; }

        /// <summary>
        /// Removes all commands and resets the start time.
        /// </summary>
        public void clear()
        {
            Commands = new CommandsType();
        }

        public bool SerializeTo(string filePath, out string error)
        {
            error = string.Empty;
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
                namespaces.Add(string.Empty, XmlNamespace);
                using (XmlWriter writer = XmlWriter.Create(filePath, settings))
                {
                    Serializer.Serialize(writer, this, namespaces);
                }
                return true;
            }
            catch (Exception ex)
            {
                error = Describe(ex);
                return false;
            }
        }

        /// <summary>
        /// Reads a macro file after validating it against the XML schema at xsdSchemaPath.
        /// </summary>
        public static bool DeserializeFrom(string filePath, string xsdSchemaPath, out Macro macro, out string reason)
        {
            macro = null;
            reason = string.Empty;
            if (!File.Exists(filePath))
            {
                reason = "The macro file \"" + filePath + "\" does not exist.";
                return false;
            }
            if (!File.Exists(xsdSchemaPath))
            {
                reason = "The macro schema file \"" + xsdSchemaPath + "\" does not exist.";
                return false;
            }
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.ValidationType = ValidationType.Schema;
                settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
                settings.ValidationEventHandler += (sender, e) => { throw e.Exception; };
                settings.Schemas.Add(null, xsdSchemaPath);
                using (XmlReader reader = XmlReader.Create(filePath, settings))
                {
                    macro = (Macro)Serializer.Deserialize(reader);
                }
                if (macro.Commands == null)
                {
                    macro.Commands = new CommandsType();
                }
                return true;
            }
            catch (Exception ex)
            {
                macro = null;
                reason = Describe(ex);
                return false;
            }
        }

        private static string Describe(Exception ex)
        {
            return ex.InnerException == null ? ex.Message : ex.Message + " " + ex.InnerException.Message;
        }
    }

    /// <summary>
    /// The commands of a macro in the order they were recorded, and the time the recording started.
    /// </summary>
    public class CommandsType
    {
        public CommandsType()
        {
            Items = new List<CommandBase>();
            StartTime = DateTime.Now;
        }

        [XmlAttribute]
        public DateTime StartTime { get; set; }

        [XmlIgnore]
        public DateTime StartTimeUTC
        {
            get { return StartTime.ToUniversalTime(); }
        }

        [XmlElement("AlarmCommand", typeof(AlarmCommand))]
        [XmlElement("ChannelFaultCommand", typeof(ChannelFaultCommand))]
        [XmlElement("ModelCommand", typeof(ModelCommand))]
        [XmlElement("ModelManagerCommand", typeof(ModelManagerCommand))]
        [XmlElement("WorkspaceCommand", typeof(WorkspaceCommand))]
        public List<CommandBase> Items { get; set; }

        /// <summary>
        /// Appends a command that took place relativeSeconds after the start time.
        /// </summary>
        public void Add(double relativeSeconds, ref CommandBase cmd)
        {
            cmd.RelativeTime = relativeSeconds;
            Items.Add(cmd);
        }
    }

    /// <summary>
    /// A macro command. It holds one operation and passes it to a visitor.
    /// </summary>
    public abstract class CommandBase
    {
        /// <summary>
        /// Seconds between the start of the macro and the command.
        /// </summary>
        [XmlAttribute]
        public double RelativeTime { get; set; }

        public abstract Error Accept(IMacroCmdVisitor visitor);

        internal Error NoOperation()
        {
            return new Error(new InvalidOperationException("The " + GetType().Name + " at " + RelativeTime + " seconds has no operation."));
        }
    }
}
