namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// Sends custom device messages through the Gateway to a custom device plugin.
    /// This interface allows binary and string communication of messages to a 
    /// user-implemented custom device.
    /// 
    /// If the custom device does not support this method of message communication 
    /// with the Gateway, errors are returned.
    /// </summary>
    public interface ICustomDevice
    {
        /// <summary>
        /// Sends a message to a custom device.
        /// </summary>
        /// <param name="command">Message to be passed to the custom device</param>
        /// <param name="data">Data to be passed to the custom device</param>
        /// <param name="timeout">The time in milliseconds to wait for a response.</param>
        /// <param name="response">Data to be passed to the custom device</param>
        /// <returns>Information of the success of the call.</returns>
        Error SendMessage(string command, byte[] data, uint timeout, out byte[] response);
        
        /// <summary>
        /// Sends a message to a custom device.
        /// </summary>
        /// <param name="command">Message to be passed to the custom device</param>
        /// <param name="data">Data to be passed to the custom device</param>
        /// <param name="timeout">The time in milliseconds to wait for a response.</param>
        /// <param name="response">Data to be passed to the custom device</param>
        /// <returns>Information of the success of the call.</returns>
        Error SendMessage(string command, string data, uint timeout, out string response);
    }
}
