/*
 * Supplies the parts of a workspace that do not depend on how the gateway is reached. These are
 * the four notification events with protected raise helpers, plus the older single-value,
 * file-named and node-listing calls written on top of abstract multi-value and node calls. A
 * derived class implements the abstract members and calls the raise helpers when notifications
 * arrive. RunSynchronously lets its blocking calls wait on asynchronous work.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NationalInstruments.VeriStand.ClientAPI
{
    /// <summary>
    /// The workspace members every back-end shares: the events, and the older IWorkspace calls written through the newer ones.
    /// </summary>
    internal abstract class WorkspaceBase : IWorkspace2
    {
        protected WorkspaceBase(string address)
        {
            Address = address;
        }

        public string Address { get; private set; }

        public event DOnSystemStateChange OnSystemStateChange;
        public event DOnGatewayStatusNotification OnGatewayStatusNotification;
        public event DOnGatewayErrorNotification OnGatewayErrorNotification;
        public event EventHandler<TargetStateChangeEventArgs> TargetStateChangeEvent;

        protected void InvokeOnSystemStateChange(byte state)
        {
            // Each raise helper uses ?.Invoke, so raising an event that has no subscribers does
            // nothing instead of throwing.
            OnSystemStateChange?.Invoke(state);
        }

        protected void InvokeOnGatewayStatusNotification(string status)
        {
            OnGatewayStatusNotification?.Invoke(status);
        }

        protected void InvokeOnGatewayErrorNotification(Error error)
        {
            OnGatewayErrorNotification?.Invoke(error);
        }

        /// <summary>
        /// Shaped as an event handler so it can subscribe to another source. It re-raises the event
        /// with this workspace as the sender and keeps the original arguments.
        /// </summary>
        protected void TargetStateChangeEventHandler(object sender, TargetStateChangeEventArgs e)
        {
            TargetStateChangeEvent?.Invoke(this, e);
        }

        protected static void RunSynchronously(Func<Task> function)
        {
            // Task.Run starts the function on the thread pool before the caller blocks, so the
            // function's awaits do not need the blocked caller's context to resume. GetResult
            // rethrows the function's exception directly rather than wrapped in an
            // AggregateException.
            Task.Run(function).GetAwaiter().GetResult();
        }

        public Error StopWorkspaceFile(string password)
        {
            // Passes false, so stopping disconnects but leaves the system definition deployed.
            return DisconnectFromSystem(password, false);
        }

        public Error LockWorkspaceFile(string old_password, string new_password)
        {
            return LockConnection(old_password, new_password);
        }

        public Error UnlockWorkspaceFile(string password)
        {
            return UnlockConnection(password);
        }

        public Error ConnectToSystem(string systemdefintion_file_path, bool deploy_system_definition, uint timeout)
        {
            // The older signature maps onto DeployOptions with only DeploySystemDefinition and
            // Timeout set, so every other option keeps its default.
            return ConnectToSystem(systemdefintion_file_path, new DeployOptions { DeploySystemDefinition = deploy_system_definition, Timeout = timeout });
        }

        public Error GetSingleChannelValue(string name, out double newVal)
        {
            double[] values;
            Error e = GetMultipleChannelValues(new[] { name }, out values);
            // On failure or an empty result newVal is 0, so callers must check the returned Error
            // to tell a real 0 from a failed read.
            newVal = values != null && values.Length > 0 ? values[0] : 0;
            return e;
        }

        public Error SetSingleChannelValue(string name, double newVal)
        {
            return SetMultipleChannelValues(new[] { name }, new[] { newVal });
        }

        public Error GetSystemNodeChannelList(string nodeName, out NodeInfo[] channels)
        {
            return GetSystemNodeDescendants(nodeName, "Channel", out channels);
        }

        public Error GetSystemNodeWaveformList(string nodeName, out NodeInfo[] waveforms)
        {
            return GetSystemNodeDescendants(nodeName, "Waveform", out waveforms);
        }

        /// <summary>
        /// Walks the node tree breadth-first from nodeName, making one GetSystemNodeChildren call
        /// per node, and collects every descendant whose Type equals type; nodeName itself is never
        /// tested. For example, Controller with a Section S that holds channels A and B gives [A,
        /// B] after four calls: one each for Controller, S, A and B.
        /// </summary>
        private Error GetSystemNodeDescendants(string nodeName, string type, out NodeInfo[] found)
        {
            var result = new List<NodeInfo>();
            var pending = new Queue<string>();
            pending.Enqueue(nodeName);
            while (pending.Count > 0)
            {
                NodeInfo[] children;
                Error e = GetSystemNodeChildren(pending.Dequeue(), out children);
                // The first failed call discards everything collected so far and returns an empty
                // array together with that error.
                if (e.IsError)
                {
                    found = new NodeInfo[0];
                    return e;
                }
                foreach (NodeInfo child in children)
                {
                    // The comparison is exact and case-sensitive, so a node whose Type is
                    // "channel" does not match "Channel".
                    if (child.Type == type)
                    {
                        result.Add(child);
                    }
                    // Every child is queued whether it matched or not, so nodes below a match are
                    // searched too. The walk relies on the node tree having no cycles in order to
                    // finish.
                    pending.Enqueue(child.Path);
                }
            }
            found = result.ToArray();
            return Error.NoError;
        }

        public abstract Error GetEngineState(out SystemState state, out string workspace_file, out string systemdefinition_file, out string ip_address);
        public abstract Error GetSystemState(out SystemState state, out string systemdefinition_file, out string[] targets);
        public abstract Error RunWorkspaceFile(string file_path, bool launchworkspace, bool deploysystemdefinition, uint timeout, string user_name, string password);
        public abstract Error ConnectToSystem(string systemdefinition_file_path, DeployOptions options);
        public abstract Error ReconnectToSystem(string target, DeployOptions options);
        public abstract Error DisconnectTarget(string target, bool undeploy_system_definition);
        public abstract Error DisconnectFromSystem(string password, bool undeploy_system_definition);
        public abstract void AsyncDisconnectFromSystem(string password, bool undeploy_system_definition);
        public abstract Error LockConnection(string old_password, string new_password);
        public abstract Error UnlockConnection(string password);
        public abstract Error GetMultipleChannelValues(string[] names, out double[] newValues);
        public abstract Error GetChannelVectorValues(string channel, out uint rowDim, out uint colDim, out double[] values);
        public abstract Error GetChannelValues(string[] names, out DataArray[] values);
        public abstract Error SetMultipleChannelValues(string[] names, double[] values);
        public abstract Error SetChannelVectorValues(string channel, double[] newValues);
        public abstract Error SetChannelValues(string[] names, DataArray[] newVals);
        public abstract Error GetMultipleSystemNodesData(string[] names, out NodeInfo[] infos);
        public abstract Error GetSystemNodeChildren(string nodeName, out NodeInfo[] nodes);
        public abstract Error GetAliasList(out string[] aliases, out string[] channels);
        public abstract IUDPChannelStreamSession GetIUDPChannelStreamSession(string[] channels);
        public abstract Error StartDataLogging(string configuration_name, LogInfo logging_configuration);
        public abstract Error StopDataLogging(string configuration_name);
        public abstract Error GetTargetState(string target, out TargetState state);
        public abstract Error GetSystemDefinitionMD5Checksum(out string md5);
        public abstract Error RestartEngine(string ip, string os);
    }
}
