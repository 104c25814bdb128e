/*
 * Exercises the alarm part of the client API against the shared gateway from GatewayFixture. A
 * single alarm handle reads and rewrites one alarm. The alarm manager lists, queries and
 * acknowledges alarms, and its events report trips, resets and registered changes. Alarms are
 * driven by writing the engine speed channel through the workspace, so each test depends on the
 * connection made in the constructor. xUnit builds a new instance, and so reconnects, for every
 * test, and the Gateway collection keeps these classes from running in parallel against the same
 * gateway.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using NationalInstruments.VeriStand.Contracts;
using Xunit;
using AcknowledgementStatus = NationalInstruments.VeriStand.ClientAPI.AcknowledgementStatus;

namespace NationalInstruments.VeriStand.ClientAPI.Tests
{
    [Collection("Gateway")]
    public class AlarmTests
    {
        /// <summary>
        /// Writing this channel high (6500 or 7000) trips Overspeed, and writing it back down to
        /// 3000 resets it, as the trip and reset tests assert.
        /// </summary>
        private const string Speed = "Targets/Controller/User Channels/Engine Speed";
        /// <summary>
        /// Upper bound on how long the event tests block waiting for a handler to add to a queue
        /// before the take returns false and the test fails.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly IWorkspace2 _workspace = new Factory().GetIWorkspace2(GatewayFixture.Address);
        private readonly IAlarmManager2 _manager = new Factory().GetIAlarmManager2(GatewayFixture.Address);

        public AlarmTests()
        {
            // Deploys the sample system definition before every test, so a failed connection fails
            // the test here rather than in a later call.
            Assert.False(_workspace.ConnectToSystem(GatewayFixture.SampleSystemDefinition, true, 10000).IsError);
        }

        [Fact]
        public void OneAlarmIsReadAndChanged()
        {
            IAlarm alarm = new Factory().GetIAlarm("Controller", "Overheat", GatewayFixture.Address);
            AlarmInfo info;
            // The sample definition deploys Overheat disabled with a high limit of 110.
            Assert.False(alarm.GetAlarmData(out info, 1000).IsError);
            Assert.Equal("Targets/Controller/Alarms/Overheat", info.FullName);
            Assert.Equal(110, info.HighLimit);
            Assert.Equal(AlarmState.Disabled, info.State);

            // Lowering the high limit to 80 while enabling puts it below the watched Coolant
            // Temperature reading of 90, so the read-back shows Tripped rather than Enabled and
            // records 90 as the trip value.
            info.HighLimit = 80;
            info.State = AlarmState.Enabled;
            Assert.False(alarm.SetAlarmData(info).IsError);
            Assert.False(alarm.GetAlarmData(out info, 1000).IsError);
            Assert.Equal(80, info.HighLimit);
            Assert.Equal(AlarmState.Tripped, info.State);
            Assert.Equal(90, info.TripValue);

            // Mode, acknowledgement and enabled state each have their own setter; disabling the
            // alarm drops the trip, so the read-back state is Disabled.
            Assert.False(alarm.SetAlarmMode(AlarmMode.IndicateOnly).IsError);
            Assert.False(alarm.SetAcknowledgementStatus(AcknowledgementStatus.Acknowledged).IsError);
            Assert.False(alarm.SetEnabledState(false).IsError);
            Assert.False(alarm.GetAlarmData(out info, 1000).IsError);
            Assert.Equal(AlarmMode.IndicateOnly, info.Mode);
            Assert.True(info.AcknowledgeFlag.Value);
            Assert.Equal(AlarmState.Disabled, info.State);

            // An AlarmInfo that sets only limits, deadband and state leaves the watch channel and
            // the IndicateOnly mode from before unchanged, as the next comparison checks.
            Assert.False(alarm.SetAlarmData(new AlarmInfo { HighLimit = 120, LowLimit = -40, Deadband = 2, State = AlarmState.Enabled }).IsError);
            Assert.False(alarm.GetAlarmData(out info, 1000).IsError);
            Assert.Equal(new object[] { "Targets/Controller/User Channels/Coolant Temperature", AlarmMode.IndicateOnly, 120.0, 2.0, AlarmState.Enabled },
                new object[] { info.WatchChannel, info.Mode, info.HighLimit, info.Deadband, info.State });
        }

        [Fact]
        public void AllAlarmsAreListedAndAcknowledged()
        {
            string[] names;
            // The list without a target covers the alarms of every target, in this order; the
            // Logger target has none, so its list is empty rather than an error.
            Assert.False(_manager.GetAlarmList(out names).IsError);
            Assert.Equal(new[] { "Overspeed", "Overheat" }, names);
            Assert.False(_manager.GetAlarmList("Logger", out names).IsError);
            Assert.Empty(names);

            // 7000 trips Overspeed, which the status call reports as the only active level, high,
            // together with its name.
            Assert.False(_workspace.SetSingleChannelValue(Speed, 7000).IsError);
            bool high, medium, low;
            string highName, mediumName, lowName;
            Assert.False(_manager.GetAlarmsStatus(out high, out medium, out low, out highName, out mediumName, out lowName).IsError);
            Assert.Equal(new object[] { true, false, false, "Overspeed" }, new object[] { high, medium, low, highName });

            AlarmInfo[] infos;
            // Results come back in the order the names were asked for, not list order: Overheat is
            // still disabled and Overspeed is tripped by the write above.
            Assert.False(_manager.GetMultipleAlarmsData(new[] { "Overheat", "Overspeed" }, 1000, out infos).IsError);
            Assert.Equal(new[] { AlarmState.Disabled, AlarmState.Tripped }, infos.Select(i => i.State).ToArray());
            Assert.False(_manager.SetAlarmsAcknowledgementStatus("Controller", new[] { "Overspeed" }, AcknowledgementStatus.Acknowledged).IsError);
            Assert.False(_manager.GetMultipleAlarmsData("Controller", new[] { "Overspeed" }, 1000, out infos).IsError);
            Assert.True(infos[0].AcknowledgeFlag.Value);

            // A single unknown name fails the whole call. Asking the Logger target for an alarm it
            // does not own fails the same way, and so does acknowledging an unknown alarm.
            Assert.True(_manager.GetMultipleAlarmsData(new[] { "Overspeed", "Nothing" }, 1000, out infos).IsError);
            Assert.True(_manager.GetMultipleAlarmsData("Logger", new[] { "Overspeed" }, 1000, out infos).IsError);
            Assert.True(_manager.SetAlarmsAcknowledgementStatus("Controller", new[] { "Nothing" }, AcknowledgementStatus.Acknowledged).IsError);
        }

        [Fact]
        public void TripsResetsAndRegisteredChangesReachTheCaller()
        {
            // Handlers run on other threads, so they push into blocking collections and the test
            // takes from these with a timeout instead of reading shared fields.
            var triggers = new BlockingCollection<string>();
            var resets = new BlockingCollection<string>();
            var changes = new BlockingCollection<AlarmFlag>();
            _manager.OnAlarmTrigger += (target, name, value, time, message) => triggers.Add("1 " + target + " " + name + " " + value);
            _manager.OnAlarmTrigger2 += (target, e) => triggers.Add("2 " + target + " " + e.alarmName + " " + e.value);
            _manager.AlarmResetEvent += (sender, e) => resets.Add(e.Target + " " + e.AlarmName);
            EventHandler<AlarmChangeEventArgs> onChange = (sender, e) => changes.Add(e.Flag);
            Assert.False(_manager.RegisterForAlarmChange("Controller", "Overspeed", onChange).IsError);

            // One trip raises both trigger events, the older one first. Each carries the target,
            // the alarm name and the value that tripped it, and the registered change handler gets
            // Set.
            Assert.False(_workspace.SetSingleChannelValue(Speed, 6500).IsError);
            string line;
            Assert.True(triggers.TryTake(out line, Wait));
            Assert.Equal("1 Controller Overspeed 6500", line);
            Assert.True(triggers.TryTake(out line, Wait));
            Assert.Equal("2 Controller Overspeed 6500", line);
            AlarmFlag flag;
            Assert.True(changes.TryTake(out flag, Wait));
            Assert.Equal(AlarmFlag.Set, flag);

            // 5950 is not low enough to clear the trip, so the alarm still reads Tripped. 3000 is
            // low enough, which raises the reset event and a Cleared change.
            Assert.False(_workspace.SetSingleChannelValue(Speed, 5950).IsError);
            AlarmInfo[] infos;
            Assert.False(_manager.GetMultipleAlarmsData(new[] { "Overspeed" }, 1000, out infos).IsError);
            Assert.Equal(AlarmState.Tripped, infos[0].State);
            Assert.False(_workspace.SetSingleChannelValue(Speed, 3000).IsError);
            Assert.True(resets.TryTake(out line, Wait));
            Assert.Equal("Controller Overspeed", line);
            Assert.True(changes.TryTake(out flag, Wait));
            Assert.Equal(AlarmFlag.Cleared, flag);

            // A second handler is registered after the first is removed. Its hearing the next trip
            // shows a change was raised, so the empty queue below reflects the removal and not a
            // missing event.
            Assert.False(_manager.UnregisterForAlarmChange("Controller", "Overspeed", onChange).IsError);
            var heard = new BlockingCollection<AlarmFlag>();
            Assert.False(_manager.RegisterForAlarmChange("Controller", "Overspeed", (sender, e) => heard.Add(e.Flag)).IsError);
            Assert.False(_workspace.SetSingleChannelValue(Speed, 6500).IsError);
            Assert.True(heard.TryTake(out flag, Wait));
            Assert.Empty(changes); // the change that reached the handler still registered did not reach the one unregistered
            // Registering for an alarm that does not exist fails.
            Assert.True(_manager.RegisterForAlarmChange("Controller", "Nothing", onChange).IsError);
        }
    }
}
