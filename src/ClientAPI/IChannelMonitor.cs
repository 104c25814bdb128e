using System;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// Allows the user to track various channels of interest, and supplies event-based notifications to changes in channels.
    /// </summary>
    public interface IChannelMonitor
    {
        /// <summary>
        /// Requests for a valid change event handler for the specified channel
        /// </summary>
        /// <remarks>
        /// The provided delegate will be called when the change event is triggered.  The delegate signature is
        /// ChannelValueChangeDelegate(ChannelValueChangeEventArgs args), where <seealso cref="ChannelValueChangeEventArgs"/>
        /// contains details of the channel and new value.
        /// </remarks>
        /// <param name="channelName">notification target channel</param>
        /// <param name="callback">the actual event handler a user will fill to be called</param>
        /// <returns>Information of the success of the call.</returns>
        Error RegisterChannelValueMontior(string channelName, EventHandler<ChannelValueChangeEventArgs> callback);

        /// <summary>
        /// Unregister's a previously registered delegate from being called on the next notification to the specified channel
        /// </summary>
        /// <param name="channelName">channel which this delegate is registered to be called on.</param>
        /// <param name="callback">delegate that user wish to stop being called on the subject</param>
        /// <returns>Information of the success of the call.</returns>
        Error UnregisterChannelValueMontior(string channelName, EventHandler<ChannelValueChangeEventArgs> callback);
    }
}
