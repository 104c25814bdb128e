using System;
using NationalInstruments.VeriStand.ClientAPI.Properties;

namespace NationalInstruments.VeriStand.ClientAPI.Logging
{
    /// <summary>
    /// Contains the parameters that must be specified to describe a footprint style of segmenting.
    /// </summary>
    [Serializable]
    public class FootprintSegmentingSpecification : SegmentingSpecification
    {
        /// <summary>
        /// Size and SizeCheckPeriod are stored exactly as given. Nothing rejects zero for either
        /// one, unlike TimeSegmentingSpecification.TimeLimit, which rejects negative values.
        /// </summary>
        private UInt64 size;
        private UInt32 sizeCheckPeriod;
        /// <summary>
        /// Constructs a FootprintSegmentingSpecification.
        /// </summary>
        /// <param name="maxInstances">The maximum number of log files to create before ceasing logging operations.</param>
        /// <param name="size">The number of bytes to write to each log file before beginning a new log file.</param>
        /// <param name="sizeCheckPeriod">The period, in ms, that the current log file is checked to determine if its size
        /// matches or exceeds the number of data bytes specifed by the Size property.</param>
        public FootprintSegmentingSpecification(int maxInstances, UInt64 size, UInt32 sizeCheckPeriod)
            : base(maxInstances)
        {
            // Both values go through the property setters. Neither setter validates, so the
            // constructor accepts any UInt64 size and any UInt32 period, including 0.
            Size = size;
            SizeCheckPeriod = sizeCheckPeriod;
        }

        /// <summary>
        /// Gets or sets the minimum size of a log file, in bytes.
        /// </summary>
        public UInt64 Size
        {
            get
            {
                return size;
            }

            set
            {
                size = value;
            }
        }


        /// <summary>
        /// Gets or sets the period, in milliseconds, that the size of the current log file is checked.
        /// </summary>
        public UInt32 SizeCheckPeriod
        {
            get
            {
                return sizeCheckPeriod;
            }

            set
            {
                sizeCheckPeriod = value;
            }
        }
    }

}
