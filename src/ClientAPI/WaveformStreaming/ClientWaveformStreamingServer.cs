using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using NationalInstruments.VeriStand.Contracts.WaveformStreaming;

namespace NationalInstruments.VeriStand.ClientAPI.WaveformStreaming
{
    /// <summary>
    /// Represents the client view of waveform streaming server
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false)]
    class ClientWaveformStreamingServer : ServiceClient<IWaveformStreamingServices>, IWaveformStreamingServiceStatusCallback, IClientServer
    {
        /// <summary>
        /// Contstructor
        /// </summary>
        public ClientWaveformStreamingServer()
        {
            // Both tables use the spec's own comparer, so two separately built specs with the same
            // path, rate setting and condition share one entry. Keys are compared by value, not by
            // reference.
            _waveformStreamSubscribersDBL = new Dictionary<WaveformStreamSpecification, EventHandler<WaveformDataDBLEventArgs>>(new WaveformStreamSpecification.EqualityComparer());
            _waveformStreamSubscribersCDB = new Dictionary<WaveformStreamSpecification, EventHandler<WaveformDataCDBEventArgs>>(new WaveformStreamSpecification.EqualityComparer());
        }

        /// <summary>
        /// Adds registrations for a double (DBL) waveform object and registers the target VeriStand Gateway to forward stream data.
        /// </summary>
        /// <param name="waveformStreamSpecifications">VeriStand waveform stream specification objects</param>
        /// <param name="eventHandler">An event handler to handle stream data</param>
        /// <returns>VeriStand Error object</returns>
        public Error RegisterForDBLWaveformData(WaveformStreamSpecification[] waveformStreamSpecifications, EventHandler<WaveformDataDBLEventArgs> eventHandler)
        {
            // Every exception is returned as an Error, including those rethrown by the gateway
            // helpers below, so callers of this method never see an exception.
            try
            {
                Error error = Error.NoError;
                using (MemoryStream buffer = new MemoryStream())
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    // The whole array is serialized first because the gateway check takes bytes.
                    // When every spec turns out to be new, the same bytes are reused for
                    // registration.
                    formatter.Serialize(buffer, waveformStreamSpecifications);

                    // The gateway checks the full set before any local change, so a rejected set
                    // leaves the subscriber table untouched.
                    error = CheckDBLStreamSpecs(buffer.ToArray());
                    if (!error.IsError)
                    {
                        List<WaveformStreamSpecification> newSpecList = new List<WaveformStreamSpecification>();
                        // The lock covers only the table edit. Gateway round trips happen outside
                        // it, so notifications are not held up by the network.
                        lock (_subscribersLock)
                        {
                            foreach (var streamSpec in waveformStreamSpecifications)
                            {
                                // A spec already in the table is already forwarded by the gateway,
                                // so only the handler is added locally. A spec repeated within one
                                // array takes this branch on its second occurrence. For example,
                                // [A, A] with handler h stores h twice for A and sends only [A] to
                                // the gateway.
                                if (_waveformStreamSubscribersDBL.ContainsKey(streamSpec))
                                {
                                    // Combining does not check for an existing copy. A handler
                                    // registered twice runs twice per notification and needs two
                                    // unregistrations before the spec is released.
                                    _waveformStreamSubscribersDBL[streamSpec] += eventHandler;
                                }
                                else
                                {
                                    _waveformStreamSubscribersDBL.Add(streamSpec, eventHandler);
                                    newSpecList.Add(streamSpec);
                                }
                            }
                        }

                        // When nothing is new, no gateway call is made and the successful check
                        // result is returned.
                        if (newSpecList.Count > 0)
                        {
                            // The buffer still holds the full input array. It is rebuilt only when
                            // some specs were already registered, so the gateway receives just the
                            // new ones. SetLength(0) also moves the position back to 0, so the new
                            // array is written from the start.
                            if (newSpecList.Count != waveformStreamSpecifications.Length)
                            {
                                buffer.SetLength(0);
                                formatter.Serialize(buffer, newSpecList.ToArray());
                            }
                            // If the gateway rejects or throws, the rollback removes each new
                            // spec's entry again, so a later registration asks the gateway again
                            // instead of finding a key that was never forwarded.
                            error = RegisterForWaveformData(buffer.ToArray(),
                                () => newSpecList.ForEach(streamSpec => _waveformStreamSubscribersDBL.Remove(streamSpec)));
                        }

                        return error;
                    }
                    else
                    {
                        return error;
                    }
                }
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Unregisters from a list of double (DBL) streaming waveform objects and unregisters the target VeriStand Gateway from forwarding streams that are no longer needed.
        /// </summary>
        /// <param name="waveformStreamSpecifications">VeriStand waveform stream specification objects</param>
        /// <param name="eventHandler">The event handler that was added to RegisterForDBLWaveformData</param>
        /// <returns>VeriStand Error</returns>
        public Error UnregisterForDBLWaveformData(WaveformStreamSpecification[] waveformStreamSpecifications, EventHandler<WaveformDataDBLEventArgs> eventHandler)
        {
            // Any failure, including the ArgumentExceptions below, comes back as an Error, not as
            // an exception.
            try
            {
                Error error = Error.NoError;

                // Collects only the specs whose last handler goes away; only these are sent to the
                // gateway.
                List<WaveformStreamSpecification> removedSpecList = new List<WaveformStreamSpecification>();
                lock (_subscribersLock)
                {
                    // The edits go to a copy, and the copy replaces the table only after every
                    // spec has passed. An exception for any spec leaves the table exactly as it
                    // was. Delegates are immutable, so -= on the copy never alters the delegates
                    // the old table still holds.
                    Dictionary<WaveformStreamSpecification, EventHandler<WaveformDataDBLEventArgs>> copyOfSubscribers
                        = new Dictionary<WaveformStreamSpecification, EventHandler<WaveformDataDBLEventArgs>>(_waveformStreamSubscribersDBL,
                        new WaveformStreamSpecification.EqualityComparer());
                    // The index in the error messages is the position in the caller's array.
                    int streamSpecIndex = 0;
                    foreach (var streamSpec in waveformStreamSpecifications)
                    {
                        if (copyOfSubscribers.ContainsKey(streamSpec))
                        {
                            // The length is taken before removal. If it is unchanged afterwards,
                            // the handler was not subscribed, because removing an absent handler
                            // leaves the delegate as it was instead of throwing.
                            int invocationCount = copyOfSubscribers[streamSpec].GetInvocationList().Length;
                            copyOfSubscribers[streamSpec] -= eventHandler;

                            // When the handler has reached zero count it will be set to null so handle the case where null gets us a zero count.
                            if (copyOfSubscribers[streamSpec] == null)
                            {
                                // Once removed from the copy, a spec repeated later in the same
                                // array hits the "not found" branch and fails the whole call,
                                // unless the handler was registered that many times.
                                removedSpecList.Add(streamSpec);
                                copyOfSubscribers.Remove(streamSpec);
                            }
                            else if (invocationCount == copyOfSubscribers[streamSpec].GetInvocationList().Length)
                            {
                                throw new ArgumentException(String.Format(Properties.Resources.WaveformDataInvalidUnregistration, streamSpecIndex));
                            }
                        }
                        else
                        {
                            // Reached for a spec that has no handlers at all, either never
                            // registered or already fully removed.
                            throw new ArgumentException(String.Format(Properties.Resources.WaveformDataUnregistrationFromEmptyDelegate, streamSpecIndex));
                        }
                        ++streamSpecIndex;
                    }
                    // Commit point. After this line the local table no longer holds the removed
                    // specs, even if the gateway call below fails.
                    _waveformStreamSubscribersDBL = copyOfSubscribers;
                }

                // The gateway is told only about specs that lost their last handler. Specs that
                // still have other handlers keep streaming.
                if (removedSpecList.Count > 0)
                {
                    using (MemoryStream buffer = new MemoryStream())
                    {
                        BinaryFormatter formatter = new BinaryFormatter();
                        formatter.Serialize(buffer, removedSpecList.ToArray());
                        error = UnregisterForWaveformData(buffer.ToArray());
                    }
                }
                return error;
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }

        /// <summary>
        /// Adds registrations for a complex double (CDB) waveform object and registers the target VeriStand Gateway to forward stream data.
        /// </summary>
        /// <param name="waveformStreamSpecifications">VeriStand waveform stream specification objects</param>
        /// <param name="eventHandler">An event handler to handle stream data</param>
        /// <returns>VeriStand Error object</returns>
        public Error RegisterForCDBWaveformData(WaveformStreamSpecification[] waveformStreamSpecifications, EventHandler<WaveformDataCDBEventArgs> eventHandler)
        {
            // Same steps as RegisterForDBLWaveformData, but against the CDB table and the CDB
            // check.
            try
            {
                Error error = Error.NoError;
                using (MemoryStream buffer = new MemoryStream())
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Serialize(buffer, waveformStreamSpecifications);

                    error = CheckCDBStreamSpecs(buffer.ToArray());
                    if (!error.IsError)
                    {
                        List<WaveformStreamSpecification> newSpecList = new List<WaveformStreamSpecification>();
                        lock (_subscribersLock)
                        {
                            foreach (var streamSpec in waveformStreamSpecifications)
                            {
                                if (_waveformStreamSubscribersCDB.ContainsKey(streamSpec))
                                {
                                    _waveformStreamSubscribersCDB[streamSpec] += eventHandler;
                                }
                                else
                                {
                                    _waveformStreamSubscribersCDB.Add(streamSpec, eventHandler);
                                    newSpecList.Add(streamSpec);
                                }
                            }
                        }

                        if (newSpecList.Count > 0)
                        {
                            if (newSpecList.Count != waveformStreamSpecifications.Length)
                            {
                                buffer.SetLength(0);
                                formatter.Serialize(buffer, newSpecList.ToArray());
                            }
                            error = RegisterForWaveformData(buffer.ToArray(),
                                () => newSpecList.ForEach(streamSpec => _waveformStreamSubscribersCDB.Remove(streamSpec)));
                        }

                        return error;
                    }
                    else
                    {
                        return error;
                    }
                }
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }
 
        /// <summary>
        /// Unregisters from a list of complex double (CDB) streaming waveform objects and unregisters the target VeriStand Gateway from forwarding streams that are no longer needed.
        /// </summary>
        /// <param name="waveformStreamSpecifications">VeriStand waveform stream specification objects</param>
        /// <param name="eventHandler">The event handler that was added to RegisterForCDBWaveformData</param>
        /// <returns>VeriStand Error</returns>
        public Error UnregisterForCDBWaveformData(WaveformStreamSpecification[] waveformStreamSpecifications, EventHandler<WaveformDataCDBEventArgs> eventHandler)
        {
            // Same all-or-nothing steps as UnregisterForDBLWaveformData, on the CDB table.
            try
            {
                Error error = Error.NoError;

                List<WaveformStreamSpecification> removedSpecList = new List<WaveformStreamSpecification>();
                lock (_subscribersLock)
                {
                    Dictionary<WaveformStreamSpecification, EventHandler<WaveformDataCDBEventArgs>> copyOfSubscribers
                        = new Dictionary<WaveformStreamSpecification, EventHandler<WaveformDataCDBEventArgs>>(_waveformStreamSubscribersCDB,
                        new WaveformStreamSpecification.EqualityComparer());
                    int streamSpecIndex = 0;
                    foreach (var streamSpec in waveformStreamSpecifications)
                    {
                        if (copyOfSubscribers.ContainsKey(streamSpec))
                        {
                            int invocationCount = copyOfSubscribers[streamSpec].GetInvocationList().Length;
                            copyOfSubscribers[streamSpec] -= eventHandler;

                            // When the handler has reached zero count it will be set to null so handle the case where null gets us a zero count.
                            if (copyOfSubscribers[streamSpec] == null)
                            {
                                removedSpecList.Add(streamSpec);
                                copyOfSubscribers.Remove(streamSpec);
                            }
                            else if (invocationCount == copyOfSubscribers[streamSpec].GetInvocationList().Length)
                            {
                                throw new ArgumentException(String.Format(Properties.Resources.WaveformDataInvalidUnregistration, streamSpecIndex));
                            }
                        }
                        else
                        {
                            throw new ArgumentException(String.Format(Properties.Resources.WaveformDataUnregistrationFromEmptyDelegate, streamSpecIndex));
                        }
                        ++streamSpecIndex;
                    }
                    _waveformStreamSubscribersCDB = copyOfSubscribers;
                }

                if (removedSpecList.Count > 0)
                {
                    using (MemoryStream buffer = new MemoryStream())
                    {
                        BinaryFormatter formatter = new BinaryFormatter();
                        formatter.Serialize(buffer, removedSpecList.ToArray());
                        error = UnregisterForWaveformData(buffer.ToArray());
                    }
                }
                return error;
            }
            catch (Exception e)
            {
                return new Error(e);
            }
        }
        #region IWaveformStreamingServiceStatusCallback Members

        /// <summary>
        /// Initialize the channel to the Gateway.
        /// </summary>
        /// <param name="address">Gateway port address</param>
        public void InitializeServer(String address)
        {
            InitializeChannel("WaveformStreamingServer", address, Contracts.ServerServiceLocation.VeriStandServer);
        }

        /// <summary>
        /// The effect of a registering for double (DBL) waveforms
        /// </summary>
        /// <param name="waveformStreamSpecification">The waveform stream specification of the stream data</param>
        /// <param name="secondsSinceEpoch">The start time of the stream</param>
        /// <param name="fractionsOfASecond">The start offset into the time</param>
        /// <param name="dt">The change over time</param>
        /// <param name="sampleOffset">The offset into the stream</param>
        /// <param name="data">The waveform payload</param>
        public void NotifyDBLWaveformData(byte[] waveformStreamSpecification, Int64 secondsSinceEpoch, UInt64 fractionsOfASecond, double dt, UInt64 sampleOffset, double[] data)
        {
            // Deserializing happens before taking the lock. Bad bytes throw here
            // (InvalidDataException or SerializationException) without touching the table.
            var waveformStreamSpec = DeserializeSpecification(waveformStreamSpecification);

            // Handlers run while the lock is held, so a registration or unregistration on another
            // thread waits until they return. The callback behavior turns off the synchronization
            // context, so this runs on a service thread, not a UI thread.
            lock (_subscribersLock)
            {
                // Notify of new data on the stream.
                if (_waveformStreamSubscribersDBL.ContainsKey(waveformStreamSpec) && _waveformStreamSubscribersDBL[waveformStreamSpec] != null)
                {
                    // The args carry the spec rebuilt from the gateway's bytes. It equals the
                    // registered spec under the comparer but is a different object. All handlers
                    // in the multicast delegate receive this one args instance.
                    _waveformStreamSubscribersDBL[waveformStreamSpec](this, new WaveformDataDBLEventArgs(waveformStreamSpec, secondsSinceEpoch, fractionsOfASecond, data, dt, sampleOffset));
                }
            }
        }

        /// <summary>
        /// The effect of a registering for complex double (CDB) waveforms
        /// </summary>
        /// <param name="waveformStreamSpecification">The waveform stream specification of the stream data</param>
        /// <param name="secondsSinceEpoch">The start time of the stream</param>
        /// <param name="fractionsOfASecond">The start offset into the time</param>
        /// <param name="dt">The change over time</param>
        /// <param name="sampleOffset">The offset into the stream</param>
        /// <param name="realData">Real (first) waveform payload</param>
        /// <param name="imaginaryData">Imaginary (second) waveform payload</param>
        public void NotifyCDBWaveformData(byte[] waveformStreamSpecification,  Int64 secondsSinceEpoch, UInt64 fractionsOfASecond, double dt, UInt64 sampleOffset, double[] realData, double[] imaginaryData)
        {
            // Same dispatch as NotifyDBLWaveformData, against the CDB table.
            var waveformStreamSpec = DeserializeSpecification(waveformStreamSpecification);

            lock (_subscribersLock)
            {
                // Notify of new data on the stream.
                if (_waveformStreamSubscribersCDB.ContainsKey(waveformStreamSpec) && _waveformStreamSubscribersCDB[waveformStreamSpec] != null)
                {
                    _waveformStreamSubscribersCDB[waveformStreamSpec](this, new WaveformDataCDBEventArgs(waveformStreamSpec, secondsSinceEpoch, fractionsOfASecond, realData, imaginaryData, dt, sampleOffset));
                }
            }
        }
        #endregion

        /// <summary>
        /// Starts streaming waveform values associated with the specification.  This operation is independent from RegisterForWaveformData and
        /// registering for data is not necessary to put waveforms into a stream state.
        /// </summary>
        /// <param name="waveformStreamSpecifications">VeriStand waveform stream specification objects</param>
        /// <returns>VeriStand error object</returns>
        public Error StartWaveformStreams(byte[] waveformStreamSpecifications)
        {
            // Every gateway call follows this pattern: connect, call, and on any failure dispose
            // the channel and rethrow. The public methods of this class and of
            // WaveformStreamingImpl turn the rethrown exception into an Error.
            try
            {
                MakeConnection();
                return _proxy.StartWaveformStreams(waveformStreamSpecifications);
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// Stops streaming waveform values associated with the VeriStand waveform specification
        /// </summary>
        /// <param name="waveformStreamSpecifications">VeriStand waveform stream specification objects</param>
        /// <returns>VeriStand error object</returns>
        public Error StopWaveformStreams(byte[] waveformStreamSpecifications)
        {
            try
            {
                MakeConnection();
                return _proxy.StopWaveformStreams(waveformStreamSpecifications);
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// Returns an array of dt values corresponding to a given waveform path array.
        /// </summary>
        /// <param name="waveformPaths">VeriStand waveform paths</param>
        /// <param name="dtValues">An array of waveform dt values corresponding to the given VeriStand waveform paths</param>
        /// <returns>VeriStand error object</returns>
        public Error GetWaveformDtValues(String[] waveformPaths, out double[] dtValues)
        {
            try
            {
                MakeConnection();
                return _proxy.GetWaveformDtValues(waveformPaths, out dtValues);
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// Returns a WaveformStreamingSpecification object from a byte[] object
        /// </summary>
        /// <param name="serializedSpecification">Byte stream object of a WaveformStreamSpecification</param>
        /// <returns>WaveformStreamingSpecification object</returns>
        private WaveformStreamSpecification DeserializeSpecification(byte[] serializedSpecification)
        {
            BinaryFormatter formatter = new BinaryFormatter();
            // The binder must be set before Deserialize so that every type name in the stream is
            // resolved through SpecificationBinder.
            formatter.Binder = new SpecificationBinder();
            WaveformStreamSpecification waveformStreamSpec = null;
            using (MemoryStream buffer = new MemoryStream(serializedSpecification))
            {
                buffer.Position = 0;
                // A well-formed stream holding some other allowed type, such as a stream
                // condition, yields null here and is reported as InvalidDataException below.
                waveformStreamSpec = formatter.Deserialize(buffer) as WaveformStreamSpecification;
            }
            // Throwing instead of returning null means the notify methods never look up a null
            // key.
            if (waveformStreamSpec == null)
            {
                throw new System.IO.InvalidDataException("Waveform streaming spec deserialization error");
            }
            return waveformStreamSpec;
        }

        /// <summary>
        /// Register for stream specifications that include complex double and double values
        /// </summary>
        /// <param name="waveformStreamSpecifications">VeriStand waveform stream specification objects</param>
        /// <returns>VeriStand error object</returns>
        private Error RegisterForWaveformData(byte[] waveformStreamSpecifications)
        {
            try
            {
                MakeConnection();
                return _proxy.RegisterForWaveformData(waveformStreamSpecifications);
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// Registers for stream specifications; when the gateway does not register them, takes them out of the invocation
        /// lists again, so that a later registration asks the gateway again.
        /// </summary>
        /// <param name="waveformStreamSpecifications">VeriStand waveform stream specification objects</param>
        /// <param name="takeOut">Removes the specifications from the invocation list</param>
        /// <returns>VeriStand error object</returns>
        private Error RegisterForWaveformData(byte[] waveformStreamSpecifications, Action takeOut)
        {
            // Starts false so that an exception from the gateway also triggers the rollback in
            // finally. The exception itself still propagates.
            bool registered = false;
            try
            {
                Error error = RegisterForWaveformData(waveformStreamSpecifications);
                registered = !error.IsError;
                return error;
            }
            finally
            {
                if (!registered)
                {
                    // The caller released the lock after its own edit, so the rollback has to take
                    // it again before touching the table.
                    lock (_subscribersLock)
                    {
                        takeOut();
                    }
                }
            }
        }

        /// <summary>
        /// Unregister for stream specifications tha include complex double and double values
        /// </summary>
        /// <param name="waveformStreamSpecifications">VeriStand waveform specification objects</param>
        /// <returns>VeriStand error object</returns>
        private Error UnregisterForWaveformData(byte[] waveformStreamSpecifications)
        {
            try
            {
                MakeConnection();
                return _proxy.UnregisterForWaveformData(waveformStreamSpecifications);
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// Check if double values can be handled by the given stream specification
        /// </summary>
        /// <param name="waveformStreamSpecifications">VeriStand waveform stream specification objects</param>
        /// <returns>VeriStand error object</returns>
        private Error CheckDBLStreamSpecs(byte[] waveformStreamSpecifications)
        {
            try
            {
                MakeConnection();
                return _proxy.CheckDBLStreamSpecs(waveformStreamSpecifications);
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// Check if complex double values can be handled by the given stream specification
        /// </summary>
        /// <param name="waveformStreamSpecifications">VeriStand waveform stream specification objects</param>
        /// <returns>VeriStand error object</returns>
        private Error CheckCDBStreamSpecs(byte[] waveformStreamSpecifications)
        {
            try
            {
                MakeConnection();
                return _proxy.CheckCDBStreamSpecs(waveformStreamSpecifications);
            }
            catch (Exception)
            {
                DisposeChannel();
                throw;
            }
        }

        /// <summary>
        /// Restricts deserialization of incoming specifications to the waveform streaming types of this assembly.
        /// </summary>
        private sealed class SpecificationBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Only the spec's own assembly is searched, and the assembly name sent in the
                // stream is not consulted. An unknown name gives null and is rejected below.
                Type type = typeof(WaveformStreamSpecification).Assembly.GetType(typeName);
                // Types in that assembly but outside the spec's namespace are refused as well, so
                // only this namespace's types can be built from incoming bytes.
                if (type == null || type.Namespace != typeof(WaveformStreamSpecification).Namespace)
                {
                    throw new SerializationException("Unexpected type in waveform streaming spec: " + typeName);
                }
                return type;
            }
        }

        /// <summary>
        /// The double (DBL) event handler invokation list.  This is a list of events to invoke on an event notification.
        /// </summary>
        private Dictionary<WaveformStreamSpecification, EventHandler<WaveformDataDBLEventArgs>> _waveformStreamSubscribersDBL;

        /// <summary>
        /// The complex double (CDB) event handler invokation list.  This is a list of events to invoke on an event notification.
        /// </summary>
        private Dictionary<WaveformStreamSpecification, EventHandler<WaveformDataCDBEventArgs>> _waveformStreamSubscribersCDB;

        /// <summary>
        /// Guards both invocation lists, which the unregistrations replace.
        /// </summary>
        private readonly object _subscribersLock = new object();
    }
}
