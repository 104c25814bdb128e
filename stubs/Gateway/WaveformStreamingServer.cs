// Part of the stand-in for the VeriStand Gateway: its waveform streaming server ("WaveformStreamingServer"). Its
// waveforms are the "waveform" lines of the system definition (see Sample.sysdef): sample k of a double waveform is
// a sin(2 pi f k dt), of a complex waveform a (cos + i sin)(2 pi f k dt). A waveform is acquired from the time it is
// put into the streaming state, or first registered for, until it is taken out of it. Every 100 ms the new samples go
// to each client registered for the waveform, as its specification asks: reduced to the custom rate unless the
// acquisition rate is asked for, and only the samples its stream condition keeps, one buffer for each run of them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel;
using System.Threading;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.ClientAPI.WaveformStreaming;
using NationalInstruments.VeriStand.Contracts.WaveformStreaming;

namespace NationalInstruments.VeriStand.Gateway
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    internal class WaveformStreamingServer : GatewayService<IWaveformStreamingServiceStatusCallback>, IWaveformStreamingServices
    {
        // Waveform time stamps count from the epoch of NI time stamps, 1904-01-01 UTC.
        private static readonly DateTime Epoch = new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private const int BufferPeriod = 100;

        private class Stream
        {
            public SystemNode Waveform;
            public double Dt;
            public DateTime Start = DateTime.UtcNow;
            public long Acquired;
        }

        private class Registration
        {
            public string Session;
            public IWaveformStreamingServiceStatusCallback Client;
            public WaveformStreamSpecification Specification;
            public string WaveformPath;
            public byte[] Bytes;
        }

        private readonly object _lock = new object();
        private readonly Dictionary<string, Stream> _streams = new Dictionary<string, Stream>();
        private readonly List<Registration> _registrations = new List<Registration>();
        private readonly Timer _timer;

        public WaveformStreamingServer(GatewaySystem system)
            : base(system)
        {
            _timer = new Timer(state => SendBuffers(), null, BufferPeriod, BufferPeriod);
        }

        private static double Setting(SystemNode waveform, string key) => double.Parse(waveform.Settings[key], CultureInfo.InvariantCulture);

        /// <summary>
        /// Reads the specifications and finds their waveforms; with a type, each must be of that type.
        /// </summary>
        private Error Read(byte[] bytes, string type, out WaveformStreamSpecification[] specifications, out SystemNode[] waveforms)
        {
            specifications = (WaveformStreamSpecification[])new BinaryFormatter().Deserialize(new MemoryStream(bytes));
            waveforms = new SystemNode[specifications.Length];
            lock (_system.Lock)
            {
                for (int i = 0; i < specifications.Length; i++)
                {
                    Error e = _system.FindNode(specifications[i].WaveformPath, "Waveform", out waveforms[i]);
                    if (e.IsError)
                    {
                        return e;
                    }
                    if (type != null && waveforms[i].Settings["type"] != type)
                    {
                        return GatewaySystem.Fail(GatewayError.NotSupported, "Not a " + type + " waveform: " + specifications[i].WaveformPath);
                    }
                }
            }
            return Error.NoError;
        }

        public Error CheckDBLStreamSpecs(byte[] waveformStreamSpecifications) => Check(waveformStreamSpecifications, "double");

        public Error CheckCDBStreamSpecs(byte[] waveformStreamSpecifications) => Check(waveformStreamSpecifications, "complex");

        private Error Check(byte[] bytes, string type)
        {
            WaveformStreamSpecification[] specifications;
            SystemNode[] waveforms;
            return Read(bytes, type, out specifications, out waveforms);
        }

        public Error StartWaveformStreams(byte[] waveformStreamSpecifications)
        {
            WaveformStreamSpecification[] specifications;
            SystemNode[] waveforms;
            Error e = Read(waveformStreamSpecifications, null, out specifications, out waveforms);
            Acquire(e.IsError ? new SystemNode[0] : waveforms);
            return e;
        }

        private void Acquire(SystemNode[] waveforms)
        {
            lock (_lock)
            {
                foreach (SystemNode waveform in waveforms.Where(w => !_streams.ContainsKey(w.Path)))
                {
                    _streams.Add(waveform.Path, new Stream { Waveform = waveform, Dt = Setting(waveform, "dt") });
                }
            }
        }

        public Error StopWaveformStreams(byte[] waveformStreamSpecifications)
        {
            WaveformStreamSpecification[] specifications;
            SystemNode[] waveforms;
            Error e = Read(waveformStreamSpecifications, null, out specifications, out waveforms);
            lock (_lock)
            {
                foreach (SystemNode waveform in e.IsError ? new SystemNode[0] : waveforms)
                {
                    _streams.Remove(waveform.Path);
                }
            }
            return e;
        }

        public Error RegisterForWaveformData(byte[] waveformStreamSpecifications)
        {
            WaveformStreamSpecification[] specifications;
            SystemNode[] waveforms;
            Error e = Read(waveformStreamSpecifications, null, out specifications, out waveforms);
            var client = Subscribers<IWaveformStreamingServiceStatusCallback>.Current;
            lock (_lock)
            {
                for (int i = 0; i < (e.IsError ? 0 : specifications.Length); i++)
                {
                    var bytes = new MemoryStream();
                    new BinaryFormatter().Serialize(bytes, specifications[i]);
                    _registrations.Add(new Registration { Session = OperationContext.Current.SessionId, Client = client, Specification = specifications[i],
                        WaveformPath = waveforms[i].Path, Bytes = bytes.ToArray() });
                }
            }
            Acquire(e.IsError ? new SystemNode[0] : waveforms);
            return e;
        }

        public Error UnregisterForWaveformData(byte[] waveformStreamSpecifications)
        {
            var specifications = (WaveformStreamSpecification[])new BinaryFormatter().Deserialize(new MemoryStream(waveformStreamSpecifications));
            lock (_lock)
            {
                _registrations.RemoveAll(r => r.Session == OperationContext.Current.SessionId && specifications.Contains(r.Specification));
            }
            return Error.NoError;
        }

        public Error GetWaveformDtValues(string[] waveformPaths, out double[] dtValues)
        {
            lock (_system.Lock)
            {
                dtValues = new double[waveformPaths.Length];
                for (int i = 0; i < waveformPaths.Length; i++)
                {
                    SystemNode waveform;
                    Error e = _system.FindNode(waveformPaths[i], "Waveform", out waveform);
                    if (e.IsError)
                    {
                        return e;
                    }
                    dtValues[i] = Setting(waveform, "dt");
                }
                return Error.NoError;
            }
        }

        /// <summary>
        /// Acquires each streaming waveform's new samples and sends them to its registrations.
        /// </summary>
        private void SendBuffers()
        {
            if (!Monitor.TryEnter(_lock))
            {
                return; // the tick before is still sending; the next one sends what this one would have
            }
            try
            {
                foreach (Stream stream in _streams.Values)
                {
                    long acquired = (long)((DateTime.UtcNow - stream.Start).TotalSeconds / stream.Dt);
                    foreach (Registration registration in _registrations.Where(r => r.WaveformPath == stream.Waveform.Path).ToArray())
                    {
                        try
                        {
                            Send(stream, registration, stream.Acquired, acquired);
                        }
                        catch (Exception)
                        {
                            _registrations.Remove(registration);
                        }
                    }
                    stream.Acquired = acquired;
                }
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Sends a registration the samples acquired from one index up to another, as its specification asks.
        /// </summary>
        private static void Send(Stream stream, Registration registration, long from, long to)
        {
            WaveformStreamSpecification specification = registration.Specification;
            long step = specification.StreamDataAtAcquisionRate ? 1 : Math.Max(1, (long)Math.Round(1 / (stream.Dt * specification.CustomRate)));
            double dt = stream.Dt * step;
            double amplitude = Setting(stream.Waveform, "amplitude");
            double omega = 2 * Math.PI * Setting(stream.Waveform, "frequency");
            bool complex = stream.Waveform.Settings["type"] == "complex";
            Func<long, double> real = k => amplitude * (complex ? Math.Cos(omega * k * dt) : Math.Sin(omega * k * dt));
            var run = new List<long>();
            for (long k = (from + step - 1) / step; k <= (to + step - 1) / step; k++)
            {
                if (k * step < to && Keeps(specification.StreamCondition, k * dt, real(k)))
                {
                    run.Add(k);
                }
                else if (run.Count > 0)
                {
                    double start = run[0] * dt;
                    DateTime time = stream.Start.AddTicks((long)(start * TimeSpan.TicksPerSecond));
                    long seconds = (long)Math.Floor((time - Epoch).TotalSeconds);
                    ulong femtoseconds = (ulong)(time - Epoch.AddSeconds(seconds)).Ticks * 100000000UL;
                    if (complex)
                    {
                        registration.Client.NotifyCDBWaveformData(registration.Bytes, seconds, femtoseconds, dt, (ulong)run[0],
                            run.Select(real).ToArray(), run.Select(i => amplitude * Math.Sin(omega * i * dt)).ToArray());
                    }
                    else
                    {
                        registration.Client.NotifyDBLWaveformData(registration.Bytes, seconds, femtoseconds, dt, (ulong)run[0], run.Select(real).ToArray());
                    }
                    run.Clear();
                }
            }
        }

        /// <summary>
        /// Whether a stream condition keeps the sample at a time from the stream's start, of a value.
        /// </summary>
        private static bool Keeps(WaveformStreamCondition condition, double time, double value)
        {
            var first = condition as StreamFirstNSeconds;
            var nOfM = condition as StreamNOfMSeconds;
            var range = condition as StreamInRangeDBL;
            return first != null ? time < first.NSeconds :
                nOfM != null ? time % nOfM.MSeconds < nOfM.NSeconds :
                range != null ? (value >= range.LowLimit && value <= range.HighLimit) != range.Invert :
                true;
        }
    }
}
