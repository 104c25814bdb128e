using System;
using NationalInstruments.VeriStand.ClientAPI.Properties;

namespace NationalInstruments.VeriStand.ClientAPI.Logging
{
    /// <summary>
    /// Contains the parameters that must be specified to describe a time style of segmenting.
    /// </summary>
    [Serializable]
    public class TimeSegmentingSpecification : SegmentingSpecification
    {
        private double timeLimit;

        /// <summary>
        /// Constructs a TimeSegmentingSpecification.
        /// </summary>
        /// <param name="maxInstances">The maximum number of log files to create before ceasing logging operations.</param>
        /// <param name="timeLimit">The number of seconds to write to each log file before beginning a new log file.</param>
        public TimeSegmentingSpecification(int maxInstances, double timeLimit)
            : base(maxInstances)
        {
            // The value goes through the setter, so the constructor also rejects a negative time
            // limit.
            TimeLimit = timeLimit;
        }

        /// <summary>
        /// Gets or sets the maximum amount of time for each log file, in seconds.
        /// </summary>
        public double TimeLimit
        {
            get
            {
                return timeLimit;
            }

            set
            {
                // Zero is accepted. NaN also passes, because any comparison with NaN is false.
                if (value < 0.0)
                    throw new ArgumentException(Resources.NegativeLogTimeLimit);

                timeLimit = value;
            }
        }
    }
}
