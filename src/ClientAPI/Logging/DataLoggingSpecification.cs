using System;
using NationalInstruments.VeriStand.ClientAPI.Properties;

namespace NationalInstruments.VeriStand.ClientAPI.Logging
{
    /// <summary>
    /// Serialized with BinaryFormatter for the gateway, so the private fields and their names form
    /// the transferred data. Renaming or retyping a field changes what
    /// GetDataLoggingSessionSpecification can read back. Every type a field refers to must also
    /// pass SpecificationBinder.
    /// </summary>
    [Serializable]
    public class DataLoggingSpecification
    {
        private LogFile logFile;

        private Trigger startTrigger;

        private double preTriggerDuration;

        /// <summary>
        /// Backs both Retriggerable and RetriggerCount. -1 means unlimited, 0 means no retrigger,
        /// and a positive value is the number of restarts allowed.
        /// </summary>
        private long retriggerCount;

        private Trigger stopTrigger;

        private double postTriggerDuration;

        private SegmentingSpecification segmentingSpecification;

        private bool segmentFileOnTrigger;

        private double customRate;

        private bool logDataAtTargetRate;

        private int minimumBufferSize;

        private bool setLogFilesReadOnlyOnClose;

        private bool logDataAgainstAbsoluteTimeBase;

        private bool stopLogOnDataLoss;

        private bool createTemporaryLogFiles;

        /// <summary>Fully specified DataLoggingSpecification constructor</summary>
        /// <param name = "logFile">Definition of log file.</param>
        /// <param name = "startTrigger">Definition of the log start event.</param>
        /// <param name = "preTriggerDuration">Number of seconds to capture before the start trigger.</param>
        /// <param name = "retriggerable">Whether the logging process can be restarted.</param>
        /// <param name = "stopTrigger">Definition of the log stop event.</param>
        /// <param name = "postTriggerDuration">Seconds of grace time after the download condition is met.</param>
        /// <param name = "segmentingSpecification">Specifies the time or log condition for segmenting.</param>
        /// <param name = "segmentFileOnTrigger">Segmentation or creation of new files.</param>
        /// <param name = "logDataAtTargetRate">Logs data at the deployed system model rate.</param>
        /// <param name = "customRate">The number of samples in a second to be logged.</param>
        /// <param name = "minimumBufferSize">The number of samples retreived from the logging engine.</param>
        public DataLoggingSpecification(
            LogFile logFile,
            Trigger startTrigger,
            double preTriggerDuration,
            bool retriggerable,
            Trigger stopTrigger,
            double postTriggerDuration,
            SegmentingSpecification segmentingSpecification,
            bool segmentFileOnTrigger,
            bool logDataAtTargetRate,
            double customRate,
            int minimumBufferSize)
        {
            // Values go through the property setters. A null log file, trigger or segmenting
            // specification, a CustomRate not above zero, or a MinimumBufferSize below 1 therefore
            // throws from the constructor.
            this.LogFile = logFile;
            this.StartTrigger = startTrigger;
            this.PreTriggerDuration = preTriggerDuration;
            this.Retriggerable = retriggerable;
            this.StopTrigger = stopTrigger;
            this.PostTriggerDuration = postTriggerDuration;
            this.SegmentingSpecification = segmentingSpecification;
            this.SegmentFileOnTrigger = segmentFileOnTrigger;
            this.LogDataAtTargetRate = logDataAtTargetRate;
            this.CustomRate = customRate;
            this.MinimumBufferSize = minimumBufferSize;
            // These four options are not constructor parameters. Every constructor starts them at
            // the same values, and StopLogOnDataLoss is the only one set to true.
            this.setLogFilesReadOnlyOnClose = false;
            this.logDataAgainstAbsoluteTimeBase = false;
            this.stopLogOnDataLoss = true;
            this.createTemporaryLogFiles = false;
        }

