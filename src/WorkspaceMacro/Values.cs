using System.Xml.Serialization;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.WorkspaceMacro
{
    /// <summary>
    /// The values of a Vector or Matrix, row by row.
    /// </summary>
    public abstract class ArrayValue
    {
        private double[] _data = new double[0];

        [XmlAttribute]
        public double[] Data
        {
            get { return _data; }
            set { _data = value ?? new double[0]; }
        }

        // XmlSerializer cannot read an empty list attribute back, so an empty Data is left out.
        public bool ShouldSerializeData()
        {
            return Data.Length > 0;
        }
    }

    /// <summary>
    /// A row or column of nElems values.
    /// </summary>
    public class Vector : ArrayValue
    {
        [XmlAttribute]
        public bool isRowVector { get; set; }

        [XmlAttribute]
        public uint nElems { get; set; }
    }

    /// <summary>
    /// nRows by nCols values, row by row.
    /// </summary>
    public class Matrix : ArrayValue
    {
        [XmlAttribute]
        public uint nRows { get; set; }

        [XmlAttribute]
        public uint nCols { get; set; }
    }

    internal static class MacroValues
    {
        public static Vector RowVector(double[] values)
        {
            return new Vector { isRowVector = true, nElems = (uint)values.Length, Data = (double[])values.Clone() };
        }

        /// <summary>
        /// Splits a DataArray into a scalar (the returned item is null), a Vector or a Matrix.
        /// </summary>
        public static object FromDataArray(DataArray array, out double scalar)
        {
            scalar = 0;
            double[] values = array.Value ?? new double[0];
            uint rows = array.Dim != null && array.Dim.Length == 2 ? array.Dim[0] : 1;
            uint cols = array.Dim != null && array.Dim.Length == 2 ? array.Dim[1] : (uint)values.Length;
            if (rows == 1 && cols == 1 && values.Length == 1)
            {
                scalar = values[0];
                return null;
            }
            if (rows == 1 || cols == 1)
            {
                return new Vector { isRowVector = rows == 1, nElems = rows == 1 ? cols : rows, Data = (double[])values.Clone() };
            }
            return new Matrix { nRows = rows, nCols = cols, Data = (double[])values.Clone() };
        }
    }
}
