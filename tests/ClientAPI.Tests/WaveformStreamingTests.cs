/*
 * Checks waveform streaming against a live gateway that the constructor connects to the sample
 * system before every test. Each test builds stream specifications, registers a handler that
 * queues every delivered buffer, waits for data, then unregisters or stops. It then checks Dt,
 * sample offsets and sample values against the two known signals. Quiet runs before the queue is
 * inspected, so no buffer still in flight changes the counts. Tests that stream also stop their
 * specifications at the end.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using NationalInstruments.VeriStand.ClientAPI.WaveformStreaming;
using Xunit;

namespace NationalInstruments.VeriStand.ClientAPI.Tests
{
    /// <summary>
    /// Classes in the same xUnit collection never run in parallel, so tests sharing the gateway do
    /// not stream over each other.
    /// </summary>
    [Collection("Gateway")]
    public class WaveformStreamingTests
    {
        private const string CrankAngle = "Targets/Controller/Waveforms/Crank Angle";
        private const string Vibration = "Targets/Controller/Waveforms/Vibration";
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly IWaveformStreaming _streaming;

        /// <summary>
        /// xUnit builds a new instance for each test, so this connect runs before every test, and a
        /// failed connection fails the test before its body starts.
        /// </summary>
        public WaveformStreamingTests()
        {
            Factory factory = new Factory();
            Assert.False(factory.GetIWorkspace2(GatewayFixture.Address).ConnectToSystem(GatewayFixture.SampleSystemDefinition, true, 10000).IsError);
            _streaming = factory.GetIWaveformStreaming(GatewayFixture.Address);
        }

        /// <summary>
        /// A rate of 0 sets StreamDataAtAcquisionRate and leaves CustomRate unset. A positive rate
        /// clears that flag and sets CustomRate. For example, Specification(CrankAngle, 200) gives
        /// acquisition-rate false and CustomRate 200. A negative rate sets neither. A null
        /// condition becomes StreamAllData.
        /// </summary>
        private static WaveformStreamSpecification Specification(string path, double rate, WaveformStreamCondition condition = null)
        {
            var specification = new WaveformStreamSpecification(path) { StreamDataAtAcquisionRate = rate == 0, StreamCondition = condition ?? new StreamAllData() };
            if (rate > 0)
            {
                specification.CustomRate = rate;
            }
            return specification;
        }

        // Crank Angle: 1 sin(2 pi 5 t); Vibration: 2 (cos + i sin)(2 pi 25 t).
        private static double CrankAngleAt(double t) => Math.Sin(2 * Math.PI * 5 * t);

        /// <summary>
        /// Each sample's time is rebuilt as (OffsetFromStartInSamples + i) * Dt and compared to 9
        /// decimal places. For example, offset 40, Dt 0.005 and i = 2 give t = 0.21. The index is
        /// cast to ulong because the offset is ulong.
        /// </summary>
        private static void AssertSamples(WaveformDataEventArgs buffer, double[] samples, Func<double, double> waveform)
        {
            for (int i = 0; i < samples.Length; i++)
            {
                Assert.Equal(waveform((buffer.OffsetFromStartInSamples + (ulong)i) * buffer.Dt), samples[i], 9);
            }
        }

        // Whether a count stops growing once what is in flight has arrived.
        private static bool Quiet(Func<int> count)
        {
            // The first sleep lets buffers already in flight arrive. The result is true only if
            // the count does not change across the next 400 ms, so it shows no growth over that
            // window and nothing beyond it.
            Thread.Sleep(300);
            int before = count();
            Thread.Sleep(400);
            return count() == before;
        }

        [Fact]
        public void StreamsStartAndStop()
        {
            WaveformStreamSpecification[] specifications = { Specification(CrankAngle, 100) };
            var buffers = new ConcurrentQueue<WaveformDataDBLEventArgs>();
            EventHandler<WaveformDataDBLEventArgs> handler = (s, e) => buffers.Enqueue(e);
            Assert.False(_streaming.StartStreamingWaveforms(specifications).IsError);
            Assert.False(_streaming.RegisterForDBLWaveformData(specifications, handler).IsError);
            // SpinUntil returns false when the 10 s wait runs out, which fails the assert if no
            // buffer ever arrives.
            Assert.True(SpinWait.SpinUntil(() => buffers.Count > 0, Wait));

            Assert.False(_streaming.StopStreamingWaveforms(specifications).IsError);
            // `stopped` snapshots the queue length once delivery has gone quiet, so Skip(stopped)
            // below looks only at buffers that arrived after the restart.
            Assert.True(Quiet(() => buffers.Count));
            int stopped = buffers.Count;
            Assert.False(_streaming.StartStreamingWaveforms(specifications).IsError);
            // A restart must begin sample numbering again, so some post-restart buffer has offset
            // 0. The handler registered before the stop keeps receiving without being registered
            // again.
            Assert.True(SpinWait.SpinUntil(() => buffers.Skip(stopped).Any(b => b.OffsetFromStartInSamples == 0), Wait));

            Assert.False(_streaming.UnregisterForDBLWaveformData(specifications, handler).IsError);
            Assert.False(_streaming.StopStreamingWaveforms(specifications).IsError);
            // A path that is not in the deployed system makes the start fail.
            Assert.True(_streaming.StartStreamingWaveforms(new[] { Specification("Targets/Controller/Waveforms/None", 100) }).IsError);
        }

        [Fact]
        public void DoubleWaveformBuffersHoldItsSamplesAtTheAskedRate()
        {
            // The second specification reaches Crank Angle through the alias path at a custom rate
            // of 200. Streaming is never started explicitly here; registering alone is expected to
            // deliver data.
            WaveformStreamSpecification[] specifications = { Specification(CrankAngle, 0), Specification("Aliases/Crank", 200) };
            var buffers = new ConcurrentQueue<WaveformDataDBLEventArgs>();
            EventHandler<WaveformDataDBLEventArgs> handler = (s, e) => buffers.Enqueue(e);
            Assert.False(_streaming.RegisterForDBLWaveformData(specifications, handler).IsError);
            // At least two reduced-rate buffers are needed, because the continuity check below
            // compares the first two.
            Assert.True(SpinWait.SpinUntil(() => buffers.Count(b => b.WaveformStreamSpecification.Equals(specifications[1])) >= 2, Wait));
            Assert.False(_streaming.UnregisterForDBLWaveformData(specifications, handler).IsError);
            Assert.True(Quiet(() => buffers.Count));

            WaveformDataDBLEventArgs[] acquired = buffers.Where(b => b.WaveformStreamSpecification.Equals(specifications[0])).ToArray();
            WaveformDataDBLEventArgs[] reduced = buffers.Where(b => b.WaveformStreamSpecification.Equals(specifications[1])).ToArray();
            // Acquisition-rate buffers carry Dt 0.001, and the custom rate of 200 gives Dt = 1/200
            // = 0.005.
            Assert.All(acquired, b => Assert.Equal(0.001, b.Dt));
            Assert.All(reduced, b => Assert.Equal(0.005, b.Dt));
            // Buffers from both specifications must follow the same crank-angle sine, so the alias
            // delivers the same signal.
            Assert.All(buffers, b => AssertSamples(b, b.Data, CrankAngleAt));
            // Consecutive buffers leave no gap. For example, a first buffer at offset 0 holding 50
            // samples means the next starts at offset 50.
            Assert.Equal(reduced[0].OffsetFromStartInSamples + (ulong)reduced[0].Data.Length, reduced[1].OffsetFromStartInSamples);
            // The timestamp must fall within the last 60 s, counted in seconds from the epoch that
            // the bounds use.
            Assert.InRange(reduced[0].SecondsSinceEpoch, (DateTime.UtcNow - new DateTime(1904, 1, 1)).TotalSeconds - 60, (DateTime.UtcNow - new DateTime(1904, 1, 1)).TotalSeconds);
            // Vibration is complex, so registering a double handler for it is refused.
            Assert.True(_streaming.RegisterForDBLWaveformData(new[] { Specification(Vibration, 0) }, handler).IsError);
            Assert.False(_streaming.StopStreamingWaveforms(specifications).IsError);
        }

        [Fact]
        public void ComplexWaveformBuffersHoldRealAndImaginaryParts()
        {
            WaveformStreamSpecification[] specifications = { Specification(Vibration, 0) };
            var buffers = new ConcurrentQueue<WaveformDataCDBEventArgs>();
            EventHandler<WaveformDataCDBEventArgs> handler = (s, e) => buffers.Enqueue(e);
            Assert.False(_streaming.RegisterForCDBWaveformData(specifications, handler).IsError);
            Assert.True(SpinWait.SpinUntil(() => buffers.Count > 0, Wait));
            Assert.False(_streaming.UnregisterForCDBWaveformData(specifications, handler).IsError);
            Assert.True(Quiet(() => buffers.Count));

            WaveformDataCDBEventArgs buffer = buffers.First();
            // The complex waveform reports Dt 0.002. Its real part must follow 2·cos and its
            // imaginary part 2·sin, both at 25 Hz.
            Assert.Equal(0.002, buffer.Dt);
            AssertSamples(buffer, buffer.RealData, t => 2 * Math.Cos(2 * Math.PI * 25 * t));
            AssertSamples(buffer, buffer.ImaginaryData, t => 2 * Math.Sin(2 * Math.PI * 25 * t));
            // The reverse mismatch is refused as well: a complex handler cannot register for the
            // real-valued Crank Angle.
            Assert.True(_streaming.RegisterForCDBWaveformData(new[] { Specification(CrankAngle, 0) }, handler).IsError);
            Assert.False(_streaming.StopStreamingWaveforms(specifications).IsError);
        }

        [Fact]
        public void WatchersRaiseTheirEventUntilDisposed()
        {
            WaveformStreamSpecification first = Specification(CrankAngle, 300), second = Specification(CrankAngle, 400);
            var buffers = new ConcurrentQueue<WaveformDataDBLEventArgs>();
            // The watcher starts delivering on construction with no explicit start call. Its event
            // handler is attached only after that, so buffers raised before then are not counted.
            var watcher = new WaveformDataWatcherDBL(_streaming, new[] { first });
            watcher.WaveformDataEventHandler += (s, e) => buffers.Enqueue(e);
            Assert.True(SpinWait.SpinUntil(() => buffers.Count > 0, Wait));
            // Assigning the specifications switches the stream. The property reads back the new
            // array, and buffers for `second` must appear.
            watcher.WaveformStreamSpecifications = new[] { second };
            Assert.Equal(new[] { second }, watcher.WaveformStreamSpecifications);
            Assert.True(SpinWait.SpinUntil(() => buffers.Any(b => b.WaveformStreamSpecification.Equals(second)), Wait));
            // Only `first` buffers are counted here, so `second` buffers may keep arriving while
            // this passes.
            Assert.True(Quiet(() => buffers.Count(b => b.WaveformStreamSpecification.Equals(first))));
            watcher.Dispose();
            // After Dispose, no buffers of any specification may arrive.
            Assert.True(Quiet(() => buffers.Count));

            int complexBuffers = 0;
            var complexWatcher = new WaveformDataWatcherCDB(_streaming, new[] { Specification(Vibration, 100) });
            complexWatcher.WaveformDataEventHandler += (s, e) => Interlocked.Increment(ref complexBuffers);
            Assert.True(SpinWait.SpinUntil(() => complexBuffers > 0, Wait));
            complexWatcher.Dispose();
            // Assert.Throws matches the exact type, so the double watcher on a complex waveform
            // must throw Exception itself and not a subclass.
            Assert.Throws<Exception>(() => new WaveformDataWatcherDBL(_streaming, new[] { Specification(Vibration, 100) }));
            // The result is not checked because this is cleanup only.
            _streaming.StopStreamingWaveforms(new[] { first, Specification(Vibration, 100) });
        }

        [Fact]
        public void StreamConditionsLimitWhatArrivesAndDtsAreReported()
        {
            // StreamFirstNSeconds(0.2) at rate 200 should deliver 0.2 × 200 = 40 samples in total.
            WaveformStreamSpecification firstSeconds = Specification(CrankAngle, 200, new StreamFirstNSeconds(0.2));
            // The last argument false keeps only values inside [-0.5, 0.5]. Its true twin below
            // keeps only values with magnitude above 0.5.
            WaveformStreamSpecification inRange = Specification(CrankAngle, 0, new StreamInRangeDBL(0.5, -0.5, false));
            WaveformStreamSpecification outOfRange = Specification(CrankAngle, 0, new StreamInRangeDBL(0.5, -0.5, true));
            WaveformStreamSpecification[] specifications = { firstSeconds, inRange, outOfRange };
            var buffers = new ConcurrentQueue<WaveformDataDBLEventArgs>();
            EventHandler<WaveformDataDBLEventArgs> handler = (s, e) => buffers.Enqueue(e);
            // Stops these specifications before registering, so the first-seconds stream is
            // expected to start at offset 0.
            _streaming.StopStreamingWaveforms(specifications);
            Assert.False(_streaming.RegisterForDBLWaveformData(specifications, handler).IsError);
            // A fixed 700 ms window replaces waiting on a count, since the first-seconds stream
            // ends after 40 samples.
            Thread.Sleep(700);
            Assert.False(_streaming.UnregisterForDBLWaveformData(specifications, handler).IsError);

            WaveformDataDBLEventArgs[] first = buffers.Where(b => b.WaveformStreamSpecification.Equals(firstSeconds)).ToArray();
            Assert.Equal(0UL, first[0].OffsetFromStartInSamples);
            Assert.Equal(40, first.Sum(b => b.Data.Length));
            Assert.All(first, b => AssertSamples(b, b.Data, CrankAngleAt));
            Assert.All(buffers.Where(b => b.WaveformStreamSpecification.Equals(inRange)), b => Assert.All(b.Data, v => Assert.InRange(v, -0.5, 0.5)));
            Assert.All(buffers.Where(b => b.WaveformStreamSpecification.Equals(outOfRange)), b => Assert.All(b.Data, v => Assert.True(Math.Abs(v) > 0.5)));
            // More than two in-range buffers must arrive within the window, so the filter does not
            // simply drop everything.
            Assert.True(buffers.Count(b => b.WaveformStreamSpecification.Equals(inRange)) > 2);

            double[] dts;
            Assert.False(_streaming.GetWaveformDtValues(new[] { CrankAngle, Vibration }, out dts).IsError);
            // Dt values come back in the order the paths are given: 0.001 for Crank Angle, then
            // 0.002 for Vibration.
            Assert.Equal(new[] { 0.001, 0.002 }, dts);
            Assert.True(_streaming.GetWaveformDtValues(new[] { "Targets/Controller/Waveforms/None" }, out dts).IsError);
            _streaming.StopStreamingWaveforms(specifications);
        }
    }
}
