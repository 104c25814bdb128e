using System;

namespace NationalInstruments.VeriStand.ClientAPI.WaveformStreaming
{
    /// <summary>Class for handling double-precision waveform data streaming.</summary>
    /// <remarks>
    /// This object creates and manages a double-precision waveform data stream. This object
    /// raises an event whenever data is sent over the data stream it manages.
    /// </remarks>
    public class WaveformDataWatcherDBL : WaveformDataWatcher
    {
        #region Public API Definition

        /// <summary>Constructor definition</summary>
        /// <param name = "streamInterface">Interface used to create the waveform stream.</param>
        /// <remarks>
        /// This constructor only creates a waveform watcher. The watcher isn't associated with a
        /// waveform stream until you set these criteria using the external API.
        /// </remarks>
        public WaveformDataWatcherDBL(IWaveformStreaming streamInterface)
            : base(streamInterface)
        {
        }

        /// <summary>Constructor definition</summary>
        /// <param name = "streamInterface">Interface used to create the waveform stream.</param>
        /// <param name = "waveformStreamSpecifications">List of waveform stream specifications.</param>
        /// <remarks>
        /// This constructor creates a waveform watcher with a specification (such as the channels to log,
        /// sample rate, and so on).
        /// </remarks>
        public WaveformDataWatcherDBL(IWaveformStreaming streamInterface,
                                      WaveformStreamSpecification[] waveformStreamSpecifications)
            : base(streamInterface, waveformStreamSpecifications)
        {
        }

        /// <summary>Double-precision waveform data event</summary>
        /// <remarks>
        /// This event is the means by which the outside world is notified that a double-precision waveform
        /// data buffer has been received.
        /// </remarks>
        public event EventHandler<WaveformDataDBLEventArgs> WaveformDataEventHandler;

        #endregion

        /// <summary>Create and start a double-precision waveform data stream.</summary>
        /// <param name = "specifications">List of specifications for the data stream to create.</param>
        /// <returns>An error object containing the results of the operation.</returns>
        /// <remarks>
        /// This method allocates resources to create and manage the DBL waveform data stream.
        /// This method then starts the stream, which causes a waveform data event to fire when
        /// a chunk of data has been logged.
        /// </remarks>
        internal override Error RegisterForWaveformData(WaveformStreamSpecification[] specifications)
        {
            // Register and unregister both pass delegates to the same method on this instance.
            // Such delegates compare equal, so the stream interface can pair the two calls. This
            // also runs from the base constructor when specs are given there.
            return this.StreamInterface.RegisterForDBLWaveformData(specifications, this.OnWaveformData);
        }

        /// <summary>Stop and close a double-precision waveform data stream.</summary>
        /// <param name = "specifications">List of specifications to remove from the gateway.</param>
        /// <returns>An error object containing the results of the operation.</returns>
        /// <remarks>
        /// This method stops the specified DBL waveform data streams.
        /// </remarks>
        internal override Error UnRegisterForWaveformData(WaveformStreamSpecification[] specifications)
        {
            // Must pass the same handler method as RegisterForWaveformData so the delegates match.
            return this.StreamInterface.UnregisterForDBLWaveformData(specifications, this.OnWaveformData);
        }

        /// <summary>Called when a double-precision waveform data event has been received.</summary>
        /// <param name = "sender">Object that called the event.</param>
        /// <param name = "e">Event arguments containing the waveform data specification and buffer.</param>
        /// <remarks>
        /// This method fires when a waveform data event is received, notifying any other object that
        /// subscribed to the event.
        /// </remarks>
        private void OnWaveformData(object sender, WaveformDataEventArgs e)
        {
            // The delegate is copied first so that an unsubscribe between the check and the call
            // cannot cause a NullReferenceException.
            EventHandler<WaveformDataDBLEventArgs> handler = this.WaveformDataEventHandler;
            if (handler != null)
            {
                // The sender from the stream is forwarded, not this watcher. The as cast yields
                // null for arguments that are not WaveformDataDBLEventArgs, so handlers can
                // receive a null e.
                handler(sender, e as WaveformDataDBLEventArgs);
            }
        }
    }
}
