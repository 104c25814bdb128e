/*
 * Builds macro commands that set model parameters on a target. Each factory fills a
 * ModelManagerCommandSetParameterValues with one ParameterType per name and wraps it in a
 * ModelManagerCommand. SetParameterValues turns each DataArray, through MacroValues.FromDataArray,
 * into either a scalar Value or a Vector or Matrix Item. The double-based factories give scalar
 * Values only, and the vector factory stores a copied row vector. Accept hands the arguments to a
 * visitor, or returns NoOperation when Item is null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.WorkspaceMacro
{
    /// <summary>
    /// Sets model parameter values. All four recorder calls become one SetParameterValues operation.
    /// </summary>
    public class ModelManagerCommand : CommandBase
    {
        [XmlElement("SetParameterValues")]
        public ModelManagerCommandSetParameterValues Item { get; set; }

        public static ModelManagerCommand SetParameterValues(string target, string[] names, DataArray[] values)
        {
            // Names and values pair by index, so unequal lengths are rejected before any parameter
            // is built.
            if (names.Length != values.Length)
            {
                throw new ArgumentException("The number of parameter names and values differ.", nameof(values));
            }
            ModelManagerCommandSetParameterValues args = new ModelManagerCommandSetParameterValues { Target = target };
            for (int i = 0; i < names.Length; i++)
            {
                ParameterType parameter = new ParameterType { Name = names[i] };
                // A scalar array comes back as null with its number in scalar; otherwise scalar
                // stays 0 and Item holds the array. For example, Dim {2,3} with six values gives a
                // 2 by 3 Matrix and a Value of 0.
                parameter.Item = MacroValues.FromDataArray(values[i], out double scalar);
                parameter.Value = scalar;
                args.Parameters.Add(parameter);
            }
            return new ModelManagerCommand { Item = args };
        }

        public static ModelManagerCommand SetSingleParameterValue(string target, string name, double value)
        {
            // The name and value are wrapped in one-element arrays, so the length check in
            // SetMultipleParameterValues always passes.
            return SetMultipleParameterValues(target, new[] { name }, new[] { value });
        }

        public static ModelManagerCommand SetMultipleParameterValues(string target, string[] names, double[] values)
        {
            if (names.Length != values.Length)
            {
                throw new ArgumentException("The number of parameter names and values differ.", nameof(values));
            }
            ModelManagerCommandSetParameterValues args = new ModelManagerCommandSetParameterValues { Target = target };
            for (int i = 0; i < names.Length; i++)
            {
                // Item stays null, so each entry is a scalar parameter.
                args.Parameters.Add(new ParameterType { Name = names[i], Value = values[i] });
            }
            return new ModelManagerCommand { Item = args };
        }

        public static ModelManagerCommand SetParameterVectorValues(string target, string name, double[] values)
        {
            ModelManagerCommandSetParameterValues args = new ModelManagerCommandSetParameterValues { Target = target };
            // RowVector copies the values, so later changes to the caller's array do not reach the
            // command. An empty array gives a Vector with nElems 0 and no Data attribute.
            args.Parameters.Add(new ParameterType { Name = name, Item = MacroValues.RowVector(values) });
            return new ModelManagerCommand { Item = args };
        }

        public override Error Accept(IMacroCmdVisitor visitor)
        {
            return Item == null ? NoOperation() : visitor.VisitMacroCmd(this, Item);
        }
    }

    public class ModelManagerCommandSetParameterValues
    {
        public ModelManagerCommandSetParameterValues()
        {
            Parameters = new List<ParameterType>();
        }

        [XmlAttribute]
        public string Target { get; set; }

        [XmlElement("Parameter")]
        public List<ParameterType> Parameters { get; set; }
    }

    /// <summary>
    /// A parameter and its new value, as a ChannelType holds a channel's.
    /// </summary>
    public class ParameterType : ChannelType
    {
    }
}
