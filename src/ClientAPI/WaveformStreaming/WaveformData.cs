using System;
using System.Linq;

namespace NationalInstruments.VeriStand.ClientAPI.WaveformStreaming
{
    /// <summary>
    /// Data structure to receive waveform stream data.  This is the event-driven model for data streaming.
    /// </summary>
    public class WaveformDataWatcherCDB : WaveformDataWatcher
    {
        /// <summary>
        /// The constructor to initialize the instance with a reference to an existing IWaveformStreaming instance.
        /// </summary>
        /// <param name="streamInterface">An instance of IWaveformStreaming</param>
        public WaveformDataWatcherCDB(IWaveformStreaming streamInterface)
            : base(streamInterface)
        {
        }

        /// <summary>
        /// The constructor to initialize the instance with a reference to an existing IWaveformStreaming instance and a set of streamspecifications.
        /// </summary>
        /// <param name="streamInterface">An instance of IWaveformStreaming</param>
        /// <param name="waveformStreamSpecifications">A set of waveform stream specifications to watch.</param>
        public WaveformDataWatcherCDB(IWaveformStreaming streamInterface, WaveformStreamSpecification[] waveformStreamSpecifications)
            : base(streamInterface, waveformStreamSpecifications)
        {
        }

        /// <summary>
        /// Register with the interface
        /// </summary>
        /// <param name="specifications">A set of waveform stream specifications to register</param>
        /// <returns>An error instance</returns>
        internal override Error RegisterForWaveformData(WaveformStreamSpecification[] specifications)
        {
            // A fresh delegate for OnWaveformData is built on each call. Removal during
            // unregistration still matches because delegates compare by target and method.
            return StreamInterface.RegisterForCDBWaveformData(specifications, OnWaveformData);
        }

        /// <summary>
        /// Unregister from the interface
        /// </summary>
        /// <param name="specifications">A set of waveform stream specifications to unregister</param>
        /// <returns>An error instance</returns>
        internal override Error UnRegisterForWaveformData(WaveformStreamSpecification[] specifications)
        {
            // Must pass the same method as registration so that the server finds and removes this
            // watcher's handler.
            return StreamInterface.UnregisterForCDBWaveformData(specifications, OnWaveformData);
        }

        /// <summary>
        /// Called when data becomes available.  This method is used internally.
        /// </summary>
        /// <param name="sender">The instance that made the call</param>
        /// <param name="e">The waveform data event arguments</param>
        private void OnWaveformData(object sender, WaveformDataEventArgs e)
        {
            // Copying to a local keeps a concurrent unsubscribe between the null check and the
            // call from leaving a null delegate to invoke.
            EventHandler<WaveformDataCDBEventArgs> temp = WaveformDataEventHandler;
            if (temp != null)
            {
                // The server only raises CDB args through this path. Any other args type would
                // reach subscribers as null.
                temp(sender, e as WaveformDataCDBEventArgs);
            }
        }

        /// <summary>
        /// Occurs when new stream data becomes available.
        /// </summary>
        public event EventHandler<WaveformDataCDBEventArgs> WaveformDataEventHandler;
    }

    /// <summary>
    /// Event argument for new stream data
    /// </summary>
    public class WaveformDataCDBEventArgs : WaveformDataEventArgs
    {
        /// <summary>
        /// Constructor used to initialize the event argument with a stream data payload
        /// </summary>
        /// <param name="waveformStreamSpecification">The stream specification this data payload is part of</param>
        /// <param name="secondsSinceEpoch">The seconds since epoch this payload was acquired at</param>
        /// <param name="fractionsOfASecond">The fractions of a second this payload was acquired at</param>
        /// <param name="realData">The real data</param>
        /// <param name="imaginaryData">The imaginary data</param>
        /// <param name="dt">The change over time represented in the data</param>
        /// <param name="sampleOffset">The number of samples from the start of the whole stream</param>
        internal WaveformDataCDBEventArgs(WaveformStreamSpecification waveformStreamSpecification,
            long secondsSinceEpoch, UInt64 fractionsOfASecond, double[] realData, double[] imaginaryData, double dt, UInt64 sampleOffset)
            : base(waveformStreamSpecification, secondsSinceEpoch, fractionsOfASecond, dt, sampleOffset)
        {
            // The arrays are stored by reference. Every handler of one notification shares the
            // same args, so changes a handler makes to RealData or ImaginaryData are seen by the
            // handlers after it.
            this.realData = realData;
            this.imaginaryData = imaginaryData;
        }

        /// <summary>
        /// Real waveform data payload
        /// </summary>
        public double[] RealData
        {
            get
            {
                return realData;
            }
        }

