using NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// Settings of a data-logging configuration started through the workspace.
    /// </summary>
    public class LogInfo
    {
        internal LogInfoType toLogInfoType()
        {
            return new LogInfoType();
        }
    }
}
