using System;

namespace NationalInstruments.VeriStand.ClientAPI.WaveformStreaming
{
    /// <summary>Serializable data structure that provides a stream data watch on the n
    /// seconds of an m seconds time slice. The n seconds do not necessarily need to be
    /// contiguous.</summary>
    /// <remarks>Note that the n/m seconds stream condition can only be applied to streaming
    /// waveform data, as opposed to streaming waveform measurement data</remarks>
    /// <example>
    /// Data payloads from the stream would be delivered every 5 seconds until the number of seconds received is greater than or equal to 2 of every 500 seconds are coming in:
    /// <code>watch = new StreamNOfMSeconds(2.0, 500.0);</code>
    /// </example>
    [Serializable]
    public class StreamNOfMSeconds : WaveformStreamCondition, IEquatable<StreamNOfMSeconds>
    {
        /// <overloads>
        /// <summary>Initializes a new instance of the StreamNOfMSeconds class.</summary>
        /// </overloads>
        /// <param name="nSeconds">The number of seconds between data payloads</param>
        /// <param name="mSeconds">The time slice in seconds (m). If this is set to 0.0, the
        /// time slice will be assumed to be continuous.</param>
        public StreamNOfMSeconds(double nSeconds, double mSeconds)
        {
            // Both values go through the setters, so the constructor rejects NaN, zero and
            // negative values for either one. Positive infinity passes.
            NSeconds = nSeconds;
            MSeconds = mSeconds;
        }

        /// <summary>
        /// number of seconds between data payloads
        /// </summary>
        public double NSeconds
        {
            get
            {
                return nSeconds;
            }
            set
            {
                // Needed separately because NaN <= 0.0 is false, so NaN would get past the range
                // check below.
                if (Double.IsNaN(value))
                {
                    throw new ArgumentException(Properties.Resources.StreamDurationEqualNaN, "value");
                }

                if (value <= 0.0)
                {
                    throw new ArgumentOutOfRangeException("value", value, Properties.Resources.StreamDurationEqualOrLessZero);
                }

                nSeconds = value;
            }
        }

        /// <summary>
        /// time slice in seconds (m)
        /// </summary>
        public double MSeconds
        {
            get
            {
                return mSeconds;
            }
            set
            {
                // Same NaN-then-range rule as NSeconds: MSeconds must be a positive number.
                if (Double.IsNaN(value))
                {
                    throw new ArgumentException(Properties.Resources.StreamDurationEqualNaN, "value");
                }

                if (value <= 0.0)
                {
                    throw new ArgumentOutOfRangeException("value", value, Properties.Resources.StreamDurationEqualOrLessZero);
                }

                mSeconds = value;
            }
        }

        // IEquatable<StreamNOfMSeconds> equals implementation
        public bool Equals(StreamNOfMSeconds other)
        {
            if (other == null)
            {
                return false;
            }

            // Exact double comparison; for example, 0.1 + 0.2 and 0.3 are different watches.
            return (NSeconds == other.NSeconds) && (MSeconds == other.MSeconds);
        }

        // Override this method to get better performance and use comparison either with Intersect or with generic EqualityCompairer
        public override int GetHashCode()
        {
            // XOR makes swapped pairs collide: (2, 500) and (500, 2) share a hash, and (5, 5)
            // hashes to 0. Equals still tells them apart.
            return NSeconds.GetHashCode() ^ MSeconds.GetHashCode();
        }

        // WaveformStreamCondition equals implementation
        public override bool Equals(WaveformStreamCondition other)
        {
            // A condition of another class is never equal, even if the hashes match.
            StreamNOfMSeconds streamNOfMSeconds = other as StreamNOfMSeconds;

            if (streamNOfMSeconds == null)
            {
                return false;
            }

            return Equals(streamNOfMSeconds);
        }

        /// <summary>
        /// The number of seconds
        /// </summary>
        private double nSeconds;
        /// <summary>
        /// The mSeconds
        /// </summary>
        private double mSeconds;
    }

