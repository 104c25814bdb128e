using System.Runtime.Serialization;

namespace NationalInstruments.VeriStand.Data
{
    /// <summary>
    /// A value a sequence returns.
    /// </summary>
    [DataContract]
    public abstract class DataValue
    {
    }
}
