using System;
using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.VeriStand.ClientAPI.WaveformStreaming
{
    /// <summary>Base class for data watcher objects.</summary>
    /// <remarks>
    /// This class contains code to maintain the class lifetime, as well as opening and closing the data
    /// stream for the specified watcher subclass. For example, the <see cref = "WaveformDataWatcherDBL" />
    /// subclass starts and stops the DBL waveform data stream.
    /// </remarks>
    public abstract class WaveformDataWatcher : IDisposable
    {
        /// <summary>
        /// The specs currently registered with the gateway. The setter adds to or removes from this
        /// list only after the matching register or unregister call succeeds.
        /// </summary>
        private List<WaveformStreamSpecification> watcherSpecsList;
        private IWaveformStreaming streamInterface;

        /// <summary>Constructor definition</summary>
        /// <param name = "streamInterface">Handle to initialized IWaveformStreaming</param>
        /// <remarks>
        /// This constructor is called by subclasses when instantiating this object. This constructor creates
        /// the watcher specifications storage array.
        /// </remarks>
        internal WaveformDataWatcher(IWaveformStreaming streamInterface)
        {
            this.StreamInterface = streamInterface;
            this.WatcherSpecsList = new List<WaveformStreamSpecification>();
        }

        /// <summary>Constructor definition</summary>
        /// <param name = "streamInterface">Handle to initialized IWaveformStreaming.</param>
        /// <param name = "waveformStreamSpecifications">Specification of the waveform stream.</param>
        /// <remarks>
        /// This constructor is called by subclasses when instantiating this object. This constructor creates
        /// the watcher specifications storage array and calls the subclass to create the associated data stream.
        /// </remarks>
        internal WaveformDataWatcher(IWaveformStreaming streamInterface,
                                     WaveformStreamSpecification[] waveformStreamSpecifications)
        {
            this.StreamInterface = streamInterface;
            this.WatcherSpecsList = new List<WaveformStreamSpecification>();
            // Assigning the property registers the specs at once through the abstract
            // RegisterForWaveformData. That call runs before the subclass constructor body, and a
            // registration error throws out of the constructor.
            this.WaveformStreamSpecifications = waveformStreamSpecifications;
        }

        /// <summary>Destructor method definition</summary>
        /// <remarks>Closes the data stream and frees any allocated resources.</remarks>
        ~WaveformDataWatcher()
        {
            // Finalization passes false, so the gateway is not contacted. Only an explicit Dispose
            // unregisters the streams.
            this.Dispose(false);
        }

        /// <summary>Waveform stream specifications list</summary>
        /// <value>Array of the specifications that are using the watcher.</value>
        /// <returns>Array of the specifications that are using the watcher.</returns>
        public WaveformStreamSpecification[] WaveformStreamSpecifications
        {
            get
            {
                // Returns a copy, so changing the returned array does not change the registered
                // set.
                return this.WatcherSpecsList.ToArray();
            }

            set
            {
                // Matching uses the specification comparer, not reference equality, so an equal
                // spec that is already registered is neither added nor removed. For example, with
                // {A, B} registered, assigning {B, C} registers C, then unregisters A, leaving {B,
                // C}.
                WaveformStreamSpecification.EqualityComparer specComparer =
                    new WaveformStreamSpecification.EqualityComparer();

                // creates two lists
                // one list has all the specs we want to use that are not already registered
                // the other list has all the specs we already have registered that we don't want to use
                List<WaveformStreamSpecification> specsToAdd = new List<WaveformStreamSpecification>();
                List<WaveformStreamSpecification> specsToRemove = new List<WaveformStreamSpecification>();
                // value must not be null, because iterating a null array throws.
                foreach (WaveformStreamSpecification spec in value)
                {
                    if (!this.WatcherSpecsList.Contains(spec, specComparer))
                    {
                        specsToAdd.Add(spec);
                    }
                }

                foreach (WaveformStreamSpecification spec in this.WatcherSpecsList)
                {
                    if (!value.Contains(spec, specComparer))
                    {
                        specsToRemove.Add(spec);
                    }
                }

                // Additions run first. A failed registration throws before anything is removed, so
                // the list is unchanged. A failed unregistration throws after the additions were
                // kept, so the list then holds both the old and the new specs.
                if (specsToAdd.Count != 0)
                {
                    Error error = this.RegisterForWaveformData(specsToAdd.ToArray());
                    if (error.IsError)
                    {
                        // The Error is turned into a plain Exception that carries its code and
                        // message.
                        throw new Exception(error.Code + " " + error.Message);
                    }
                    else
                    {
                        foreach (WaveformStreamSpecification spec in specsToAdd)
                        {
                            this.WatcherSpecsList.Add(spec);
                        }
                    }
                }

                if (specsToRemove.Count != 0)
                {
                    Error error = this.UnRegisterForWaveformData(specsToRemove.ToArray());
                    if (error.IsError)
                    {
                        throw new Exception(error.Code + " " + error.Message);
                    }
                    else
                    {
                        foreach (WaveformStreamSpecification spec in specsToRemove)
                        {
                            this.WatcherSpecsList.Remove(spec);
                        }
                    }
                }
            }
        }

        /// <summary>Internal list of specifications for streams managed by this class.</summary>
        /// <value>List of specifications for all of the streams managed by this class.</value>
        /// <returns>List of specifications for all of the streams managed by this class.</returns>
        protected List<WaveformStreamSpecification> WatcherSpecsList
        {
            get
            {
                return this.watcherSpecsList;
            }

            set
            {
                this.watcherSpecsList = value;
            }
        }

        /// <summary>Internal handle to the interface to the gateway.</summary>
        /// <value>Internal handle to the interface to the gateway.</value>
        /// <returns>Internal handle to the interface to the gateway.</returns>
        protected IWaveformStreaming StreamInterface
        {
            get
            {
                return this.streamInterface;
            }

            set
            {
                this.streamInterface = value;
            }
        }

        /// <summary>Frees allocated resources and terminates the object.</summary>
        /// <remarks>Terminates each watcher and frees resources before terminating the object.</remarks>
        public void Dispose()
        {
            this.Dispose(true);

            // This object will be cleaned up by the Dispose method.
            GC.SuppressFinalize(this);
        }

        /// <summary>Frees allocated resources and terminates the object.</summary>
        /// <remarks>Terminates each watcher and frees resources before terminating the object.</remarks>
        internal virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unregisters every tracked spec in a single call. The returned Error is discarded
                // and the list is not cleared, so a second Dispose sends the same specs again.
                this.UnRegisterForWaveformData(this.WatcherSpecsList.ToArray());
            }
        }

        /// <summary>Start a new waveform stream.</summary>
        /// <param name = "specifications">List of specifications to create on the gateway.</param>
        /// <returns>An error object containing the results of the operation.</returns>
        /// <remarks>This method is implemented by subclasses.</remarks>
        internal abstract Error RegisterForWaveformData(
            WaveformStreamSpecification[] specifications);

        /// <summary>Stop and close the waveform stream.</summary>
        /// <param name = "specifications">List of specifications to remove from the gateway.</param>
        /// <returns>An error object containing the results of the operation.</returns>
        /// <remarks>This method is implemented by subclasses.</remarks>
        internal abstract Error UnRegisterForWaveformData(
            WaveformStreamSpecification[] specifications);
    }
}