    /// <summary>
    /// Serializable data structure that provides the double stream data watch conditions for
    /// the data payloads that fall in range of a given high and low limit.
    /// </summary>
    /// <remarks>Note that the high/low DBL data stream condition can only be applied to streaming
    /// waveform data, as opposed to streaming waveform measurement data.</remarks>
    /// <example>
    /// Only data payloads with low and high sample values between 1.0 and 5.0 will be delivered to the client:
    /// <code>watch = new StreamInRangeDBL(1.0, 5.0, false);</code>
    /// </example>
    [Serializable]
    public class StreamInRangeDBL : WaveformStreamCondition, IEquatable<StreamInRangeDBL>
    {
        /// <overloads>
        /// <summary>Initializes a new instance of the StreamInRangeDBL class.</summary>
        /// </overloads>
        /// <param name="highLimit">The high limit</param>
        /// <param name="lowLimit">The low limit</param>
        /// <param name="invert">Flag to invert the results</param>
        public StreamInRangeDBL(double highLimit, double lowLimit, bool invert)
        {
            // The order is checked before the fields are set directly, because the setters would
            // compare against the other limit still at its default of 0. For example, (-1, -5)
            // would fail if HighLimit = -1 were set first against LowLimit 0. NaN limits pass,
            // since any comparison with NaN is false.
            if (highLimit < lowLimit)
            {
                throw new ArgumentOutOfRangeException("highLimit", highLimit, Properties.Resources.HighLimitLessThanLowLimit);
            }

            this.highLimit = highLimit;
            this.lowLimit = lowLimit;
            Invert = invert;
        }

        /// <summary>
        /// Maximum sample value before the stream fails
        /// </summary>
        public double HighLimit
        {
            get
            {
                return highLimit;
            }
            set
            {
                // Each setter checks against the other current limit, so the order of assignment
                // matters. To move from [1, 5] to [10, 20], set HighLimit first; setting LowLimit
                // = 10 first throws.
                if (value < LowLimit)
                {
                    throw new ArgumentOutOfRangeException("value", value, Properties.Resources.HighLimitLessThanLowLimit);
                }

                highLimit = value;
            }
        }

        /// <summary>
        /// Lowest sample value before the stream fails
        /// </summary>
        public double LowLimit
        {
            get
            {
                return lowLimit;
            }
            set
            {
                if (value > HighLimit)
                {
                    throw new ArgumentOutOfRangeException("value", value, Properties.Resources.LowLimitGreaterThanHighLimit);
                }

                lowLimit = value;
            }
        }

        /// <summary>
        /// High or low values outside of the range cause samples to stream
        /// </summary>
        public bool Invert
        {
            get
            {
                return invert;
            }
            set
            {
                invert = value;
            }
        }

        // IEquatable<StreamInRangeDBL> equals implementation
        public bool Equals(StreamInRangeDBL other)
        {
            if (other == null)
            {
                return false;
            }

            // Invert is part of identity: the same limits with opposite Invert are different
            // watches.
            return (HighLimit == other.HighLimit) && (LowLimit == other.LowLimit) && (Invert == other.Invert);
        }

        // Override this method to get better performance and use comparison either with Intersect or with generic EqualityCompairer
        public override int GetHashCode()
        {
            return HighLimit.GetHashCode() ^ LowLimit.GetHashCode() ^ Invert.GetHashCode();
        }

        // WaveformStreamCondition equals implementation
        public override bool Equals(WaveformStreamCondition other)
        {
            StreamInRangeDBL streamInRangeDBL = other as StreamInRangeDBL;

            if (streamInRangeDBL == null)
            {
                return false;
            }

            return Equals(streamInRangeDBL);
        }

        /// <summary>
        /// The high limit
        /// </summary>
        private double highLimit;
        /// <summary>
        /// The low limit
        /// </summary>
        private double lowLimit;
        /// <summary>
        /// The invert
        /// </summary>
        private Boolean invert;
    }

