/*
 * Builds macro commands that set workspace channels, as ModelManagerCommand does for parameters
 * but with no target. Each factory fills a WorkspaceCommandSetChannelValues with one ChannelType
 * per channel and wraps it in a WorkspaceCommand. SetChannelValues turns each DataArray into a
 * scalar, a Vector or a Matrix through MacroValues.FromDataArray. The double factories give
 * scalars, and SetChannelVectorValues gives a copied row vector.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.WorkspaceMacro
{
    /// <summary>
    /// Sets channel values. All four recorder calls become one SetChannelValues operation.
    /// </summary>
    public class WorkspaceCommand : CommandBase
    {
        [XmlElement("SetChannelValues")]
        public WorkspaceCommandSetChannelValues Item { get; set; }

        public static WorkspaceCommand SetChannelValues(string[] channels, DataArray[] values)
        {
            // Channels and values pair by index, so unequal lengths throw before anything is
            // built.
            if (channels.Length != values.Length)
            {
                throw new ArgumentException("The number of channel names and values differ.", nameof(values));
            }
            WorkspaceCommandSetChannelValues args = new WorkspaceCommandSetChannelValues();
            for (int i = 0; i < channels.Length; i++)
            {
                ChannelType channel = new ChannelType { Name = channels[i] };
                // One value with no 2-D Dim, or with Dim {1,1}, comes back as null with its number
                // in scalar. Dim {1,4} gives a row Vector with nElems 4, and Dim {4,1} gives a
                // column Vector with nElems 4.
                channel.Item = MacroValues.FromDataArray(values[i], out double scalar);
                channel.Value = scalar;
                args.Channels.Add(channel);
            }
            return new WorkspaceCommand { Item = args };
        }

        public static WorkspaceCommand SetSingleChannelValue(string channel, double value)
        {
            return SetMultipleChannelValues(new[] { channel }, new[] { value });
        }

        public static WorkspaceCommand SetMultipleChannelValues(string[] channels, double[] values)
        {
            if (channels.Length != values.Length)
            {
                throw new ArgumentException("The number of channel names and values differ.", nameof(values));
            }
            WorkspaceCommandSetChannelValues args = new WorkspaceCommandSetChannelValues();
            for (int i = 0; i < channels.Length; i++)
            {
                args.Channels.Add(new ChannelType { Name = channels[i], Value = values[i] });
            }
            return new WorkspaceCommand { Item = args };
        }

        public static WorkspaceCommand SetChannelVectorValues(string channel, double[] values)
        {
            WorkspaceCommandSetChannelValues args = new WorkspaceCommandSetChannelValues();
            args.Channels.Add(new ChannelType { Name = channel, Item = MacroValues.RowVector(values) });
            return new WorkspaceCommand { Item = args };
        }

        public override Error Accept(IMacroCmdVisitor visitor)
        {
            return Item == null ? NoOperation() : visitor.VisitMacroCmd(this, Item);
        }
    }

    public class WorkspaceCommandSetChannelValues
    {
        public WorkspaceCommandSetChannelValues()
        {
            Channels = new List<ChannelType>();
        }

        [XmlElement("Channel")]
        public List<ChannelType> Channels { get; set; }
    }

    /// <summary>
    /// A channel and its new value: the scalar Value when Item is null, otherwise the Vector or Matrix in Item.
    /// </summary>
    public class ChannelType
    {
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// XmlSerializer leaves out a Value equal to its DefaultValue of 0, so array entries and a
        /// scalar 0 are both written with no Value attribute.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(0d)]
        public double Value { get; set; }

        /// <summary>
        /// The element name follows the runtime type (Vector or Matrix), and a null Item writes no
        /// element.
        /// </summary>
        [XmlElement("Vector", typeof(Vector))]
        [XmlElement("Matrix", typeof(Matrix))]
        public object Item { get; set; }
    }
}
