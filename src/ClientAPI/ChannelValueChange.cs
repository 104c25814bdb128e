namespace NationalInstruments.VeriStand.ClientAPI
{
    using System;

    internal class ChannelValueChange
    {
        public ChannelValueChange()
        {
        }

        /// <summary>
        /// Occurs when a monitored channel value changes.
        /// </summary>
        public event EventHandler<ChannelValueChangeEventArgs> ChannelValueChanged;

        /// <summary>
        /// Invoke the channel value change event. The client channel service will call this method
        /// when a notification is received from the server.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="value">The value of the channel.</param>
        public void InvokeValueChangeEvent(object sender, DataArray value)
        {
            // The null-conditional reads the delegate once, so an unsubscribe between check and
            // call cannot throw; with no subscribers, no event args are created.
            this.ChannelValueChanged?.Invoke(sender, new ChannelValueChangeEventArgs(value));
        }

        /// <summary>
        /// Return the number of subscribers to a channel value change event.
        /// </summary>
        /// <returns>Number of channel value change event subscribers.</returns>
        public int GetNumberOfSubscribers()
        {
            // Each added handler counts separately, so the same handler subscribed twice gives
            // two.
            return (this.ChannelValueChanged is null) ? 0 : this.ChannelValueChanged.GetInvocationList().Length;
        }

        /// <summary>
        /// Check if any subscribers are registered to channel value change event.
        /// </summary>
        /// <returns>True if empty, false if not.</returns>
        public bool IsRegistrationEmpty()
        {
            // Removing the last handler leaves the event null, so null means no subscribers.
            return this.ChannelValueChanged is null;
        }
    }
}
