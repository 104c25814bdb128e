// Part of the stand-in for the VeriStand Gateway: what each of its services shares.
using System;

namespace NationalInstruments.VeriStand.Gateway
{
    /// <summary>
    /// A service of the stand-in: the system it answers from, and the clients that asked to be called back.
    /// </summary>
    internal abstract class GatewayService<TCallback> : IDisposable where TCallback : class, Contracts.IServiceStatusCallback
    {
        protected readonly GatewaySystem _system;
        protected readonly Subscribers<TCallback> _clients = new Subscribers<TCallback>();

        protected GatewayService(GatewaySystem system)
        {
            _system = system;
        }

        public void SubscribeServiceClosingEvt()
        {
            _clients.Add(Subscribers<TCallback>.Current);
        }

        public void UnsubscribeServiceClosingEvt()
        {
            _clients.Remove(Subscribers<TCallback>.Current);
        }

        public void Dispose()
        {
            _clients.Notify(c => c.OnServiceClosing());
        }
    }
}
