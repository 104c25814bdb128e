namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// Provides the capability of faulting a channel and corrupting its data
    /// </summary>
    public interface IChannelFault
    {
        /// <summary>
        /// Get all faulted channel names and values
        /// </summary>
        /// <param name="channels">an array of faulted channel names</param>
        /// <param name="values">an array of fault values for each channel</param>
        /// <returns>Information of the success of the call.</returns>
        Error GetFaultList(out string[] channels, out double[] values);

        /// <summary>
        /// get the fault status of the channel. If the channel is not faulted, the value is the current value of the channel
        /// </summary>
        /// <param name="channelName">name of the channel to query the status of</param>
        /// <param name="faulted">boolean indicating if the channel is faulted</param>
        /// <param name="value">fault value of the channel is the channel is faulted, the current channel value otherwise</param>
        /// <returns>Information of the success of the call.</returns>
        Error GetFaultValue(string channelName, out bool faulted, out double value);

        /// <summary>
        /// Set a channel to a fault value.  The next time the channel value is updated after this, the value will be the faulted value
        /// </summary>
        /// <param name="channelName">name of the channel to fault</param>
        /// <param name="value">value to fault the channel to</param>
        /// <returns>Information of the success of the call.</returns>
        Error SetFaultValue(string channelName, double value);

        /// <summary>
        /// Clear the fault on a channel.  The next time the value of the channel is updated after this, its value will be the commanded value.
        /// </summary>
        /// <param name="channelName">the channel to clear the faulting of</param>
        /// <returns>Information of the success of the call.</returns>
        Error ClearFault(string channelName);

        /// <summary>
        /// Clear the fault on the specified channels.  The next time the channel value is updated after this, the value will be the commanded value
        /// </summary>
        /// <param name="channelNames">the channel to clear the faulting of</param>
        /// <returns>Information of the success of the call.</returns>
        Error ClearMultipleFaults(string[] channelNames);

        /// <summary>
        /// Fault the values on multiple channels simultaneously
        /// 
        /// NOTE: If any of the channels that are requested to be faulted are not the same SyncRate, an error will be returned and no channel will be faulted.
        /// </summary>
        /// <param name="channelNames">channels to fault</param>
        /// <param name="faultValues">fault values for each channel, the array must be the same size as <Para>channel_names</Para></param>
        /// <returns>Information of the success of the call.</returns>
        Error SetMultipleFaults(string[] channelNames, double[] faultValues);

        /// <summary>
        /// Remove all faults from channels
        /// </summary>
        /// <returns>Information of the success of the call.</returns>
        Error ClearAllFaults();
    }
}
