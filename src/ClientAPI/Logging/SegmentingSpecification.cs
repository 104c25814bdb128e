using System;

namespace NationalInstruments.VeriStand.ClientAPI.Logging
{
    /// <summary>
    /// Contains the parameters that must be specified to describe a generic style of segmenting.  When specifying a log file configuration for logging,
    /// instead of explicitly using a SegmentingSpecification, use the derived types FootprintSegmentingSpecification, TimeSegmentingSpecification,
    /// and SingleFileSegmentingSpecification.
    /// </summary>
    [Serializable]
    public class SegmentingSpecification
    {
        private int maxInstances;

        /// <summary>
        /// Constructs a SegmentingSpecification
        /// </summary>
        /// <param name="maxInstances">The maximum number of log files to create before ceasing logging operations.</param>
        public SegmentingSpecification(int maxInstances)
        {
            // The parameterless constructor chains here with -1, so a negative count is a normal
            // input. MaxInstances keeps whatever integer it is given, with no range check.
            MaxInstances = maxInstances;
        }

        /// <summary>
        /// Constructs a SegmentingSpecification
        /// </summary>
        public SegmentingSpecification() : this(-1) { }

        /// <summary>
        /// Gets or sets the maximum number of log files to create before ceasing logging operations.
        /// </summary>
        public int MaxInstances
        {
            get
            {
                return maxInstances;
            }

            set
            {
                maxInstances = value;
            }
        }
    }
}
