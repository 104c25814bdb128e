#if !VetinariRestricted
using NationalInstruments.VeriStand.ClientAPI.Logging;
using System;
using System.Collections.Generic;

namespace NationalInstruments.VeriStand.ClientAPI.Logging
{
    /// <summary>
    /// Represents a file that stores data in either tab- or comma-delimited text format.
    /// </summary>
    [Serializable]
    public class TextLogFile : LogFile
    {
        private Delimiter delimiter;
        private uint decimalPlaces;
        private List<TextLogChannel> channels;
        private string headerText;

        /// <summary>
        /// Constructs a new TextLogFile configuration object using the specified base path and  delimiter.
        /// </summary>
        /// <param name="baseFilePath">The base path for the log file, including the extension.  Note that any additional
        /// timestamps or sequence numbers will be inserted before the extension.  Therefore, it is necessary to specify
        /// an extension in order to ensure that the log file is created in the desired directory with the desired name.</param>
        /// <param name="fileConflictOperation">Determines what will happen if the specified file already exists at the
        /// specified path.</param>
        /// <param name="delimiter">Either a tab or comma character, which will be used when logging to a text file.</param>
        /// <param name="decimalPlaces">Determines the number of digits following the decimal point that will be included in the text file.</param>
        public TextLogFile(string baseFilePath, FileConflictOperation fileConflictOperation, Delimiter delimiter, uint decimalPlaces)
            : base(baseFilePath, fileConflictOperation)
        {
            Delimiter = delimiter;
            DecimalPlaces = decimalPlaces;
            channels = new List<TextLogChannel>();
            HeaderText = String.Empty;
        }

        /// <summary>
        /// Gets or sets the Delimiter.
        /// </summary>
        public Delimiter Delimiter
        {
            get
            {
                return delimiter;
            }
            set
            {
                delimiter = value;
            }
        }

        /// <summary>
        /// Gets or sets the decimal places.  The value indicates the number of digits following the decimal point
        /// that will be included in the text file.
        /// </summary>
        public uint DecimalPlaces
        {
            get
            {
                return decimalPlaces;
            }
            set
            {
                decimalPlaces = value;
            }
        }

        /// <summary>
        /// Gets an array of <seealso cref="TextLogChannel"/> objects describing the channels that will be logged to the file.
        /// </summary>
        public TextLogChannel[] Channels
        {
            get
            {
                return channels.ToArray();
            }
        }

        /// <summary>
        /// Gets or sets a string of text that should be written to the beginning of the text file.  The text should not
        /// contain a trailing new line - this will automatically be added into the text file.
        /// </summary>
        public string HeaderText
        {
            get
            {
                return headerText;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                headerText = value;
            }
        }

        /// <summary>
        /// Adds a channel that will be written to the log file.
        /// </summary>
        /// <param name="channel">TextLogChannel object representing the desired VeriStand channel.</param>
        public void AddChannel(TextLogChannel channel)
        {
            if (channel == null)
                throw new ArgumentNullException("channel");

            channels.Add(channel);
        }

        /// <summary>
        /// Adds a channel that will be written to the log file.
        /// </summary>
        /// <param name="name">Name of the column header for the VeriStand channel in the text file.</param>
        /// <param name="channelPath">The full path of the VeriStand channel that will be logged to the text file.</param>
        /// <returns>The newly added TextLogChannel object.</returns>
        public TextLogChannel AddChannel(string name, string channelPath, bool includeChannelUnitsInName)
        {
            TextLogChannel channel = new TextLogChannel(name, channelPath, includeChannelUnitsInName);
            AddChannel(channel);
            return channel;
        }
    }

}
#endif
