using NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// A node of the deployed system definition.
    /// </summary>
    public class NodeInfo
    {
        internal NodeInfo(NodeInfoType node)
        {
            Name = node.Name;
            Path = node.Path;
            Type = node.Type;
        }

        public string Name { get; private set; }

        public string Path { get; private set; }

        /// <summary>
        /// What kind of node this is, for example Target, Section, Channel or Waveform.
        /// </summary>
        public string Type { get; private set; }
    }
}