        /// <summary>Fully specified DataLoggingSpecification constructor</summary>
        /// <param name = "logFile">Definition of log file.</param>
        /// <param name = "startTrigger">Definition of the log start event.</param>
        /// <param name = "preTriggerDuration">Number of seconds to capture before the start trigger.</param>
        /// <param name = "retriggerCount">
        ///   <para>
        /// The number of times logging can be restarted. -1 indicates unlimited retriggerability.
        /// </para>
        /// </param>
        /// <param name = "stopTrigger">Definition of the log stop event.</param>
        /// <param name = "postTriggerDuration">Seconds of grace time after the download condition is met.</param>
        /// <param name = "segmentingSpecification">Specifies the time or log condition for segmenting.</param>
        /// <param name = "segmentFileOnTrigger">Segmentation or creation of new files.</param>
        /// <param name = "logDataAtTargetRate">Logs data at the deployed system model rate.</param>
        /// <param name = "customRate">The number of samples in a second to be logged.</param>
        /// <param name = "minimumBufferSize">The number of samples retreived from the logging engine.</param>
        public DataLoggingSpecification(
            LogFile logFile,
            Trigger startTrigger,
            double preTriggerDuration,
            long retriggerCount,
            Trigger stopTrigger,
            double postTriggerDuration,
            SegmentingSpecification segmentingSpecification,
            bool segmentFileOnTrigger,
            bool logDataAtTargetRate,
            double customRate,
            int minimumBufferSize)
        {
            this.LogFile = logFile;
            this.StartTrigger = startTrigger;
            this.PreTriggerDuration = preTriggerDuration;
            // Same as the other overload, except that the count is stored as given instead of
            // being mapped from a flag.
            this.RetriggerCount = retriggerCount;
            this.StopTrigger = stopTrigger;
            this.PostTriggerDuration = postTriggerDuration;
            this.SegmentingSpecification = segmentingSpecification;
            this.SegmentFileOnTrigger = segmentFileOnTrigger;
            this.LogDataAtTargetRate = logDataAtTargetRate;
            this.CustomRate = customRate;
            this.MinimumBufferSize = minimumBufferSize;
            this.setLogFilesReadOnlyOnClose = false;
            this.logDataAgainstAbsoluteTimeBase = false;
            this.stopLogOnDataLoss = true;
            this.createTemporaryLogFiles = false;
        }

        /// <summary>
        ///   <para>
        /// DataLoggingSpecification constructor that sets all of its data to default values except for
        /// the logFile.
        /// </para>
        /// </summary>
        /// <param name = "logFile">Definition of log file.</param>
        public DataLoggingSpecification(LogFile logFile)
        {
            this.LogFile = logFile;
            // Logging follows the target rate by default. CustomRate is still set to 100 so the
            // field never holds the zero it would otherwise default to, a value the setter
            // rejects.
            this.LogDataAtTargetRate = true;
            this.StartTrigger = new DefaultTrigger(true);
            this.PreTriggerDuration = 0.0;
            this.Retriggerable = false;
            this.StopTrigger = new DefaultTrigger(false);
            this.PostTriggerDuration = 0.0;
            this.SegmentingSpecification = new SegmentingSpecification();
            this.SegmentFileOnTrigger = false;
            // The default buffer is 1024 samples.
            this.MinimumBufferSize = 1024;
            this.CustomRate = 100.0;
            this.setLogFilesReadOnlyOnClose = false;
            this.logDataAgainstAbsoluteTimeBase = false;
            this.stopLogOnDataLoss = true;
            this.createTemporaryLogFiles = false;
        }

        /// <summary>The log file configuration.</summary>
        /// <value>The log file configuration.</value>
        /// <returns>The log file configuration.</returns>
        public LogFile LogFile
        {
            get
            {
                return this.logFile;
            }

            set
            {
                // Null is rejected here, and the same holds for StartTrigger, StopTrigger and
                // SegmentingSpecification. These ArgumentNullExceptions carry no parameter name.
                if (value == null)
                {
                    throw new ArgumentNullException();
                }

                this.logFile = value;
            }
        }

        /// <summary>The log start event.</summary>
        /// <value>The log start event.</value>
        /// <returns>The log start event.</returns>
        public Trigger StartTrigger
        {
            get
            {
                return this.startTrigger;
            }

            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException();
                }