        /// <summary>
        /// Imaginary waveform data payload
        /// </summary>
        public double[] ImaginaryData
        {
            get
            {
                return imaginaryData;
            }
        }

        /// <summary>
        /// The real data payload
        /// </summary>
        private readonly double[] realData;

        /// <summary>
        /// The imaginary data payload
        /// </summary>
        private readonly double[] imaginaryData;
    }

    /// <summary>
    /// Event argument common to all stream data
    /// </summary>
    public class WaveformDataEventArgs : EventArgs
    {
        /// <summary>
        /// Constructor used to initialize the event argument with some valid stream data payload.
        /// </summary>
        /// <param name="waveformStreamSpecification">The stream specification this data payload is part of</param>
        /// <param name="secondsSinceEpoch">The seconds since epoch this payload was acquired at</param>
        /// <param name="fractionsOfASecond">The fractions of a second this payload was acquired at</param>
        /// <param name="dt">The change over time represented in the data</param>
        /// <param name="offsetFromStartInSamples">The number of samples from the start of the whole stream</param>
        internal WaveformDataEventArgs(WaveformStreamSpecification waveformStreamSpecification, long secondsSinceEpoch, UInt64 fractionsOfASecond,
            double dt, UInt64 offsetFromStartInSamples)
        {
            // Only stores the values; no check is made on the time or dt values.
            this.waveformStreamSpecification = waveformStreamSpecification;
            this.secondsSinceEpoch = secondsSinceEpoch;
            this.fractionsOfASecond = fractionsOfASecond;
            this.dt = dt;
            this.offsetFromStartInSamples = offsetFromStartInSamples;
        }

        /// <summary>
        /// Get the waveform stream specification this data payload is part of
        /// </summary>
        public WaveformStreamSpecification WaveformStreamSpecification
        {
            get
            {
                return waveformStreamSpecification;
            }
        }

        /// <summary>
        /// Get the seconds since epoch for the beginning of the payload
        /// </summary>
        public Int64 SecondsSinceEpoch
        {
            get
            {
                return secondsSinceEpoch;
            }
        }

        /// <summary>
        /// Fractions of a second (expressed in femtoseconds, 1x10^-15) for the beginning of the payload
        /// </summary>
        public UInt64 FractionsOfASecond
        {
            get
            {
                return fractionsOfASecond;
            }
        }

        /// <summary>
        /// Get the change over time represented in this stream data
        /// </summary>
        public double Dt
        {
            get
            {
                return dt;
            }
        }

        /// <summary>
        /// The number of samples from the start of the whole stream to the beginning of the payload
        /// </summary>
        public UInt64 OffsetFromStartInSamples
        {
            get
            {
                return offsetFromStartInSamples;
            }
        }

        /// <summary>
        /// The stream specification this data payload is part of
        /// </summary>
        private readonly WaveformStreamSpecification waveformStreamSpecification;

        /// <summary>
        /// The seconds since epoch this payload was acquired at
        /// </summary>
        private readonly long secondsSinceEpoch;

        /// <summary>
        /// The fractions of a second this payload was acquired at
        /// </summary>
        private readonly UInt64 fractionsOfASecond;

        /// <summary>
        /// The change over time represented in the data
        /// </summary>
        private readonly double dt;

        /// <summary>
        /// The number of samples from the start of the whole stream
        /// </summary>
        private readonly UInt64 offsetFromStartInSamples;
    }

    /// <summary>
    /// Event argument for new stream data
    /// </summary>
    public class WaveformDataDBLEventArgs : WaveformDataEventArgs
    {
        /// <summary>
        /// Constructor used to initialize the event argument with a stream data payload
        /// </summary>
        /// <param name="waveformStreamSpecification">The stream specification this data payload is part of</param>
        /// <param name="secondsSinceEpoch">The seconds since epoch this payload was acquired at</param>
        /// <param name="fractionsOfASecond">The fractions of a second this payload was acquired at</param>
        /// <param name="data">The data</param>
        /// <param name="dt">The change over time represented in the data</param>
        /// <param name="sampleOffset">The number of samples from the start of the whole stream</param>
        internal WaveformDataDBLEventArgs(WaveformStreamSpecification waveformStreamSpecification, 
            Int64 secondsSinceEpoch, UInt64 fractionsOfASecond, double[] data, double dt, ulong sampleOffset)
            : base(waveformStreamSpecification, secondsSinceEpoch, fractionsOfASecond, dt, sampleOffset)
        {
            // Stored by reference, so all handlers of one notification share this array.
            this.data = data;
        }

        /// <summary>
        /// Waveform data payloard
        /// </summary>
        public double[] Data
        {
            get
            {
                return data;
            }
        }

        /// <summary>
        /// The data
        /// </summary>
        private readonly double[] data;
    }
}
