using System.Runtime.Serialization;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// A value of a channel or parameter: its dimensions (rows, columns) and its elements, row by row.
    /// </summary>
    [DataContract(Namespace = "http://www.ni.com/VeriStand")]
    public class DataArray
    {
        public DataArray()
        {
            Dim = new uint[0];
            Value = new double[0];
        }

        public DataArray(DataArray other)
        {
            Dim = (uint[])other.Dim.Clone();
            Value = (double[])other.Value.Clone();
        }

        [DataMember]
        public uint[] Dim { get; set; }

        [DataMember]
        public double[] Value { get; set; }

        public void FromDouble(double value)
        {
            Dim = new uint[] { 1, 1 };
            Value = new double[] { value };
        }
    }
}
