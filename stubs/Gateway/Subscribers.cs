// Part of the stand-in for the VeriStand Gateway: the clients a service calls back, in the order of the events.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;

namespace NationalInstruments.VeriStand.Gateway
{
    /// <summary>
    /// The callback channels of the clients of one service. Events go out on one thread, in order;
    /// a client whose channel fails is dropped.
    /// </summary>
    internal class Subscribers<T> : IDisposable where T : class
    {
        private readonly List<T> _callbacks = new List<T>();
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

        public Subscribers()
        {
            new Thread(() =>
            {
                foreach (Action send in _queue.GetConsumingEnumerable())
                {
                    send();
                }
            }) { IsBackground = true }.Start();
        }

        public static T Current => OperationContext.Current.GetCallbackChannel<T>();

        public void Add(T callback)
        {
            lock (_callbacks)
            {
                if (!_callbacks.Contains(callback))
                {
                    _callbacks.Add(callback);
                }
            }
        }

        public void Remove(T callback)
        {
            lock (_callbacks)
            {
                _callbacks.Remove(callback);
            }
        }

        public void Notify(Action<T> send)
        {
            T[] callbacks;
            lock (_callbacks)
            {
                callbacks = _callbacks.ToArray();
            }
            Send(callbacks, send);
        }

        public void Send(IEnumerable<T> callbacks, Action<T> send)
        {
            _queue.Add(() =>
            {
                foreach (T callback in callbacks)
                {
                    try
                    {
                        send(callback);
                    }
                    catch (Exception)
                    {
                        Remove(callback);
                    }
                }
            });
        }

        public void Dispose()
        {
            _queue.CompleteAdding();
        }
    }
}
