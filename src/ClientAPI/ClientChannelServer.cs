/*
 * Keeps a ChannelValueChange per channel name to hold the local value-change handlers, and
 * forwards registration to the channel service. Registering adds the handler locally and then asks
 * the server to monitor the channel on every call. Unregistering contacts the server only once the
 * last local handler for that channel is gone. The server pushes batches of changed values to
 * OnChannelValueChangeNotification, which raises each monitored channel's handlers under the same
 * lock that guards the dictionary.
 */
namespace NationalInstruments.VeriStand.ClientAPI
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using NationalInstruments.VeriStand.ClientAPI.Properties;
    using NationalInstruments.VeriStand.Contracts;

    [CallbackBehavior(UseSynchronizationContext = false)]
    internal class ClientChannelServer : ServiceClient<IChannelServices>, IChannelServiceStatusCallback, IClientServer
    {

        /// <summary>
        /// Keyed by exact channel name using the default ordinal, case-sensitive string comparison;
        /// an entry is removed when its last handler is detached.
        /// </summary>
        private readonly Dictionary<string, ChannelValueChange> _clientChannelMonitorDictionary;
        private readonly object _clientChannelMonitorDictionaryLock;

        public ClientChannelServer()
            : base()
        {
            this._clientChannelMonitorDictionary = new Dictionary<string, ChannelValueChange>();
            this._clientChannelMonitorDictionaryLock = new object();
        }

        #region INIT

        public void InitializeServer(string address)
        {
            this.InitializeChannel("ChannelServer", address, ServerServiceLocation.VeriStandServer);
        }

        #endregion

        #region IClientChannelServer

        public Error RegisterChannelValueMonitor(string channelName, EventHandler<ChannelValueChangeEventArgs> callback)
        {
            lock (this._clientChannelMonitorDictionaryLock)
            {
                // An entry is created on first use, and later calls add their handler to the
                // existing one.
                if (!this._clientChannelMonitorDictionary.ContainsKey(channelName))
                {
                    this._clientChannelMonitorDictionary.Add(channelName, new ChannelValueChange());
                }

                this._clientChannelMonitorDictionary[channelName].ChannelValueChanged += callback;
            }


            try
            {
                this.MakeConnection();
                return this._proxy.RegisterChannelValueMonitor(channelName);
            }
            catch
            {
                this.DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// Removes one handler. With one handler attached, the count drops from 1 to 0, the entry
        /// is removed and the server is told to stop monitoring; with two, the count drops to 1 and
        /// NoError is returned without a server call. An unknown channel name also returns NoError,
        /// while a handler that was not attached returns an Error instead of throwing.
        /// </summary>
        public Error UnregisterChannelValueMonitor(string channelName, EventHandler<ChannelValueChangeEventArgs> callback)
        {
            bool unregisterServiceClient = false;
            lock (this._clientChannelMonitorDictionaryLock)
            {
                if (this._clientChannelMonitorDictionary.ContainsKey(channelName))
                {
                    // Subtracting a handler that is not in the list leaves this count unchanged,
                    // which is how an unknown callback is detected.
                    int originalSubscribers = this._clientChannelMonitorDictionary[channelName].GetNumberOfSubscribers();
                    // Unregister the channel value monitor
                    this._clientChannelMonitorDictionary[channelName].ChannelValueChanged -= callback;
                    if (this._clientChannelMonitorDictionary[channelName].GetNumberOfSubscribers() == originalSubscribers)
                    {
                        return new Error(new Exception(Resources.NotARegisteredCallback));
                    }

                    if (this._clientChannelMonitorDictionary[channelName].IsRegistrationEmpty())
                    {
                        // we no longer have any references to this channel - remove it from our list
                        this._clientChannelMonitorDictionary.Remove(channelName);
                        unregisterServiceClient = true;
                    }
                }
            }

            if (unregisterServiceClient)
            {
                try
                {
                    this.MakeConnection();
                    // since there are no subscribers to this channel we can unregister it from the server
                    return this._proxy.UnRegisterChannelValueMonitor(channelName);
                }
                catch
                {
                    this.DisposeChannel();
                    throw;
                }
            }
            else
            {
                return Error.NoError;
            }
        }

        /// <summary>
        /// Handlers are invoked while the lock is held, so the dictionary cannot change during
        /// dispatch; names in the batch with no local entry are skipped, and the sender is this
        /// client.
        /// </summary>
        public void OnChannelValueChangeNotification(Dictionary<string, DataArray> channels)
        {
            lock (this._clientChannelMonitorDictionaryLock)
            {
                // Loop over all channels
                foreach (KeyValuePair<string, DataArray> pair in channels)
                {
                    // Get all subscribers to change events for this channel
                    if (this._clientChannelMonitorDictionary.ContainsKey(pair.Key))
                    {
                        // Invoke all of the subscribers for this channel
                        this._clientChannelMonitorDictionary[pair.Key].InvokeValueChangeEvent(this, pair.Value);
                    }
                }
            }
        }
        #endregion
    }
}
