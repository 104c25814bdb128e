// Part of the stand-in for the VeriStand Gateway: the system it keeps in memory in place of real-time targets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using NationalInstruments.VeriStand.ClientAPI;

namespace NationalInstruments.VeriStand.Gateway
{
    /// <summary>
    /// Error codes of the stand-in gateway.
    /// </summary>
    internal enum GatewayError
    {
        UnknownNode = -307700,
        WrongPassword = -307701,
        SizeMismatch = -307702,
        InvalidSystemDefinition = -307703,
        NotSupported = -307704,
        InvalidLogging = -307705,
        InvalidErrorProvider = -307706,
        Reserved = -307707,
    }

    /// <summary>
    /// The deployed system: its definition, the state of each target and the current value of each channel.
    /// Every service of the stand-in reads and changes this one object, under its lock.
    /// </summary>
    internal class GatewaySystem
    {
        public readonly object Lock = new object();
        public readonly string Address;
        public SystemDefinition Definition;
        public string SystemDefinitionPath = string.Empty;
        public string WorkspaceFile = string.Empty;
        public string DeployedPath;
        public string Md5 = string.Empty;
        public bool Connected;
        public string Password = string.Empty;
        public readonly Dictionary<string, TargetState> Targets = new Dictionary<string, TargetState>();
        public readonly Dictionary<string, DataArray> Values = new Dictionary<string, DataArray>();
        public readonly Dictionary<string, double> Faults = new Dictionary<string, double>();
        public readonly Dictionary<string, double[]> Calibrations = new Dictionary<string, double[]>();
        public bool LegacyCalibration;

        /// <summary>
        /// Raised, under the lock, with the paths of the channels that were set.
        /// </summary>
        public event Action<string[]> ChannelsChanged;

        public void RaiseChannelsChanged(string[] paths)
        {
            ChannelsChanged?.Invoke(paths);
        }

        public GatewaySystem(string address)
        {
            Address = address;
        }

        public static Error Fail(GatewayError code, string message)
        {
            return new Error(unchecked((uint)code), message);
        }

        /// <summary>
        /// Loads a system definition file and, if asked, deploys it: its channels take their initial values.
        /// </summary>
        public Error Load(string path, bool deploy, string[] filteredTargets)
        {
            if (!File.Exists(path))
            {
                return new Error(ClientErrors.kPathNotFound, path);
            }
            SystemDefinition definition;
            try
            {
                definition = SystemDefinition.Load(path);
            }
            catch (FormatException ex)
            {
                return Fail(GatewayError.InvalidSystemDefinition, ex.Message);
            }
            string fullPath = Path.GetFullPath(path);
            if (!deploy && DeployedPath != fullPath)
            {
                return new Error(ClientErrors.kSystemNotDeployed, path + " is not deployed on the targets.");
            }
            string[] targets = definition.OfType("Target").Select(t => t.Name)
                .Where(t => filteredTargets == null || filteredTargets.Length == 0 || filteredTargets.Contains(t)).ToArray();
            if (deploy || Definition == null)
            {
                Values.Clear();
                Faults.Clear();
                Calibrations.Clear();
                foreach (SystemNode channel in definition.OfType("Channel"))
                {
                    Values.Add(channel.Path, new DataArray(channel.InitialValue));
                }
            }
            Definition = definition;
            DeployedPath = fullPath;
            SystemDefinitionPath = fullPath;
            using (var md5 = MD5.Create())
            {
                Md5 = BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path))).Replace("-", string.Empty);
            }
            Targets.Clear();
            foreach (string target in targets)
            {
                Targets.Add(target, TargetState.Running);
            }
            Connected = true;
            return Error.NoError;
        }

        public void Disconnect(bool undeploy)
        {
            Connected = false;
            foreach (string target in Targets.Keys.ToArray())
            {
                Targets[target] = TargetState.Disconnected;
            }
            if (undeploy)
            {
                DeployedPath = null;
            }
        }

        /// <summary>
        /// What a channel reads: its fault value while it is faulted, otherwise the value last set (its raw value)
        /// through its calibration polynomial c0 + c1 x + c2 x^2 + ... while it has one.
        /// </summary>
        public DataArray Read(string channelPath)
        {
            var value = new DataArray(Values[channelPath]);
            double[] c;
            if (Calibrations.TryGetValue(channelPath, out c))
            {
                value.Value = value.Value.Select(x => c.Reverse().Aggregate(0.0, (sum, ci) => sum * x + ci)).ToArray();
            }
            double fault;
            if (Faults.TryGetValue(channelPath, out fault))
            {
                value.Value = value.Value.Select(v => fault).ToArray();
            }
            return value;
        }

        /// <summary>
        /// Finds a node of the given type by its path or its alias, as a channel is found; a null node comes with the error.
        /// </summary>
        public Error FindNode(string path, string type, out SystemNode node)
        {
            node = null;
            if (!Connected)
            {
                return new Error(ClientErrors.kSystemNotDeployed, "No system is deployed.");
            }
            node = Resolve(path);
            if (node == null || node.Type != type)
            {
                node = null;
                return Fail(GatewayError.UnknownNode, "Unknown " + type + ": " + path);
            }
            return Error.NoError;
        }

        /// <summary>
        /// Finds every channel of a list; the first one unknown gives the error.
        /// </summary>
        public Error FindChannels(string[] names, out string[] channelPaths)
        {
            channelPaths = new string[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                Error e = FindChannel(names[i], out channelPaths[i]);
                if (e.IsError)
                {
                    return e;
                }
            }
            return Error.NoError;
        }

        /// <summary>
        /// Finds a channel by its path or its alias; a null channel comes with the error.
        /// </summary>
        public Error FindChannel(string name, out string channelPath)
        {
            channelPath = null;
            if (!Connected)
            {
                return new Error(ClientErrors.kSystemNotDeployed, "No system is deployed.");
            }
            SystemNode node = Resolve(name);
            if (node == null)
            {
                return Fail(GatewayError.UnknownNode, "Unknown channel: " + name);
            }
            channelPath = node.Path;
            if (!Values.ContainsKey(channelPath))
            {
                channelPath = null;
                return Fail(GatewayError.UnknownNode, "Not a channel: " + name);
            }
            return Error.NoError;
        }

        // A node by its path or its alias ("Aliases/<name>" or <name>), an alias taken to the node it names; null if none.
        private SystemNode Resolve(string name)
        {
            SystemNode node;
            if (!Definition.Nodes.TryGetValue(name ?? string.Empty, out node) && !Definition.Nodes.TryGetValue("Aliases/" + name, out node))
            {
                return null;
            }
            return node.AliasOf == null || Definition.Nodes.TryGetValue(node.AliasOf, out node) ? node : null;
        }
    }
}
