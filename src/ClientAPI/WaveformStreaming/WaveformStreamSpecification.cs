using System;
using System.Collections.Generic;

namespace NationalInstruments.VeriStand.ClientAPI.WaveformStreaming
{
    /// <summary>
    /// Serializable data structure that provides a specification for streaming waveform data associated with an alias.
    /// </summary>
    [Serializable]
    public class WaveformStreamSpecification : IEquatable<WaveformStreamSpecification>
    {
        /// <overloads>
        /// <summary>Initializes a new instance of the WaveformStreamSpecification class.</summary>
        /// </overloads>
        /// <param name="waveformPath">The VeriStand alias to start the stream with.</param>
        public WaveformStreamSpecification(String waveformPath)
        {
            // Goes through the setter, so a null or empty path throws. The spec starts with
            // StreamAllData, the acquisition-rate flag false, and a custom rate of 10000.0.
            WaveformPath = waveformPath;
            StreamCondition = new StreamAllData();
        }

        /// <summary>
        /// The VeriStand alias for the waveform you want to stream.
        /// </summary>
        /// <example>
        /// <code>stream = "Aliases/myWaveform";</code>
        /// </example>
        public String WaveformPath
        {
            get
            {
                return waveformPath;
            }
            set
            {
                // Only null and empty are refused; a path of spaces is accepted.
                if (String.IsNullOrEmpty(value))
                {
                    throw new ArgumentException(Properties.Resources.WaveformPathEmptyOrNull);
                }
                waveformPath = value;
            }
        }

       
        /// <summary>
        /// True if streaming through UDP at the acquisition rate. Otherwise False.
        /// </summary>
        public Boolean StreamDataAtAcquisionRate
        {
            get
            {
                return streamDataAtAcquisitionRate;
            }
            set
            {
                streamDataAtAcquisitionRate = value;
            }
        }

        /// <summary>
        /// The rate at which to stream, if not not streaming at the acquisition rate.
        /// </summary>
        public double CustomRate
        {
            get
            {
                return customRate;
            }
            set
            {
                // NaN fails this test and is rejected. Positive infinity is accepted and counts as
                // full speed in Equals and GetHashCode.
                if(value > 0.0)
                {
                    customRate = value;
                }
                else
                {
                    throw new ArgumentOutOfRangeException(Properties.Resources.InvalidStreamingRate);
                }
            }
        }

        /// <summary>
        /// Watch type specification for the stream.
        /// </summary>
        /// <example>
        /// <code>stream.WatchType = new StreamAllData();</code>
        /// </example>
        public NationalInstruments.VeriStand.ClientAPI.WaveformStreaming.WaveformStreamCondition StreamCondition
        {
            get
            {
                return streamCondition;
            }
            set
            {
                // Refusing null keeps StreamCondition.Equals and GetHashCode in the equality code
                // from failing.
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                streamCondition = value;
            }
        }
        
        #region Equality Comparer Object
        /// <summary>
        /// This class is used to provide compare functionality for WaveformStreamSpecifications that are stored in a collection
        /// when that collection needs to check for equivalence of two objects.  
        /// </summary>
        public class EqualityComparer : System.Collections.Generic.EqualityComparer<WaveformStreamSpecification>
        {
            /// <summary>
            /// Creates a comparison between two WaveformStreamSpecifications
            /// </summary>
            /// <param name="x">one spec</param>
            /// <param name="y">another spec</param>
            /// <returns>whether the specs are equivalent (true) or not (false)</returns>
            public override bool Equals(WaveformStreamSpecification x, WaveformStreamSpecification y)
            {
                // A dictionary never passes a null key, so x is not null when called from the
                // subscriber tables.
                return x.Equals(y);
            }

            /// <summary>
            /// Creates a hash code between two objects.
            /// </summary>
            /// <param name="obj">object to get hash code for</param>
            /// <returns>the hash code</returns>
            public override int GetHashCode(WaveformStreamSpecification obj)
            {
                return obj.GetHashCode();
            }
        }

        /// <summary>
        /// The checking for equality between two specifications.
        /// </summary>
        /// <param name="other">The specification to compare to</param>
        /// <returns>True if the two objects are equivalent, false otherwise</returns>
        public bool Equals(WaveformStreamSpecification other)
        {
            //trivial case
            if (other == null)
                return false;

            //check for infinites
            bool thisAtFullSpeed = StreamDataAtAcquisionRate || Double.IsPositiveInfinity(customRate);
            // The acquisition-rate flag and an infinite custom rate mean the same thing. For
            // example, flag true with rate 500 equals flag false with rate infinity, given the
            // same path and condition.
            bool otherAtFullSpeed = other.StreamDataAtAcquisionRate || Double.IsPositiveInfinity(other.customRate);

            if(thisAtFullSpeed || otherAtFullSpeed)
            {
                // When either spec is at full speed, both must be, and CustomRate is ignored.
                return (thisAtFullSpeed && otherAtFullSpeed) && WaveformPath == other.WaveformPath && StreamCondition.Equals(other.StreamCondition); 
            }
            else
            {
                // The rates are compared exactly, and the path comparison is case-sensitive.
                return (CustomRate == other.CustomRate) && WaveformPath == other.WaveformPath
                    && StreamCondition.Equals(other.StreamCondition); 
            }
        }

        /// <summary>
        /// The hash function for this specificaiton
        /// </summary>
        /// <returns>The hash code for this specification</returns>
        public override int GetHashCode()
        {
            // Must leave CustomRate out of the full-speed branch to stay consistent with Equals.
            // Otherwise the two equal specs in the example above would hash differently and be
            // missed as keys. Changing a spec or its condition after registering it changes its
            // hash, so the subscriber tables no longer find it.
            if (StreamDataAtAcquisionRate || Double.IsPositiveInfinity(CustomRate))
            {
                return WaveformPath.GetHashCode() ^ StreamCondition.GetHashCode();
            }
            else
            {
                return CustomRate.GetHashCode() ^ WaveformPath.GetHashCode() ^ StreamCondition.GetHashCode();
            }
        }
       
        #endregion

        /// <summary>
        /// The equality function on the base class.
        /// </summary>
        /// <param name="obj">The specification to compare to</param>
        /// <returns>True if equal, false otherwise</returns>
        public override bool Equals(object obj)
        {
            WaveformStreamSpecification waveformStreamSpecification = obj as WaveformStreamSpecification;

            if (waveformStreamSpecification == null)
            {
                return false;
            }

            return Equals(waveformStreamSpecification);
        }

        /// <summary>
        /// The path to the waveform being streamed
        /// </summary>
        private String waveformPath;

        /// <summary>
        /// Whether or not to stream data at the acquisition rate
        /// </summary>
        private Boolean streamDataAtAcquisitionRate;

        /// <summary>
        /// The watch condition for the stream
        /// </summary>
        private WaveformStreamCondition streamCondition;

        /// <summary>
        /// The rate at which to stream, if streamDataAtAcquisitionRate is false
        /// </summary>
        private double customRate = 10000.0;

    }


}
