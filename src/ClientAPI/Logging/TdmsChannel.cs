using NationalInstruments.VeriStand.ClientAPI.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NationalInstruments.VeriStand.ClientAPI.Logging
{
    /// <summary>
    /// Represents a channel that will be written to a TDMS file.  Any desired TDMS properties
    /// can be written to this channel as well.
    /// </summary>
    [Serializable]
    public class TdmsChannel
    {
        private string description;
        private string name;
        private Dictionary<string, TdmsProperty> properties;
        private string channelPath;

        /// <summary>
        /// Constructs a new TdmsChannel object with the specified name and properties
        /// </summary>
        /// <param name="name">The name of the TDMS channel</param>
        /// <param name="channelPath">The full path to a VeriStand channel that will be written to this TDMS channel</param>
        public TdmsChannel(string name, string channelPath)
        {
            // Name and ChannelPath go through their setters, so a null or empty argument throws
            // ArgumentException before the properties dictionary exists.
            Name = name;
            ChannelPath = channelPath;
            // Description starts as String.Empty rather than null, because its setter throws on
            // null. Readers of Description therefore never see null.
            Description = string.Empty;

            properties = new Dictionary<string, TdmsProperty>();
        }

        /// <summary>
        /// Gets or sets the name of the TDMS Channel.
        /// </summary>
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                // Null and empty are both rejected. Every channel name can then serve as a key in
                // TdmsChannelGroup's channel dictionary.
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentException(Resources.ChannelNameNullOrEmpty);

                name = value;
            }
        }

        /// <summary>
        /// Gets or sets the full path to the VeriStand channel that will be written to the TDMS file
        /// using this TdmsChannel object.
        /// </summary>
        public string ChannelPath
        {
            get
            {
                return channelPath;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentException(Resources.ChannelPathEmptyOrNull);
                
                channelPath = value;
            }
        }
        
        /// <summary>
        /// Gets or sets a user-specified description for the TDMS channel.
        /// </summary>
        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                // Empty is allowed here; only null throws. The other string properties reject
                // empty as well.
                if (value == null)
                    throw new ArgumentNullException();

                description = value;
            }
        }

        /// <summary>
        /// Adds a property to the TDMS channel.
        /// </summary>
        /// <param name="tdmsProperty">The TdmsProperty to add.  If a TdmsProperty object with the
        /// same name already exists, that object will be overwritten</param>
        public void AddProperty(TdmsProperty tdmsProperty)
        {
            // The indexer assignment replaces an existing entry with the same name instead of
            // throwing. The key is the property's Name, which TdmsProperty guarantees is
            // non-empty.
            properties[tdmsProperty.Name] = tdmsProperty;
        }

        /// <summary>
        /// Adds a new property to the TDMS channel.
        /// </summary>
        /// <param name="name">The name of the TdmsProperty to add.  If a TdmsProperty object with the
        /// same name already exists, that object will be overwritten</param>
        /// <param name="dataType">The data type of the value assigned to the TdmsProperty</param>
        /// <param name="value">The value of the TdmsProperty</param>
        /// <returns>The newly added TdmsProperty object.</returns>
        public TdmsProperty AddProperty(string name, TdmsPropertyDataType dataType, object value)
        {
            // The TdmsProperty constructor checks the name and the value's type first. A bad
            // argument throws before this channel's dictionary is touched.
            TdmsProperty property = new TdmsProperty(name, dataType, value);
            AddProperty(property);
            return property;
        }

        /// <summary>
        /// Returns the names of all properties that are defined for the TDMS channel.
        /// </summary>
        /// <returns>An array of all TdmsProperty names defined for this TDMS channel.</returns>
        public string[] GetPropertyNames()
        {
            // The keys are copied into a fresh array, so callers can change it without affecting
            // the channel. Dictionary key order is not guaranteed to follow insertion order.
            string[] propertyNames = new string[properties.Count];
            properties.Keys.CopyTo(propertyNames, 0);

            return propertyNames;
        }

        /// <summary>
        /// Returns a TdmsProperty object for the specified name, or null if the TdmsProperty
        /// object does not exist.
        /// </summary>
        /// <param name="name">The name of the TdmsProperty</param>
        /// <returns>The TdmsProperty object with the specified name, or null if it was not found.</returns>
        public TdmsProperty GetProperty(string name)
        {
            // A missing name returns null instead of throwing KeyNotFoundException. A null name
            // still throws ArgumentNullException from ContainsKey.
            if (properties.ContainsKey(name))
                return properties[name];

            return null;
        }
    }

    /// <summary>
    /// Represents a channel group that will be written to a TDMS file.  A channel group
    /// can contain multiple TdmsChannel objects.  Channel group properties and channels in a 
    /// group can be configured independently of a TdmsLogFile.
    /// </summary>
    [Serializable]
    public class TdmsChannelGroup
    {
        private TimeChannelOptions timeChannelOptions;
        private string timeChannelName;

        private string name;
        private string description;
        private Dictionary<string, TdmsChannel> channels;
        private List<string> channelOrder;
        private Dictionary<string, TdmsProperty> properties;

        /// <summary>
        /// Constructs a TdmsChannelGroup object with the specified name.
        /// </summary>
        /// <param name="name">Name of the TDMS channel group</param>
        public TdmsChannelGroup(string name)
        {
            // The group name is checked by the setter, so a null or empty name fails construction.
            Name = name;
            Description = String.Empty;

            // channels holds lookup by name, and channelOrder holds the insertion order. Both must
            // always contain the same names.
            channels = new Dictionary<string, TdmsChannel>();
            properties = new Dictionary<string, TdmsProperty>();
            channelOrder = new List<string>();
            timeChannelOptions = TimeChannelOptions.NoTimeChannel;
            // The default time channel name is used only when TimeChannelOptions is changed from
            // NoTimeChannel.
            timeChannelName = "Time";
        }

        /// <summary>
        /// Gets or sets the name of the TDMS Channel Group.
        /// </summary>
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentException(Resources.TdmsChannelGroupNameNullOrEmpty);

                name = value;
            }
        }

        /// <summary>
        /// Gets or sets a user-specified description for the TDMS channel group.
        /// </summary>
        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException();

                description = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating if this channel group should have an
        /// implicit time channel, an explicit time channel, or no time channel at all.
        /// </summary>
        public TimeChannelOptions TimeChannelOptions
        {
            get
            {
                return timeChannelOptions;
            }
            set
            {
                timeChannelOptions = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the time channel, if one exists.  The time channel is only used
        /// if the TimeChannelOptions is set to something other than NoTimeChannel.
        /// </summary>
        public string TimeChannelName
        {
            get
            {
                return timeChannelName;
            }
            set
            {
                // The same rule applies as for channel names: null and empty throw, so a time
                // channel always has a usable name.
                if (string.IsNullOrEmpty(value))
                    throw new ArgumentException(Resources.ChannelNameNullOrEmpty);

                timeChannelName = value;
            }
        }

        /// <summary>
        /// Adds a channel to the TDMS channel group.
        /// </summary>
        /// <param name="channel">The TdmsChannel to add.  If a TdmsChannel object with the
        /// same name already exists, this method will throw an exception</param>
        public void AddChannel(TdmsChannel channel)
        {
            // Duplicates are checked before either collection is written. A rejected add leaves
            // channels and channelOrder unchanged and still in step.
            if (channels.ContainsKey(channel.Name))
                throw new ArgumentException(Resources.TdmsDuplicateChannel, "channel");

            // The key is the channel's name at the time it is added. Renaming the TdmsChannel
            // afterwards does not re-key it, so GetChannel and GetChannelNames keep the old name.
            channels[channel.Name] = channel;
            // A Dictionary does not promise insertion order, so this list is what lets
            // GetChannelNames return names in the order they were added.
            channelOrder.Add(channel.Name);
        }

        /// <summary>
        /// Adds a new channel to the TDMS channel group.
        /// </summary>
        /// <param name="name">The name of the empty TdmsChannel to add.  If a TdmsChannel object with the
        /// same name already exists, this method will throw an exception</param>
        /// <param name="channelPath">The full path of the VeriStand channel that will be
        /// logged to the TDMS file</param>
        /// <returns>The newly added TdmsChannel object.</returns>
        public TdmsChannel AddChannel(string name, string channelPath)
        {
            TdmsChannel channel = new TdmsChannel(name, channelPath);
            AddChannel(channel);
            return channel;
        }

        /// <summary>
        /// Returns the names of all TdmsChannel objects that are defined in this TDMS channel group.
        /// The order is the SAME as the order in which the 
        /// channels were added to the group (FIFO order).
        /// </summary>
        /// <returns>An array of all TdmsChannel names defined in this TDMS channel group.</returns>
        public string[] GetChannelNames()
        {
            // ToArray returns a copy, so callers cannot reorder or remove entries from
            // channelOrder.
            return channelOrder.ToArray();
        }

        /// <summary>
        /// Returns a TdmsChannel object for the specified name.
        /// </summary>
        /// <param name="name">The name of the TdmsChannel</param>
        /// <returns>The TdmsChannel object with the specified name.  If the TDMS channel name is not found,
        /// this method returns null.</returns>
        public TdmsChannel GetChannel(string name)
        {
            // Lookup goes through the dictionary, not channelOrder. A missing name returns null,
            // and a null name throws from ContainsKey.
            if (channels.ContainsKey(name))
                return channels[name];

            return null;
        }

        /// <summary>
        /// Adds a property to the TDMS channel group.
        /// </summary>
        /// <param name="tdmsProperty">The TdmsProperty to add.  If a TdmsProperty object with the
        /// same name already exists, that object will be overwritten</param>
        public void AddProperty(TdmsProperty tdmsProperty)
        {
            // Group properties follow the same rule as channel properties: the same name silently
            // replaces the earlier property.
            properties[tdmsProperty.Name] = tdmsProperty;
        }

        /// <summary>
        /// Adds a new property to the TDMS channel group.
        /// </summary>
        /// <param name="name">The name of the TdmsProperty to add.  If a TdmsProperty object with the
        /// same name already exists, that object will be overwritten</param>
        /// <param name="dataType">The data type of the value assigned to the TdmsProperty</param>
        /// <param name="value">The value of the TdmsProperty</param>
        /// <returns>The newly added TdmsProperty object.</returns>
        public TdmsProperty AddProperty(string name, TdmsPropertyDataType dataType, object value)
        {
            TdmsProperty property = new TdmsProperty(name, dataType, value);
            AddProperty(property);
            return property;
        }

        /// <summary>
        /// Returns the names of all properties that are defined for this particular TDMS channel group.
        /// </summary>
        /// <returns>An array of all TdmsProperty names defined for this TDMS channel group.</returns>
        public string[] GetPropertyNames()
        {
            // This is a copy of the keys, in dictionary order, which may differ from the order the
            // properties were added.
            string[] propertyNames = new string[properties.Count];
            properties.Keys.CopyTo(propertyNames, 0);

            return propertyNames;
        }

        /// <summary>
        /// Gets the TdmsProperty object with the specified name, or
        /// null if the TdmsProperty object does not exist.
        /// </summary>
        /// <param name="name">The name of the TdmsProperty</param>
        /// <returns>The TdmsProperty object with the specified name, or null if it was not found.</returns>
        public TdmsProperty GetProperty(string name)
        {
            if (properties.ContainsKey(name))
                return properties[name];

            return null;
        }
    }

    /// <summary>
    /// Describes the configuration of a log file that is to be written in TDMS format.
    /// </summary>
    [Serializable]
    public class TdmsLogFile : LogFile
    {
        private string description;

        private Dictionary<string, TdmsChannelGroup> groups;
        private Dictionary<string, TdmsProperty> properties;
        private bool applyRootPropertiesToGroups;
        
        /// <summary>
        /// Constructs a new TdmsLogFile object with the specified path, file conflict options, and certain
        /// TDMS-specific options.
        /// </summary>
        /// <param name="baseFilePath">The base path for the TDMS log file, including the extension.  Note that any additional
        /// timestamps or sequence numbers will be inserted before the extension.  Therefore, it is necessary to specify
        /// an extension in order to ensure that the log file is created in the desired directory with the desired name.</param>
        /// <param name="fileConflictOperation">Determines what will happen if the specified file already exists at the
        /// specified path.</param>
        public TdmsLogFile(string baseFilePath, FileConflictOperation fileConflictOperation)
            : base(baseFilePath, fileConflictOperation)
        {
            // description is set directly to a non-null value, matching the null check in the
            // Description setter.
            description = String.Empty;
            groups = new System.Collections.Generic.Dictionary<string, TdmsChannelGroup>();
            properties = new System.Collections.Generic.Dictionary<string, TdmsProperty>();
            // Root properties are not copied into groups unless a caller turns this on.
            applyRootPropertiesToGroups = false;
        }
       
        /// <summary>
        /// Gets or sets a user-specified description for the TDMS file.
        /// </summary>
        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException();

                description = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether or not root file properties are to be automatically
        /// applied to each group in the TdmsLogFile upon starting a logging operation.
        /// </summary>
        public bool ApplyRootPropertiesToGroups
        {
            get 
            { 
                return applyRootPropertiesToGroups; 
            }
            set 
            { 
                applyRootPropertiesToGroups = value; 
            }
        }

        /// <summary>
        /// Adds a channel group to the TDMS file.
        /// </summary>
        /// <param name="group">The TdmsChannelGroup to add.  If a TdmsChannelGroup object with the
        /// same name already exists, that object will be overwritten</param>
        public void AddChannelGroup(TdmsChannelGroup group)
        {
            // Unlike TdmsChannelGroup.AddChannel, a duplicate name here silently replaces the
            // earlier group. The key is group.Name at the time of the call, so a later rename is
            // not reflected.
            groups[group.Name] = group;
        }

        /// <summary>
        /// Adds a new channel group to the TDMS file.
        /// </summary>
        /// <param name="name">The name of the TdmsChannelGroup to add.  If a TdmsChannelGroup object with the
        /// same name already exists, that object will be overwritten</param>
        /// <returns>The newly added TdmsChannelGroup object.</returns>
        public TdmsChannelGroup AddChannelGroup(string name)
        {
            // The TdmsChannelGroup constructor validates the name, so a null or empty name throws
            // before the file's groups change.
            TdmsChannelGroup group = new TdmsChannelGroup(name);
            AddChannelGroup(group);
            return group;
        }

        /// <summary>
        /// Returns the names of all TdmsChannelGroup objects that are defined for this particular TDMS file.
        /// </summary>
        /// <returns>An array of all TdmsChannelGroup names defined for this TDMS file.</returns>
        public string[] GetChannelGroupNames()
        {
            // There is no separate order list for groups, so the returned names follow dictionary
            // order, not insertion order.
            string[] groupNames = new string[groups.Count];
            groups.Keys.CopyTo(groupNames, 0);

            return groupNames;
        }

        /// <summary>
        /// Returns the TdmsChannelGroup object with the specified name.
        /// </summary>
        /// <param name="name">The name of the TdmsChannelGroup</param>
        /// <returns>The TdmsChannelGroup object with the specified name.  If the TDMS channel name is not found,
        /// this method returns null.</returns>
        public TdmsChannelGroup GetChannelGroup(string name)
        {
            // A missing group returns null, and a null name throws from ContainsKey.
            if (groups.ContainsKey(name))
                return groups[name];

            return null;
        }

        /// <summary>
        /// Returns the names of all properties that are defined for the TDMS file that will be created.
        /// </summary>
        /// <returns>An array of all TdmsProperty names defined for this TDMS file.</returns>
        public string[] GetPropertyNames()
        {
            string[] propertyNames = new string[properties.Count];
            properties.Keys.CopyTo(propertyNames, 0);

            return propertyNames;
        }

        /// <summary>
        /// Gets the TdmsProperty object with the specified name, or
        /// null if the TdmsProperty object does not exist.
        /// </summary>
        /// <param name="name">The name of the TdmsProperty</param>
        /// <returns>The TdmsProperty object with the specified name, or null if it was not found.</returns>
        public TdmsProperty GetProperty(string name)
        {
            // A missing property returns null, and a null name throws from ContainsKey.
            if (properties.ContainsKey(name))
                return properties[name];

            return null;
        }

        /// <summary>
        /// Adds a property to the TDMS file.
        /// </summary>
        /// <param name="tdmsProperty">The TdmsProperty to add.  If a TdmsProperty object with the
        /// same name already exists, that object will be overwritten</param>
        public void AddProperty(TdmsProperty tdmsProperty)
        {
            properties[tdmsProperty.Name] = tdmsProperty;
        }

        /// <summary>
        /// Adds a new property to the TDMS file.
        /// </summary>
        /// <param name="name">The name of the TdmsProperty to add.  If a TdmsProperty object with the
        /// same name already exists, that object will be overwritten</param>
        /// <param name="dataType">The data type of the value assigned to the TdmsProperty</param>
        /// <param name="value">The value of the TdmsProperty</param>
        /// <returns>The newly added TdmsProperty object.</returns>
        public TdmsProperty AddProperty(string name, TdmsPropertyDataType dataType, object value)
        {
            TdmsProperty property = new TdmsProperty(name, dataType, value);
            AddProperty(property);
            return property;
        }
    }

    /// <summary>
    /// Describes a TDMS file property.  A TDMS file property is defined as a name, value, and data type combination
    /// that is stored in the TDMS file meta data, at either the root or channel group level.
    /// </summary>
    [Serializable]
    public class TdmsProperty
    {
        private string name;
        private TdmsPropertyDataType dataType;
        private object value;

        /// <summary>
        /// Constructs a new TdmsProperty object with the specified name, data type, and value.
        /// </summary>
        /// <param name="name">The name of the TdmsProperty</param>
        /// <param name="dataType">The data type of the TdmsProperty</param>
        /// <param name="value">The value of the TdmsProperty</param>
        public TdmsProperty(string name, TdmsPropertyDataType dataType, object value)
        {
            // Name has no setter, so this is the only place the name is validated. Name and data
            // type are fixed for the life of the object.
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException(Resources.TdmsPropertyNameNullOrEmpty);

            this.name = name;
            // dataType must be assigned before Value, because the Value setter switches on it to
            // pick the required type.
            this.dataType = dataType;
            // The value goes through the setter, so the null and type checks also apply at
            // construction.
            Value = value;
        }

        /// <summary>
        /// Gets the data type of the TdmsProperty.
        /// </summary>
        public TdmsPropertyDataType DataType
        {
            get { return dataType; }
        }

        /// <summary>
        /// Gets the name of the TdmsProperty.
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Gets or sets the value of the TdmsProperty.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">The value provided did not match the TdmsProperty data type.</exception>
        public object Value
        {
            get
            {
                return value;
            }
            set
            {
                // Null is rejected here, before SetValue calls value.GetType().
                if (value == null)
                    throw new ArgumentNullException("value");

                // Each data type maps to exactly one CLR type. Int8 maps to SByte and UInt8 maps
                // to Byte.
                switch (dataType)
                {
                    case TdmsPropertyDataType.Boolean:
                        SetValue<Boolean>(value);
                        break;
                    case TdmsPropertyDataType.DateTime:
                        SetValue<DateTime>(value);
                        break;
                    case TdmsPropertyDataType.Double:
                        SetValue<double>(value);
                        break;
                    case TdmsPropertyDataType.Float:
                        SetValue<float>(value);
                        break;
                    case TdmsPropertyDataType.Int16:
                        SetValue<Int16>(value);
                        break;
                    case TdmsPropertyDataType.Int32:
                        SetValue<Int32>(value);
                        break;
                    case TdmsPropertyDataType.Int64:
                        SetValue<Int64>(value);
                        break;
                    case TdmsPropertyDataType.Int8:
                        SetValue<SByte>(value);
                        break;
                    case TdmsPropertyDataType.String:
                        SetValue<String>(value);
                        break;
                    case TdmsPropertyDataType.UInt16:
                        SetValue<UInt16>(value);
                        break;
                    case TdmsPropertyDataType.UInt32:
                        SetValue<UInt32>(value);
                        break;
                    case TdmsPropertyDataType.UInt64:
                        SetValue<UInt64>(value);
                        break;
                    case TdmsPropertyDataType.UInt8:
                        SetValue<Byte>(value);
                        break;
                    default:
                        // This branch is reached only by an enum value that no case handles, such
                        // as an integer cast to TdmsPropertyDataType.
                        throw new NotImplementedException(string.Format("Unexpected error! Data type not implemented: {0}", dataType.ToString()));
                }
            }
        }

        /// <summary>
        /// Used to validate the type of the new value, and assign it to this instnace.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">The value provided did not match the TdmsProperty data type.</exception>
        /// <typeparam name="T">Required type of the value</typeparam>
        /// <param name="value">The new value, which must be compatible with T</param>
        private void SetValue<T>(object value)
        {
            // No numeric conversion is made. A boxed value must already be of type T. For example,
            // Double with a value of 1 (a boxed Int32) throws, while 1.0 is accepted.
            if (typeof(T).IsAssignableFrom(value.GetType()))
            {
                this.value = value;
            }
            else
            {
                // On a mismatch the old value is kept, because the field is assigned only on
                // success.
                throw new InvalidOperationException(Resources.TdmsDataTypeMismatch);
            }
        }
    }
}
