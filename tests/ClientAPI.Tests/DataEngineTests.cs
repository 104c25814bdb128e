using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using NationalInstruments.Restricted.VeriStand.ClientAPI;
using Xunit;

namespace NationalInstruments.VeriStand.ClientAPI.Tests
{
    [Collection("Gateway")]
    public class DataEngineTests
    {
        private const string Address = "de://local";
        private const string Speed = "Targets/Controller/User Channels/Engine Speed";
        /// <summary>
        /// The container is static, so every test and every initialization share it, and with it
        /// the engine instance that the monitor test fetches.
        /// </summary>
        private static readonly CompositionContainer Container = new CompositionContainer(new AssemblyCatalog(typeof(DataEngine.DataEngine).Assembly));

        public DataEngineTests()
        {
            CompositionManager.InitializeAsync(Container).Wait();
        }

        [Fact]
        public void WorkspaceAnswersFromTheDataEngine()
        {
            IWorkspace2 workspace = new Factory().GetIWorkspace2(Address);
            Assert.False(workspace.ConnectToSystem(GatewayFixture.SampleSystemDefinition, true, 10000).IsError);
            SystemState state;
            string file, workspaceFile, ip, md5;
            string[] targets;
            Assert.False(workspace.GetSystemState(out state, out file, out targets).IsError);
            Assert.Equal(SystemState.Active, state);
            Assert.Equal(new[] { "Controller", "Logger" }, targets);
            Assert.False(workspace.GetEngineState(out state, out workspaceFile, out file, out ip).IsError);
            // The engine reports the host part of the address as its IP.
            Assert.Equal("local", ip);
            Assert.False(workspace.GetSystemDefinitionMD5Checksum(out md5).IsError);
            using (var hash = MD5.Create())
            {
                // The checksum is expected to be the MD5 of the definition file in uppercase hex,
                // with the dashes that BitConverter inserts removed.
                Assert.Equal(BitConverter.ToString(hash.ComputeHash(File.ReadAllBytes(GatewayFixture.SampleSystemDefinition))).Replace("-", ""), md5);
            }
            string[] aliases, channels;
            Assert.False(workspace.GetAliasList(out aliases, out channels).IsError);
            Assert.Equal(new[] { "Speed", "Throttle", "Crank" }, aliases);
            NodeInfo[] nodes;
            Assert.False(workspace.GetMultipleSystemNodesData(new[] { Speed }, out nodes).IsError);
            Assert.Equal("Channel", nodes[0].Type);
            Assert.True(workspace.GetMultipleSystemNodesData(new[] { "Nothing" }, out nodes).IsError);
            double[] values;
            Assert.False(workspace.GetMultipleChannelValues(new[] { Speed, "Throttle" }, out values).IsError);
            Assert.Equal(new[] { 1500, 0.25 }, values);
            DataArray[] arrays;
            Assert.False(workspace.GetChannelValues(new[] { Speed }, out arrays).IsError);
            Assert.Equal(1500, arrays[0].Value[0]);
            // Writing a channel and locking the connection both fail on this engine, while the
            // reads above succeed.
            Assert.True(workspace.SetSingleChannelValue(Speed, 1).IsError);
            Assert.True(workspace.LockConnection("", "secret").IsError);

            // After disconnecting, the state is Idle and the checksum call fails with
            // kSystemNotDeployed.
            Assert.False(workspace.DisconnectFromSystem(string.Empty, true).IsError);
            Assert.False(workspace.GetSystemState(out state, out file, out targets).IsError);
            Assert.Equal(SystemState.Idle, state);
            Assert.Equal(unchecked((uint)ClientErrors.kSystemNotDeployed), workspace.GetSystemDefinitionMD5Checksum(out md5).Code);
        }

        [Fact]
        public void ChannelMonitorHearsTheDataEngine()
        {
            Assert.False(new Factory().GetIWorkspace2(Address).ConnectToSystem(GatewayFixture.SampleSystemDefinition, true, 10000).IsError);
            IChannelMonitor monitor = new Factory().GetIChannelMonitor(Address);
            var changes = new BlockingCollection<double>();
            EventHandler<ChannelValueChangeEventArgs> handler = (sender, e) => changes.Add(e.NewValue.Value[0]);
            // The handler is registered by the alias Speed but unregistered by the full path
            // below. The test expects no further change after that removal.
            Assert.False(monitor.RegisterChannelValueMontior("Speed", handler).IsError);
            var engine = Container.GetExportedValue<IVeriStandPefEngine>() as DataEngine.DataEngine;
            // Values set directly on the engine reach monitor handlers on another thread, hence
            // the timed take.
            engine.SetChannelValue(Speed, 4321);
            double value;
            Assert.True(changes.TryTake(out value, TimeSpan.FromSeconds(10)));
            Assert.Equal(4321, value);
            Assert.False(monitor.UnregisterChannelValueMontior(Speed, handler).IsError);
            engine.SetChannelValue(Speed, 1);
            Assert.Empty(changes);
            Assert.True(monitor.RegisterChannelValueMontior("Nothing", handler).IsError);
        }
    }
}
