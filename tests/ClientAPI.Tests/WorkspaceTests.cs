/*
 * Checks core workspace operations: state events on deploy and take-down, the error for a missing
 * system definition, state and checksum queries, connection and workspace-file locking, and
 * reading and writing channel values. No constructor deploys anything here, so tests that need a
 * running system call Deploy first. Several tests rely on values the sample system holds right
 * after a deploy, such as Engine Speed at 1500.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace NationalInstruments.VeriStand.ClientAPI.Tests
{
    [Collection("Gateway")]
    public class WorkspaceTests
    {
        private const string Speed = "Targets/Controller/User Channels/Engine Speed";
        private const string Throttle = "Targets/Controller/User Channels/Throttle";
        private const string GainTable = "Targets/Controller/User Channels/Gain Table";
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly IWorkspace2 _workspace = new Factory().GetIWorkspace2(GatewayFixture.Address);

        private void Deploy()
        {
            Assert.False(_workspace.ConnectToSystem(GatewayFixture.SampleSystemDefinition, true, 10000).IsError);
        }

        [Fact]
        public void DeployAndTakeDownRaiseStateEvents()
        {
            var active = new ManualResetEventSlim();
            var idle = new ManualResetEventSlim();
            var loggerDisconnected = new ManualResetEventSlim();
            // The state arrives as a byte. Active sets `active`, and every other state sets
            // `idle`.
            _workspace.OnSystemStateChange += state => (state == (byte)SystemState.Active ? active : idle).Set();
            _workspace.TargetStateChangeEvent += (sender, e) =>
            {
                if (e.Target == "Logger" && e.TargetState == TargetState.Disconnected)
                {
                    loggerDisconnected.Set();
                }
            };

            // This overload deploys through DeployOptions and names both targets explicitly.
            Assert.False(_workspace.ConnectToSystem(GatewayFixture.SampleSystemDefinition, new DeployOptions { DeploySystemDefinition = true, FilteredTargets = new[] { "Controller", "Logger" } }).IsError);
            Assert.True(active.Wait(Wait));
            Assert.False(_workspace.DisconnectTarget("Logger", false).IsError);
            Assert.True(loggerDisconnected.Wait(Wait));
            // Only Logger is reconnected, and afterwards it must report Running.
            Assert.False(_workspace.ReconnectToSystem("Logger", new DeployOptions()).IsError);
            TargetState state;
            Assert.False(_workspace.GetTargetState("Logger", out state).IsError);
            Assert.Equal(TargetState.Running, state);

            Assert.False(_workspace.DisconnectFromSystem(string.Empty, false).IsError);
            Assert.True(idle.Wait(Wait));
            // `active` is still set from the first deploy, and without Reset the wait below would
            // return at once.
            active.Reset();
            Assert.False(_workspace.ConnectToSystem(GatewayFixture.SampleSystemDefinition, false, 10000).IsError);
            Assert.True(active.Wait(Wait));

            idle.Reset();
            _workspace.AsyncDisconnectFromSystem(string.Empty, true);
            Assert.True(idle.Wait(Wait));
            // After the asynchronous disconnect with true, connecting again with false is expected
            // to fail.
            Assert.True(_workspace.ConnectToSystem(GatewayFixture.SampleSystemDefinition, false, 10000).IsError);

            Assert.False(_workspace.RunWorkspaceFile(GatewayFixture.SampleSystemDefinition, false, true, 10000, string.Empty, string.Empty).IsError);
            string workspaceFile, systemDefinition, ip;
            SystemState systemState;
            Assert.False(_workspace.GetEngineState(out systemState, out workspaceFile, out systemDefinition, out ip).IsError);
            // Running the system definition as a workspace file makes the engine report its full
            // path as the workspace file.
            Assert.Equal(Path.GetFullPath(GatewayFixture.SampleSystemDefinition), workspaceFile);
            Assert.False(_workspace.StopWorkspaceFile(string.Empty).IsError);
            Assert.False(_workspace.GetEngineState(out systemState, out workspaceFile, out systemDefinition, out ip).IsError);
            Assert.Equal(SystemState.Idle, systemState);
        }

        [Fact]
        public void MissingSystemDefinitionGivesPathNotFound()
        {
            // A fresh GUID name ensures the file does not exist.
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sysdef");
            Error error = _workspace.ConnectToSystem(missing, true, 1000);
            // `unchecked` lets the enum constant convert to uint even if its value is negative, so
            // it can be compared with Error.Code.
            Assert.Equal(unchecked((uint)ClientErrors.kPathNotFound), error.Code);
            // The error message must name the path that was not found.
            Assert.Contains(missing, error.Message);
            Assert.Equal(unchecked((uint)ClientErrors.kPathNotFound), _workspace.RunWorkspaceFile(missing, false, true, 1000, "", "").Code);
        }

        [Fact]
        public void StateDescribesTheDeployedSystem()
        {
            // Service-locator queries whose clients hang up before they are answered leave the gateway answering.
            var configuration = new ServiceConfiguration();
            // The configuration must be read first, so ServiceLocatorPortNumber holds the
            // configured port.
            configuration.ReadConfiguration();
            TcpClient[] clients = Enumerable.Range(0, 50).Select(i => new TcpClient(GatewayFixture.Address, configuration.ServiceLocatorPortNumber)).ToArray();
            byte[] query = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: " + GatewayFixture.Address + "\r\n\r\n");
            // Each client sends a full request and then closes without reading the reply.
            Array.ForEach(clients, c => c.GetStream().Write(query, 0, query.Length));
            Array.ForEach(clients, c => c.Close());
            // Proxy is set to null so the request goes straight to the gateway. It must still
            // answer after the abandoned queries.
            Assert.Equal("VeriStand Gateway", new WebClient { Proxy = null }.DownloadString("http://" + GatewayFixture.Address + ":" + configuration.ServiceLocatorPortNumber + "/"));
            Deploy();
            SystemState state;
            string systemDefinition, workspaceFile, ip;
            string[] targets;
            Assert.False(_workspace.GetSystemState(out state, out systemDefinition, out targets).IsError);
            Assert.Equal(SystemState.Active, state);
            Assert.Equal(Path.GetFullPath(GatewayFixture.SampleSystemDefinition), systemDefinition);
            // Targets are listed in deployment order.
            Assert.Equal(new[] { "Controller", "Logger" }, targets);
            Assert.False(_workspace.GetEngineState(out state, out workspaceFile, out systemDefinition, out ip).IsError);
            Assert.Equal(GatewayFixture.Address, ip);

            string md5;
            Assert.False(_workspace.GetSystemDefinitionMD5Checksum(out md5).IsError);
            using (var hash = MD5.Create())
            {
                // BitConverter.ToString yields uppercase hex pairs joined by dashes, so the
                // gateway must report uppercase hex with no separators. For example, bytes AB 01
                // give "AB-01", which becomes "AB01".
                Assert.Equal(BitConverter.ToString(hash.ComputeHash(File.ReadAllBytes(GatewayFixture.SampleSystemDefinition))).Replace("-", ""), md5);
            }

            TargetState targetState;
            Assert.True(_workspace.GetTargetState("NoSuchTarget", out targetState).IsError);
        }

        [Fact]
        public void LockedConnectionRefusesAnotherPassword()
        {
            Deploy();
            // A whitespace-only password is refused with kUnsecurePassword, and no lock is taken.
            Assert.Equal(unchecked((uint)ClientErrors.kUnsecurePassword), _workspace.LockConnection(string.Empty, " ").Code);
            Assert.False(_workspace.LockConnection(string.Empty, "secret").IsError);
            Assert.True(_workspace.DisconnectFromSystem("wrong", false).IsError);
            // Locking the workspace file needs the current connection password as its first
            // argument.
            Assert.True(_workspace.LockWorkspaceFile("wrong", "other").IsError);
            Assert.False(_workspace.LockWorkspaceFile("secret", "other").IsError);
            // Once the workspace file is locked, unlocking the connection with its own password
            // fails. Unlocking the workspace file with its password succeeds and allows the final
            // disconnect with an empty password.
            Assert.True(_workspace.UnlockConnection("secret").IsError);
            Assert.False(_workspace.UnlockWorkspaceFile("other").IsError);
            Assert.False(_workspace.DisconnectFromSystem(string.Empty, false).IsError);
        }

        [Fact]
        public void ChannelValuesReadBackWhatWasSet()
        {
            Deploy();
            Assert.False(_workspace.SetSingleChannelValue(Speed, 3000).IsError);
            double value;
            // A value written by full path reads back through the alias "Speed".
            Assert.False(_workspace.GetSingleChannelValue("Speed", out value).IsError);
            Assert.Equal(3000, value);

            Assert.False(_workspace.SetMultipleChannelValues(new[] { Speed, Throttle }, new[] { 1200.0, 0.5 }).IsError);
            double[] values;
            Assert.False(_workspace.GetMultipleChannelValues(new[] { Throttle, Speed }, out values).IsError);
            // Values come back in the order requested, not the order they were set.
            Assert.Equal(new[] { 0.5, 1200.0 }, values);

            Assert.False(_workspace.SetChannelVectorValues(GainTable, new double[] { 6, 5, 4, 3, 2, 1 }).IsError);
            uint rows, cols;
            Assert.False(_workspace.GetChannelVectorValues(GainTable, out rows, out cols, out values).IsError);
            // Six values written to Gain Table read back as 2 rows by 3 columns in the same order.
            Assert.Equal(new uint[] { 2, 3 }, new[] { rows, cols });
            Assert.Equal(new double[] { 6, 5, 4, 3, 2, 1 }, values);

            var scalar = new DataArray();
            scalar.FromDouble(0.125);
            // Dim gives the table's 2×3 shape, and the scalar needs no Dim.
            var table = new DataArray { Dim = new uint[] { 2, 3 }, Value = new double[] { 1, 1, 2, 3, 5, 8 } };
            Assert.False(_workspace.SetChannelValues(new[] { Throttle, GainTable }, new[] { scalar, table }).IsError);
            DataArray[] arrays;
            Assert.False(_workspace.GetChannelValues(new[] { Throttle, GainTable }, out arrays).IsError);
            Assert.Equal(new[] { 0.125 }, arrays[0].Value);
            Assert.Equal(table.Value, arrays[1].Value);
        }

        [Fact]
        public void UnknownOrMisshapenChannelIsRefused()
        {
            Deploy();
            double value;
            Assert.True(_workspace.GetSingleChannelValue("Targets/Controller/User Channels/Nothing", out value).IsError);
            // Setting a mix of a known and an unknown channel fails as a whole call.
            Assert.True(_workspace.SetMultipleChannelValues(new[] { Speed, "Nothing" }, new[] { 1.0, 2.0 }).IsError);
            // Two values do not fit the 2×3 table, so the write is refused.
            Assert.True(_workspace.SetChannelVectorValues(GainTable, new double[] { 1, 2 }).IsError);
            Assert.True(_workspace.SetSingleChannelValue(null, 1).IsError);
            double[] values;
            Assert.False(_workspace.GetMultipleChannelValues(new[] { Speed }, out values).IsError);
            // Speed is still at its deployed value of 1500, so the failed multi-set above did not
            // write 1.0 into it.
            Assert.Equal(1500, values[0]);
        }
    }
}
