using System.Runtime.Serialization;

namespace NationalInstruments.VeriStand.Data
{
    /// <summary>
    /// A value a sequence returns.
    /// </summary>
    [DataContract]
    [KnownType(typeof(VoidValue))]
    [KnownType(typeof(DoubleValue))]
    public abstract class DataValue
    {
    }

    /// <summary>
    /// What a sequence without a return value returns.
    /// </summary>
    [DataContract]
    public class VoidValue : DataValue
    {
    }

    /// <summary>
    /// A number a sequence returns.
    /// </summary>
    [DataContract]
    public class DoubleValue : DataValue
    {
        [DataMember]
        public double Value { get; set; }
    }
}
