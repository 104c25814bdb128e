/*
 * Loads the client's connection settings from a plain key=value text file next to the library's
 * assembly and exposes them as read-only properties. ReadConfiguration must run before any
 * property is read; until then the strings and the four binding objects are null and the numbers
 * are zero. Each ChannelBindingSettings is built from the same parsed dictionary and picks its
 * keys by a prefix such as "TcpBinding.". One file therefore holds both the general settings and
 * the four WCF binding sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.ServiceModel;
using System.Xml;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// The connection settings, read from ClientAPI.settings beside the library: URI bases, ports, bindings and timeouts.
    /// </summary>
    public class ServiceConfiguration
    {
        public const string FileName = "ClientAPI.settings";

        public string ServerURIBase { get; private set; }
        public int ServerPortNumber { get; private set; }
        public int ServerStreamingPortNumber { get; private set; }
        public string ProjectURIBase { get; private set; }
        public int ProjectPortNumber { get; private set; }
        public string MdlWrapURIBase { get; private set; }
        public int MdlWrapPortNumber { get; private set; }
        public int ServiceLocatorPortNumber { get; private set; }
        public double OperationTimeoutMinutes { get; private set; }
        public ChannelBindingSettings TcpBinding { get; private set; }
        public ChannelBindingSettings PipeBinding { get; private set; }
        public ChannelBindingSettings TcpStreaming { get; private set; }
        public ChannelBindingSettings PipeStreaming { get; private set; }

        public void ReadConfiguration()
        {
            var settings = new Dictionary<string, string>();
            // CodeBase is a URI, so it goes through Uri.LocalPath to become a file-system path.
            // The settings file must sit in the same folder as the assembly.
            string path = Path.Combine(Path.GetDirectoryName(new Uri(typeof(ServiceConfiguration).Assembly.CodeBase).LocalPath), FileName);
            foreach (string line in File.ReadAllLines(path))
            {
                // Only the first '=' splits a line, so a value may itself contain '=': "A = x=y"
                // gives key "A" and value "x=y". The parser skips lines that start with '#' after
                // leading spaces, lines with no '=', and lines that begin with '=' (equals is 0).
                // If a key repeats, its last value wins.
                int equals = line.IndexOf('=');
                if (!line.TrimStart().StartsWith("#") && equals > 0)
                {
                    settings[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }

            // Every key is required: a missing key throws KeyNotFoundException, and a number that
            // fails to parse throws FormatException. The invariant culture makes "2.5" parse the
            // same way under any machine locale.
            ServerURIBase = settings["ServerURIBase"];
            ServerPortNumber = int.Parse(settings["ServerPortNumber"], CultureInfo.InvariantCulture);
            ServerStreamingPortNumber = int.Parse(settings["ServerStreamingPortNumber"], CultureInfo.InvariantCulture);
            ProjectURIBase = settings["ProjectURIBase"];
            ProjectPortNumber = int.Parse(settings["ProjectPortNumber"], CultureInfo.InvariantCulture);
            MdlWrapURIBase = settings["MdlWrapURIBase"];
            MdlWrapPortNumber = int.Parse(settings["MdlWrapPortNumber"], CultureInfo.InvariantCulture);
            ServiceLocatorPortNumber = int.Parse(settings["ServiceLocatorPortNumber"], CultureInfo.InvariantCulture);
            OperationTimeoutMinutes = double.Parse(settings["OperationTimeoutMinutes"], CultureInfo.InvariantCulture);
            TcpBinding = new ChannelBindingSettings(settings, "TcpBinding.");
            PipeBinding = new ChannelBindingSettings(settings, "PipeBinding.");
            TcpStreaming = new ChannelBindingSettings(settings, "TcpStreaming.");
            PipeStreaming = new ChannelBindingSettings(settings, "PipeStreaming.");
        }
    }

    /// <summary>
    /// The settings of one WCF binding.
    /// </summary>
    public class ChannelBindingSettings
    {
        /// <summary>
        /// Each key is looked up as the prefix plus a name. For example, prefix "PipeBinding." and
        /// name "MaxBufferSize" read the key "PipeBinding.MaxBufferSize". As with the general
        /// settings, every one of these keys is required.
        /// </summary>
        internal ChannelBindingSettings(IDictionary<string, string> settings, string prefix)
        {
            Func<string, string> get = key => settings[prefix + key];
            // Every number is first parsed as a long with the invariant culture, and the
            // properties of type int then cast it down.
            Func<string, long> number = key => long.Parse(get(key), CultureInfo.InvariantCulture);
            // bool.Parse accepts True or False in any letter case and throws on anything else,
            // such as 1 or yes.
            TransactionFlow = bool.Parse(get("TransactionFlow"));
            // Without the ignoreCase flag, Enum.Parse is case-sensitive, so the value must spell a
            // TransferMode member exactly, such as Buffered or Streamed.
            TransferMode = (TransferMode)Enum.Parse(typeof(TransferMode), get("TransferMode"));
            MaxBufferPoolSize = number("MaxBufferPoolSize");
            MaxBufferSize = (int)number("MaxBufferSize");
            MaxConnections = (int)number("MaxConnections");
            MaxReceivedMessageSize = number("MaxReceivedMessageSize");
            MaxItemsInObjectGraph = (int)number("MaxItemsInObjectGraph");
            ReaderQuotas = new XmlDictionaryReaderQuotas
            {
                MaxStringContentLength = (int)number("MaxStringContentLength"),
                MaxArrayLength = (int)number("MaxArrayLength"),
            };
            ListenBackLog = (int)number("ListenBackLog");
            PortSharingEnabled = bool.Parse(get("PortSharingEnabled"));
            // The four timeouts are kept as unparsed text rather than converted here.
            CloseTimeout = get("CloseTimeout");
            OpenTimeout = get("OpenTimeout");
            ReceiveTimeout = get("ReceiveTimeout");
            SendTimeout = get("SendTimeout");
        }

        public bool TransactionFlow { get; private set; }
        public TransferMode TransferMode { get; private set; }
        public long MaxBufferPoolSize { get; private set; }
        public int MaxBufferSize { get; private set; }
        public int MaxConnections { get; private set; }
        public long MaxReceivedMessageSize { get; private set; }
        public int MaxItemsInObjectGraph { get; private set; }
        public XmlDictionaryReaderQuotas ReaderQuotas { get; private set; }
        public int ListenBackLog { get; private set; }
        public bool PortSharingEnabled { get; private set; }
        public string CloseTimeout { get; private set; }
        public string OpenTimeout { get; private set; }
        public string ReceiveTimeout { get; private set; }
        public string SendTimeout { get; private set; }
    }
}
