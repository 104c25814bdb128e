using NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// Settings of a data-logging configuration started through the workspace: the file the gateway writes,
    /// the channels it logs and how many rows a second.
    /// </summary>
    public class LogInfo
    {
        public string FilePath { get; set; }

        public string[] Channels { get; set; }

        public double Rate { get; set; }

        internal LogInfoType toLogInfoType()
        {
            return new LogInfoType { FilePath = FilePath, Channels = Channels, Rate = Rate };
        }
    }
}