                this.startTrigger = value;
            }
        }

        /// <summary>The number of seconds to capture before the start trigger.</summary>
        /// <value>The number of seconds to capture before the start trigger.</value>
        /// <returns>The number of seconds to capture before the start trigger.</returns>
        public double PreTriggerDuration
        {
            get
            {
                return this.preTriggerDuration;
            }

            set
            {
                // No range check is applied; any double, including negative values and NaN, is
                // stored as given. PostTriggerDuration behaves the same way.
                this.preTriggerDuration = value;
            }
        }

        /// <summary>Indicates whether the logging process can be restarted.</summary>
        /// <value>Whether the logging process can be restarted</value>
        /// <returns>Whether the logging process can be restarted.</returns>
        public bool Retriggerable
        {
            get
            {
                // Any nonzero count reads as retriggerable, including -1 and a finite limit such
                // as 3.
                return this.retriggerCount != 0;
            }

            set
            {
                // Setting true replaces a finite limit with -1. For example, RetriggerCount = 3
                // followed by Retriggerable = true leaves RetriggerCount at -1. Setting false
                // gives 0.
                this.retriggerCount = value ? -1 : 0;
            }
        }

        /// <summary>The number of times logging can be restarted.</summary>
        /// <value>The number of times logging can be restarted.</value>
        /// <returns>The number of times logging can be restarted.</returns>
        public long RetriggerCount
        {
            get
            {
                return this.retriggerCount;
            }

            set
            {
                // No range check is applied, so values below -1 are stored as given.
                this.retriggerCount = value;
            }
        }

        /// <summary>The log stop event.</summary>
        /// <value>The log stop event.</value>
        /// <returns>The log stop event.</returns>
        public Trigger StopTrigger
        {
            get
            {
                return this.stopTrigger;
            }

            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException();
                }

                this.stopTrigger = value;
            }
        }

        /// <summary>
        /// Grace time to capture data after the stop trigger condition has been met, in seconds.
        /// </summary>
        /// <value>The post-trigger duration.</value>
        /// <returns>The post-trigger duration.</returns>
        public double PostTriggerDuration
        {
            get
            {
                return this.postTriggerDuration;
            }

            set
            {
                this.postTriggerDuration = value;
            }
        }

        /// <summary>The specification of log file segmentation by time or log condition.</summary>
        /// <value>The specification of log file segmentation by time or log condition.</value>
        /// <returns>The specification of log file segmentation by time or log condition.</returns>
        public SegmentingSpecification SegmentingSpecification
        {
            get
            {
                return this.segmentingSpecification;
            }

            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException();
                }

                this.segmentingSpecification = value;
            }
        }

        /// <summary>
        ///   <para>
        /// Specify whether a trigger should segment the file (true) or create a new file (false).
        /// </para>
        /// </summary>
        /// <value>Segmentation/creation of new files.</value>
        /// <returns>Segmentation/creation of new files.</returns>
        public bool SegmentFileOnTrigger
        {
            get
            {
                return this.segmentFileOnTrigger;
            }

            set
            {
                this.segmentFileOnTrigger = value;
            }
        }

        /// <summary>
        /// Specify whether to log at the same rate as the deployed system model (true), or to set a custom rate (false).
        /// </summary>
        /// <value>Logs at the deployed system model rate.</value>
        /// <returns>Logs at the deployed system model rate.</returns>
        public bool LogDataAtTargetRate
        {
            get
            {
                return this.logDataAtTargetRate;
            }

            set
            {
                this.logDataAtTargetRate = value;
            }
        }

        /// <summary>Set the custom logging rate in samples/second.</summary>
        /// <value>The custom logging rate in samples/second.</value>
        /// <returns>The custom logging rate in samples/second.</returns>
        public double CustomRate
        {
            get
            {
                return this.customRate;
            }

            set
            {
                // Written as !(value > 0.0) so that NaN is rejected along with zero and negative
                // rates. Positive infinity passes.
                if (!(value > 0.0))
                {
                    throw new ArgumentOutOfRangeException(Resources.InvalidLoggingRate);
                }

                this.customRate = value;
            }
        }

        /// <summary>The number of samples to retrieve from the logging engine.</summary>
        /// <value>The number of samples to retrieve from the logging engine.</value>
        /// <returns>The number of samples to retrieve from the logging engine.</returns>
        public int MinimumBufferSize
        {
            get
            {
                return this.minimumBufferSize;
            }

            set
            {
                // Must be at least 1.
                if (value <= 0)
                {
                    throw new ArgumentOutOfRangeException(Resources.InvalidLogBufferSize);
                }

                this.minimumBufferSize = value;
            }
        }

        /// <summary>Value that indicates whether to set the log file as read-only.</summary>
        /// <value>Value that indicates whether to set the log file as read-only.</value>
        /// <returns>Value that indicates whether to set the log file as read-only.</returns>
        public bool SetLogFilesReadOnlyOnClose
        {
            get
            {
                return this.setLogFilesReadOnlyOnClose;
            }

            set
            {
                this.setLogFilesReadOnlyOnClose = value;
            }
        }

        /// <summary>Value that indicates whether to Log Data againts Absolute time base.</summary>
        /// <value>Value that indicates whether to Log Data againts Absolute time base.</value>
        /// <returns>Value that indicates whether to Log Data againts Absolute time base.</returns>
        public bool LogDataAgainstAbsoluteTimeBase
        {
            get
            {
                return this.logDataAgainstAbsoluteTimeBase;
            }

            set
            {
                this.logDataAgainstAbsoluteTimeBase = value;
            }
        }

        /// <summary>Value that indicates whether to stop logging if data is lost.</summary>
        /// <value>Value that indicates whether to stop logging if data is lost</value>
        /// <returns>Value that indicates whether to stop logging if data is lost</returns>
        public bool StopLogOnDataLoss
        {
            get
            {
                return this.stopLogOnDataLoss;
            }

            set
            {
                this.stopLogOnDataLoss = value;
            }
        }

        /// <summary>Value that indicates whether to create Temporary log files.</summary>
        /// <value>Value that indicates whether to create Temporary log files.</value>
        /// <returns>Value that indicates whether to create Temporary log files.</returns>
        public bool CreateTemporaryLogFiles
        {
            get
            {
                return this.createTemporaryLogFiles;
            }

            set
            {
                this.createTemporaryLogFiles = value;
            }
        }
    }
}
