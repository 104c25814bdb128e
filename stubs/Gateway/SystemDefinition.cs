// Part of the stand-in for the VeriStand Gateway: reads its own plain system-definition format (see Sample.sysdef).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.Gateway
{
    /// <summary>
    /// A node of a system definition: a target, a section, a channel, a waveform, a custom device, an alarm or an alias.
    /// </summary>
    internal class SystemNode
    {
        public string Path;
        public string Type;
        public DataArray InitialValue;
        public string AliasOf;
        public Dictionary<string, string> Settings;
        public readonly List<SystemNode> Children = new List<SystemNode>();

        public string Name => Path.Substring(Path.LastIndexOf('/') + 1);
    }

    /// <summary>
    /// A system definition as read from its file: its nodes by path, in file order.
    /// </summary>
    internal class SystemDefinition
    {
        public readonly Dictionary<string, SystemNode> Nodes = new Dictionary<string, SystemNode>();
        public readonly SystemNode Root = new SystemNode { Path = "", Type = "Root" };

        public IEnumerable<SystemNode> OfType(string type) => Nodes.Values.Where(n => n.Type == type);

        public static SystemDefinition Load(string path)
        {
            var definition = new SystemDefinition();
            int number = 0;
            // VeriStand's own system definition files are XML, which this stub does not read; an
            // XML file fails here on its first line with a FormatException for an unknown kind,
            // since each line must begin with one of the kinds in the switch below.
            foreach (string raw in File.ReadAllLines(path))
            {
                number++;
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                int space = line.IndexOf(' ');
                string kind = space < 0 ? line : line.Substring(0, space);
                string rest = space < 0 ? string.Empty : line.Substring(space + 1);
                int equals = rest.IndexOf('=');
                string nodePath = (equals < 0 ? rest : rest.Substring(0, equals)).Trim();
                string value = equals < 0 ? null : rest.Substring(equals + 1).Trim();
                try
                {
                    SystemNode node = definition.Add(nodePath);
                    switch (kind)
                    {
                        case "target":
                            node.Type = "Target";
                            break;
                        case "channel":
                            node.Type = "Channel";
                            node.InitialValue = new DataArray();
                            node.InitialValue.FromDouble(ParseNumber(value));
                            break;
                        case "vector":
                            node.Type = "Channel";
                            node.InitialValue = ParseVector(value);
                            break;
                        case "model":
                            node.Type = "Model";
                            break;
                        case "parameter":
                            node.Type = "Parameter";
                            node.InitialValue = value.Contains(":") ? ParseVector(value) : Scalar(ParseNumber(value));
                            break;
                        case "signal":
                            node.Type = "Signal";
                            node.InitialValue = Scalar(ParseNumber(value));
                            break;
                        case "waveform":
                            node.Type = "Waveform";
                            node.Settings = ParseSettings(value);
                            break;
                        case "device":
                            node.Type = "CustomDevice";
                            break;
                        case "alarm":
                            node.Type = "Alarm";
                            node.Settings = ParseSettings(value);
                            break;
                        case "alias":
                            node.Type = "Alias";
                            node.AliasOf = value;
                            break;
                        default:
                            throw new FormatException("unknown kind '" + kind + "'");
                    }
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException || ex is IndexOutOfRangeException || ex is NullReferenceException)
                {
                    throw new FormatException(string.Format("{0}, line {1}: {2}", path, number, ex.Message), ex);
                }
            }
            return definition;
        }

        private SystemNode Add(string nodePath)
        {
            if (nodePath.Length == 0 || Nodes.ContainsKey(nodePath))
            {
                throw new FormatException("empty or repeated path '" + nodePath + "'");
            }
            int slash = nodePath.LastIndexOf('/');
            SystemNode parent = Root;
            if (slash > 0)
            {
                string parentPath = nodePath.Substring(0, slash);
                if (!Nodes.TryGetValue(parentPath, out parent))
                {
                    parent = Add(parentPath);
                    parent.Type = "Section";
                }
            }
            var node = new SystemNode { Path = nodePath };
            parent.Children.Add(node);
            Nodes.Add(nodePath, node);
            return node;
        }

        private static DataArray Scalar(double value)
        {
            var array = new DataArray();
            array.FromDouble(value);
            return array;
        }

        private static double ParseNumber(string text)
        {
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static Dictionary<string, string> ParseSettings(string text)
        {
            return text.Split(';').Select(s => s.Split(new[] { '=' }, 2)).ToDictionary(kv => kv[0].Trim(), kv => kv[1].Trim());
        }

        private static DataArray ParseVector(string text)
        {
            string[] parts = text.Split(':');
            uint[] dim = parts[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(uint.Parse).ToArray();
            double[] values = parts[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(ParseNumber).ToArray();
            if (parts.Length != 2 || dim.Length != 2 || dim[0] * dim[1] != values.Length)
            {
                throw new FormatException("a vector is 'rows cols : values' with rows x cols values");
            }
            return new DataArray { Dim = dim, Value = values };
        }
    }
}
