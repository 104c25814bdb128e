/*
 * Checks workspace services on a system that the constructor deploys before every test. The
 * services covered are browsing the node tree and aliases, UDP channel stream sessions, logging to
 * a file, engine restart with status and error notifications, and channel-value monitoring. Each
 * test calls the workspace and then checks the results it returns or waits, up to Wait, for the
 * event it expects.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace NationalInstruments.VeriStand.ClientAPI.Tests
{
    [Collection("Gateway")]
    public class WorkspaceSystemTests
    {
        private const string Speed = "Targets/Controller/User Channels/Engine Speed";
        private const string Throttle = "Targets/Controller/User Channels/Throttle";
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Field initializers run before the constructor body, so the workspace exists when the
        /// constructor connects.
        /// </summary>
        private readonly IWorkspace2 _workspace = new Factory().GetIWorkspace2(GatewayFixture.Address);

        public WorkspaceSystemTests()
        {
            Assert.False(_workspace.ConnectToSystem(GatewayFixture.SampleSystemDefinition, true, 10000).IsError);
        }

        [Fact]
        public void BrowsingReturnsTheDeployedNodes()
        {
            NodeInfo[] nodes;
            Assert.False(_workspace.GetSystemNodeChildren("Targets", out nodes).IsError);
            // Children come back in deployment order, and each is typed "Target".
            Assert.Equal(new[] { "Controller", "Logger" }, nodes.Select(n => n.Name));
            Assert.All(nodes, n => Assert.Equal("Target", n.Type));

            // Nodes are returned in the order of the requested paths. A channel and a section in
            // one call report their types as "Channel" and "Section".
            Assert.False(_workspace.GetMultipleSystemNodesData(new[] { Speed, "Targets/Controller/User Channels" }, out nodes).IsError);
            Assert.Equal(new[] { "Engine Speed", "User Channels" }, nodes.Select(n => n.Name));
            Assert.Equal(new[] { Speed, "Targets/Controller/User Channels" }, nodes.Select(n => n.Path));
            Assert.Equal(new[] { "Channel", "Section" }, nodes.Select(n => n.Type));

            Assert.False(_workspace.GetSystemNodeChannelList("Targets/Controller", out nodes).IsError);
            Assert.Equal(new[] { "Engine Speed", "Throttle", "Coolant Temperature", "Gain Table" }, nodes.Select(n => n.Name));
            // Listing waveforms from "Targets" finds ones nested deeper, under
            // Controller/Waveforms.
            Assert.False(_workspace.GetSystemNodeWaveformList("Targets", out nodes).IsError);
            Assert.Equal(new[] { "Targets/Controller/Waveforms/Crank Angle", "Targets/Controller/Waveforms/Vibration" }, nodes.Select(n => n.Path));

            string[] aliases, channels;
            Assert.False(_workspace.GetAliasList(out aliases, out channels).IsError);
            Assert.Equal(new[] { "Speed", "Throttle", "Crank" }, aliases);
            // Aliases and channels are parallel arrays, so aliases[i] names channels[i]. For
            // example, "Crank" maps to the Crank Angle waveform path.
            Assert.Equal(new[] { Speed, Throttle, "Targets/Controller/Waveforms/Crank Angle" }, channels);

            Assert.True(_workspace.GetSystemNodeChildren("Targets/Nothing", out nodes).IsError);
            Assert.True(_workspace.GetSystemNodeChannelList("Targets/Nothing", out nodes).IsError);
            // One missing path makes the whole multi-node request fail.
            Assert.True(_workspace.GetMultipleSystemNodesData(new[] { Speed, "Targets/Nothing" }, out nodes).IsError);
        }

        [Fact]
        public void UdpStreamSessionGetsTheStreamOfItsChannelsAndResetsWhenTheSystemGoesIdle()
        {
            // Channels may be given by full path or by alias ("Speed").
            IUDPChannelStreamSession session = _workspace.GetIUDPChannelStreamSession(new[] { Throttle, "Speed" });
            session.Multicast = false;
            session.ClientPort = 50123;
            session.MaxRate = 100;
            session.ByteOrder = ByteOrder.LittleEndian;
            string address;
            ushort port;
            int maxPacketSize;
            int[] channelIds, packetIds;
            Assert.False(session.DeployUDPChannelStreamSession(out address, out port, out maxPacketSize, out channelIds, out packetIds).IsError);
            // With unicast and a fixed client port, the deploy reports the gateway address and
            // that same port back.
            Assert.Equal(GatewayFixture.Address, address);
            Assert.Equal(50123, port);
            Assert.Equal(16 + 2 * 12, maxPacketSize);
            // Channel ids come back in request order, and both channels share one packet id.
            Assert.Equal(new[] { 1, 0 }, channelIds);
            Assert.Equal(packetIds[0], packetIds[1]);
            Assert.False(session.UndeployUDPChannelStreamSession().IsError);

            session.Multicast = true;
            session.ClientPort = 0;
            // The same session is deployed again after undeploying, now as multicast with port 0.
            // The gateway must choose an address starting with "239." and a nonzero port.
            Assert.False(session.DeployUDPChannelStreamSession(out address, out port, out maxPacketSize, out channelIds, out packetIds).IsError);
            Assert.StartsWith("239.", address);
            Assert.NotEqual(0, port);

            Assert.False(_workspace.DisconnectFromSystem(string.Empty, false).IsError);
            // The deploy is retried until it fails, because the session may not stop working at
            // the moment the disconnect returns.
            Assert.True(SpinWait.SpinUntil(() => session.DeployUDPChannelStreamSession(out address, out port, out maxPacketSize, out channelIds, out packetIds).IsError, Wait));
            // A session naming an unknown channel cannot be deployed.
            Assert.True(_workspace.GetIUDPChannelStreamSession(new[] { "Nothing" }).DeployUDPChannelStreamSession(out address, out port, out maxPacketSize, out channelIds, out packetIds).IsError);
        }

        [Fact]
        public void LoggingThroughTheWorkspaceWritesTheChannelValues()
        {
            // A new GUID keeps the log file name unique across runs.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            var info = new LogInfo { FilePath = file, Channels = new[] { Speed, "Throttle" }, Rate = 50 };
            Assert.False(_workspace.StartDataLogging("run", info).IsError);
            // Starting a second log with the same name fails while the first runs, and stopping it
            // a second time fails too.
            Assert.True(_workspace.StartDataLogging("run", info).IsError);
            Assert.False(_workspace.SetMultipleChannelValues(new[] { Speed, Throttle }, new[] { 4242.0, 0.5 }).IsError);
            Assert.False(_workspace.StopDataLogging("run").IsError);
            Assert.True(_workspace.StopDataLogging("run").IsError);

            string[] lines = File.ReadAllLines(file);
            // The file is read and deleted before any assert, so a failed check does not leave it
            // in the temp folder.
            File.Delete(file);
            // The header lists Time and then each channel exactly as it was requested, full path
            // or alias.
            Assert.Equal("Time\t" + Speed + "\tThrottle", lines[0]);
            // Skip(1) drops the time column. The last row holds the values just set, while the
            // first row holds the values from before the set.
            Assert.Equal(new[] { "4242", "0.5" }, lines.Last().Split('\t').Skip(1));
            Assert.Equal(new[] { "1500", "0.25" }, lines[1].Split('\t').Skip(1));
            Assert.True(_workspace.StartDataLogging("other", new LogInfo { FilePath = file, Channels = new[] { "Nothing" }, Rate = 1 }).IsError);
        }

        [Fact]
        public void RestartAndDeployNotifyTheCaller()
        {
            var restarted = new ManualResetEventSlim();
            var deployed = new ManualResetEventSlim();
            Error notified = null;
            var failed = new ManualResetEventSlim();
            // Status text ending in "restarted" or starting with "Deployed" sets its own event.
            // Any other message sets a throwaway event.
            _workspace.OnGatewayStatusNotification += status => (status.EndsWith("restarted") ? restarted : status.StartsWith("Deployed") ? deployed : new ManualResetEventSlim()).Set();
            _workspace.OnGatewayErrorNotification += error =>
            {
                // The last reported error is kept so that its code can be matched against the one
                // ConnectToSystem returns.
                notified = error;
                failed.Set();
            };

            Assert.False(_workspace.RestartEngine(GatewayFixture.Address, "Linux_x64").IsError);
            Assert.True(restarted.Wait(Wait));
            SystemState state;
            string file;
            string[] targets;
            Assert.False(_workspace.GetSystemState(out state, out file, out targets).IsError);
            // After a restart, the engine reports the Idle state.
            Assert.Equal(SystemState.Idle, state);

            Assert.False(_workspace.ConnectToSystem(GatewayFixture.SampleSystemDefinition, true, 10000).IsError);
            Assert.True(deployed.Wait(Wait));

            string invalid = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sysdef");
            // The file is written with content that is expected to fail when connecting.
            File.WriteAllText(invalid, "channel Targets/A = not a number\n");
            Error error = _workspace.ConnectToSystem(invalid, true, 10000);
            File.Delete(invalid);
            Assert.True(error.IsError);
            Assert.True(failed.Wait(Wait));
            // The failure reaches the caller both as a return value and as a notification, with
            // the same code.
            Assert.Equal(error.Code, notified.Code);
        }

        [Fact]
        public void ChannelMonitorReceivesTheValuesSet()
        {
            IChannelMonitor monitor = new Factory().GetIChannelMonitor(GatewayFixture.Address);
            // A BlockingCollection lets TryTake wait up to Wait for a value raised on another
            // thread.
            var speedValues = new System.Collections.Concurrent.BlockingCollection<double>();
            var throttleChanged = new ManualResetEventSlim();
            // Only the first element of the new value is kept, which is enough for a scalar
            // channel.
            EventHandler<ChannelValueChangeEventArgs> onSpeed = (sender, e) => speedValues.Add(e.NewValue.Value[0]);
            EventHandler<ChannelValueChangeEventArgs> onThrottle = (sender, e) => throttleChanged.Set();

            Assert.False(monitor.RegisterChannelValueMontior(Speed, onSpeed).IsError);
            Assert.False(_workspace.SetSingleChannelValue(Speed, 777).IsError);
            double value;
            Assert.True(speedValues.TryTake(out value, Wait));
            Assert.Equal(777, value);

            Assert.False(monitor.UnregisterChannelValueMontior(Speed, onSpeed).IsError);
            Assert.False(monitor.RegisterChannelValueMontior("Throttle", onThrottle).IsError);
            Assert.False(_workspace.SetMultipleChannelValues(new[] { Speed, Throttle }, new[] { 778.0, 0.3 }).IsError);
            Assert.True(throttleChanged.Wait(Wait));
            // Throttle's event has fired by now, so Speed's unregistered handler must have added
            // nothing for the value set in the same call.
            Assert.Empty(speedValues);
            Assert.False(monitor.UnregisterChannelValueMontior("Throttle", onThrottle).IsError);
            // Registering a monitor for an unknown channel fails.
            Assert.True(monitor.RegisterChannelValueMontior("Nothing", onSpeed).IsError);
        }
    }
}
