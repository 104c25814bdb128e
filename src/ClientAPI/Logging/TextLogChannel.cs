using System;
using NationalInstruments.VeriStand.ClientAPI.Properties;

namespace NationalInstruments.VeriStand.ClientAPI.Logging
{
    /// <summary>
    /// The class is marked serializable like the other logging configuration types, so its fields
    /// must stay serializable.
    /// </summary>
    [Serializable]
    public class TextLogChannel
    {
        private string channelPath;
        private string name;
        private bool includeChannelUnitsInName;

        /// <summary>
        /// Each argument goes through its setter, so a null or empty name or path throws
        /// ArgumentException during construction.
        /// </summary>
        public TextLogChannel(string name, string channelPath, bool includeChannelUnitsInName)
        {
            Name = name;
            ChannelPath = channelPath;
            IncludeChannelUnitsInName = includeChannelUnitsInName;
        }

        /// <summary>
        /// Gets or sets the name of the text log channel.
        /// </summary>
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                // Null and empty names are both rejected, so every text log channel has a
                // non-empty column name.
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentException(Resources.ChannelNameNullOrEmpty);

                name = value;
            }
        }

        /// <summary>
        /// Gets or sets the full path to the VeriStand channel that will be written to the log file
        /// using this object.
        /// </summary>
        public string ChannelPath
        {
            get
            {
                return channelPath;
            }
            set
            {
                // The path rule is the same as for TdmsChannel.ChannelPath: null and empty throw.
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentException(Resources.ChannelPathEmptyOrNull);

                channelPath = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether or not to include the channel unit
        /// in the column header.  
        /// </summary>
        public bool IncludeChannelUnitsInName
        {
            get
            {
                return includeChannelUnitsInName;
            }
            set
            {
                includeChannelUnitsInName = value;
            }
        }
    }

}