    /// <summary>
    /// Serializable data structure that provides a stream data watch for every buffer of
    /// waveform data, as opposed to the n/m seconds. Data will stream every time a
    /// buffer of data has been queried.</summary>
    /// <remarks>Note that the stream all data stream condition can only be applied to streaming
    /// waveform data, as opposed to streaming waveform measurement data.</remarks>
    /// <example>Every record of waveform data will be sent to the client:
    /// <code>watch = new StreamAllData();</code>
    /// </example>
    [Serializable]
    public class StreamAllData : WaveformStreamCondition, IEquatable<StreamAllData>
    {
        /// <overloads>
        /// <summary>Initializes a new instance of the StreamAllData class.</summary>
        /// </overloads>
        public StreamAllData()
        {
        }

        // IEquatable<StreamAllData equals implementation
        public bool Equals(StreamAllData other)
        {
            if (other == null)
            {
                return false;
            }

            // Every StreamAllData equals every other, since the class has no state.
            return true;
        }

        // Override this method to get better performance and use comparison either with Intersect or with generic EqualityCompairer
        public override int GetHashCode()
        {
            // A constant hash keeps GetHashCode consistent with Equals, which treats all instances
            // as equal.
            return 1;
        }

        // WaveformStreamCondition equals implementation
        public override bool Equals(WaveformStreamCondition other)
        {
            StreamAllData streamAllData = other as StreamAllData;

            if (streamAllData == null)
            {
                return false;
            }

            return Equals(streamAllData);
        }
    }

    /// <summary>
    /// Serializable data structure that provides a stream data watch on the first n
    /// seconds of each waveform grouping. Data will stream when a buffer of data has
    /// been read that falls in the first n seconds of a given waveform group (nSeconds)
    /// </summary>
    /// <remarks>Note that the stream first N seconds stream condition can only be applied to streaming
    /// waveform data, as opposed to streaming waveform measurement data.</remarks>
    /// <example>
    /// Data payloads from the stream would be delivered every 5 seconds until the number of seconds received is greater than or equal to nSeconds of the first records of waveform data:
    /// <code>watch = new StreamFirstNSeconds(2.0);</code>
    /// </example>
    [Serializable]
    public class StreamFirstNSeconds : WaveformStreamCondition, IEquatable<StreamFirstNSeconds>
    {
        /// <overloads>
        /// <summary>Initializes a new instance of the StreamFirstNSeconds class.</summary>
        /// </overloads>
        /// <param name="nSeconds">The number of seconds of the first records of waveform data</param>
        public StreamFirstNSeconds(double nSeconds)
        {
            NSeconds = nSeconds;
        }

        /// <summary>
        /// time duration of the stream
        /// </summary>
        public double NSeconds
        {
            get
            {
                return nSeconds;
            }
            set
            {
                // Checked before the range test because NaN <= 0.0 is false.
                if (Double.IsNaN(value))
                {
                    throw new ArgumentException(Properties.Resources.StreamDurationEqualNaN, "value");
                }

                if (value <= 0.0)
                {
                    throw new ArgumentOutOfRangeException("value", value, Properties.Resources.StreamDurationEqualOrLessZero);
                }

                nSeconds = value;
            }
        }

        // IEquatable<StreamFirstNSeconds equals implementation
        public bool Equals(StreamFirstNSeconds other)
        {
            if (other == null)
            {
                return false;
            }

            // Exact double comparison, as in the other conditions.
            return (NSeconds == other.NSeconds);
        }

        // Override this method to get better performance and use comparison either with Intersect or with generic EqualityCompairer
        public override int GetHashCode()
        {
            return NSeconds.GetHashCode();
        }

        // WaveformStreamCondition equals implementation
        public override bool Equals(WaveformStreamCondition other)
        {
            StreamFirstNSeconds streamFirstNSeconds = other as StreamFirstNSeconds;

            if (streamFirstNSeconds == null)
            {
                return false;
            }

            return Equals(streamFirstNSeconds);
        }

        /// <summary>
        /// The number of seconds
        /// </summary>
        private double nSeconds;
    }

    /// <summary>
    /// Base class for watch conditions that come into play when watching waveform data
    /// </summary>
    [Serializable]
    public abstract class WaveformStreamCondition : IEquatable<WaveformStreamCondition>
    {
        // Override this method to get better performance and use comparison either with Intersect or with generic EqualityCompairer
        public abstract override int GetHashCode();

        // WaveformStreamCondition equals
        public abstract bool Equals(WaveformStreamCondition other);
    }
}
