// Part of the stand-in for the VeriStand Gateway: the clients a service calls back.
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace NationalInstruments.VeriStand.Gateway
{
    /// <summary>
    /// The callback channels of the clients of one service. Events go out one at a time, in order, on the thread
    /// that raises them; a client whose channel fails is dropped.
    /// </summary>
    internal class Subscribers<T> where T : class
    {
        private readonly List<T> _callbacks = new List<T>();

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
            lock (_callbacks)
            {
                Send(_callbacks.ToArray(), send);
            }
        }

        public void Send(IEnumerable<T> callbacks, Action<T> send)
        {
            lock (_callbacks)
            {
                foreach (T callback in callbacks)
                {
                    try
                    {
                        send(callback);
                    }
                    catch (Exception)
                    {
                        _callbacks.Remove(callback);
                    }
                }
            }
        }
    }
}
