namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// Byte order of binary data.
    /// </summary>
    public enum ByteOrder
    {
        /// <summary>
        /// Big-endian
        /// </summary>
        BigEndian = 0,
        /// <summary>
        /// Byte order of the host
        /// </summary>
        NativeHostOrder = 1,
        /// <summary>
        /// Little-endian
        /// </summary>
        LittleEndian = 2
    }
}
