/*
 * Checks channel faults and custom device messages against the gateway at GatewayFixture.Address.
 * xUnit builds a new instance for each test, so the constructor reconnects to the sample system
 * definition before every Fact. Faults are set through IChannelFault and their effect is read back
 * through IWorkspace2. Custom devices are reached through ICustomDevice message calls that carry
 * string or byte payloads.
 */
using System.Text;
using Xunit;

namespace NationalInstruments.VeriStand.ClientAPI.Tests
{
    [Collection("Gateway")]
    public class FaultAndCustomDeviceTests
    {
        private const string Speed = "Targets/Controller/User Channels/Engine Speed";
        private const string Throttle = "Targets/Controller/User Channels/Throttle";
        private const string Device = "Targets/Controller/Custom Devices/Text Device";
        /// <summary>
        /// Both clients come from separate Factory instances but address the same gateway, so a
        /// fault set through _faults shows up in reads through _workspace.
        /// </summary>
        private readonly IWorkspace2 _workspace = new Factory().GetIWorkspace2(GatewayFixture.Address);
        private readonly IChannelFault _faults = new Factory().GetIChannelFault(GatewayFixture.Address);

        public FaultAndCustomDeviceTests()
        {
            // This runs before every Fact, and a failed connect stops the test before its body
            // runs.
            Assert.False(_workspace.ConnectToSystem(GatewayFixture.SampleSystemDefinition, true, 10000).IsError);
        }

        /// <summary>
        /// Asserts that the read succeeded and returns the out value, so a failed read fails the
        /// test instead of passing a default back.
        /// </summary>
        private double Read(string channel)
        {
            double value;
            Assert.False(_workspace.GetSingleChannelValue(channel, out value).IsError);
            return value;
        }

        [Fact]
        public void FaultedChannelsReadTheirFaultValue()
        {
            // A faulted channel overrides writes: after Speed is faulted to 9999, setting it to
            // 2000 still reads 9999.
            Assert.False(_faults.SetFaultValue(Speed, 9999).IsError);
            Assert.False(_workspace.SetSingleChannelValue(Speed, 2000).IsError);
            Assert.Equal(9999, Read(Speed));
            // The bare name "Throttle" is accepted here, and the read through the full path shows
            // the fault landed on the same channel.
            Assert.False(_faults.SetMultipleFaults(new[] { "Throttle" }, new[] { 1.0 }).IsError);
            Assert.Equal(1.0, Read(Throttle));

            // One channel with zero values must be refused with exactly ArrayLengthMismatch; the
            // enum goes through an unchecked uint cast so it can be compared with Code.
            Assert.Equal(unchecked((uint)ErrorCode.NIError_VeriStandClientAPI_ArrayLengthMismatch), _faults.SetMultipleFaults(new[] { Speed }, new double[0]).Code);
            // An unknown channel name gives an error instead of creating a fault.
            Assert.True(_faults.SetFaultValue("Nothing", 1).IsError);
        }

        [Fact]
        public void ClearedFaultsGiveTheChannelsBack()
        {
            // Three channels on two targets are faulted in one call; GetFaultList must return them
            // in the same order with matching values.
            Assert.False(_faults.SetMultipleFaults(new[] { Speed, Throttle, "Targets/Logger/User Channels/Log Trigger" }, new[] { 1.0, 2.0, 3.0 }).IsError);
            string[] channels;
            double[] values;
            Assert.False(_faults.GetFaultList(out channels, out values).IsError);
            Assert.Equal(new[] { Speed, Throttle, "Targets/Logger/User Channels/Log Trigger" }, channels);
            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, values);
            bool faulted;
            double value;
            Assert.False(_faults.GetFaultValue(Throttle, out faulted, out value).IsError);
            Assert.True(faulted);
            Assert.Equal(2.0, value);

            // After its fault is cleared, Speed reads 1500 rather than the fault value 1.0.
            Assert.False(_faults.ClearFault(Speed).IsError);
            Assert.Equal(1500, Read(Speed));
            Assert.False(_faults.ClearMultipleFaults(new[] { Throttle }).IsError);
            Assert.Equal(0.25, Read(Throttle));
            // GetFaultValue still succeeds on a cleared channel, reporting faulted as false
            // together with the live value 0.25.
            Assert.False(_faults.GetFaultValue(Throttle, out faulted, out value).IsError);
            Assert.False(faulted);
            Assert.Equal(0.25, value);
            // The Log Trigger fault is still set at this point, and ClearAllFaults removes it,
            // which leaves the list empty.
            Assert.False(_faults.ClearAllFaults().IsError);
            Assert.False(_faults.GetFaultList(out channels, out values).IsError);
            Assert.Empty(channels);
        }

        [Fact]
        public void CustomDeviceAnswersItsCommands()
        {
            ICustomDevice device = new Factory().GetICustomDevice(Device, GatewayFixture.Address);
            string text;
            // "Reverse" returns the text reversed, so "gateway" comes back as "yawetag"; the 1000
            // is the timeout passed with each message.
            Assert.False(device.SendMessage("Reverse", "gateway", 1000, out text).IsError);
            Assert.Equal("yawetag", text);
            byte[] bytes;
            // The byte overload round-trips raw bytes, and "Echo" returns them unchanged.
            Assert.False(device.SendMessage("Echo", Encoding.ASCII.GetBytes("ping"), 1000, out bytes).IsError);
            Assert.Equal("ping", Encoding.ASCII.GetString(bytes));
            // An unknown command and a device path that does not exist both surface as errors from
            // SendMessage; the factory call itself does not throw.
            Assert.True(device.SendMessage("Explode", "x", 1000, out text).IsError);
            Assert.True(new Factory().GetICustomDevice("Targets/Controller/Custom Devices/Nothing", GatewayFixture.Address).SendMessage("Echo", "x", 1000, out text).IsError);
        }
    }
}
