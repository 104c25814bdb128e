/*
 * Builds stimulus profile sessions from SequenceCallInfo lists and checks their deployment,
 * locking and run control against the gateway. NewSession calls the same Ramp sequence twice, and
 * the session names the calls Ramp:1 and Ramp:2 in call order. Each sequence is reached through
 * the session indexer as an ISequenceControl. Completion, undeployment and state changes arrive as
 * events, so the tests either wait on those events or poll states with SpinWait.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using NationalInstruments.VeriStand.Data;
using NationalInstruments.VeriStand.DataTypes;
using Xunit;

namespace NationalInstruments.VeriStand.ClientAPI.Tests
{
    [Collection("Gateway")]
    public class StimulusProfileSessionTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly Factory _factory = new Factory();

        public StimulusProfileSessionTests()
        {
            Assert.False(_factory.GetIWorkspace2(GatewayFixture.Address).ConnectToSystem(GatewayFixture.SampleSystemDefinition, true, 10000).IsError);
        }

        /// <summary>
        /// Builds one call with two parameter assignments: "input" bound to a system definition
        /// channel and "offset" bound to a constant.
        /// </summary>
        private static SequenceCallInfo Call(string target, string path, string channel, double constant)
        {
            var call = new SequenceCallInfo { Target = target, SequencePath = path };
            call.ParameterAssignments.Add(new SequenceParameterAssignmentInfo { Name = "input", Value = new SystemDefinitionChannelResource { Channel = channel } });
            call.ParameterAssignments.Add(new SequenceParameterAssignmentInfo { Name = "offset", Value = constant });
            return call;
        }

        private IStimulusProfileSession NewSession()
        {
            // The first call gives no target, and the session reports Logger for it, the target of
            // the Log Trigger channel it is bound to.
            return _factory.GetIStimulusProfileSession("Test", new[]
            {
                Call(null, "Sequences/Ramp.nivssdf", "Targets/Logger/User Channels/Log Trigger", 1),
                Call("Controller", "Sequences/Ramp.nivssdf", "Speed", 0.5),
            }, "two ramps", GatewayFixture.Address);
        }

        [Fact]
        public void SessionsDeployAttachAndUndeploy()
        {
            IStimulusProfileSession session = NewSession();
            Assert.Equal(new[] { "Ramp:1", "Ramp:2" }, session.SequenceNames);
            Assert.Equal("Logger", session["Ramp:1"].Sequence.Target);
            string id;
            // With false, the sequences wait for Run; in the next test Deploy(true) brings Ramp:2
            // to Running with no Run call.
            session.Deploy(false, out id);
            Assert.True(session.Deployed);
            Error error;
            session.Deploy(false, out id, out error);
            // A second deploy of the same session reports
            // StimulusProfileSessionAlreadyDeployedError through its Error out value.
            Assert.Equal(unchecked((uint)ErrorCode.StimulusProfileSessionAlreadyDeployedError), error.Code);

            // Attaching by the id from Deploy gives a second view of the same session, with the
            // same description and sequence names.
            IStimulusProfileSession attached = _factory.GetIStimulusProfileSession(id, GatewayFixture.Address);
            Assert.Equal("two ramps", attached.Description);
            Assert.Equal(session.SequenceNames, attached.SequenceNames);
            var undeployed = new ManualResetEventSlim();
            // The handler is attached before Undeploy is called, so the event is seen when it
            // fires.
            session.SessionUndeploy += (sender, e) => undeployed.Set();
            session.Undeploy();
            Assert.True(undeployed.Wait(Wait));
            Assert.False(session.Deployed);

            // A RemoteSequenceCallInfo without a ZipPath is refused at deploy with
            // SequencePathMustBeZipPath.
            var plugin = new RemoteSequenceCallInfo { SequencePath = "Sequences/Plugin.nivssdf", Target = "Controller" };
            _factory.GetIStimulusProfileSession("Plugin", new SequenceCallInfo[] { plugin }, "", GatewayFixture.Address).Deploy(false, out id, out error);
            Assert.Equal(unchecked((uint)ErrorCode.SequencePathMustBeZipPath), error.Code);
        }

        [Fact]
        public void WholeSessionIsControlledAndCompletes()
        {
            IStimulusProfileSession session = NewSession();
            var complete = new ManualResetEventSlim();
            session.SessionComplete += (sender, e) => complete.Set();
            string id;
            session.Deploy(true, out id);
            Assert.True(SpinWait.SpinUntil(() => session["Ramp:2"].State == SequenceState.Running, Wait));
            Error error;
            session.Pause(out error);
            Assert.False(error.IsError);
            // Session-wide Pause and SingleStep reach every sequence; Ramp:1 is checked here,
            // after Ramp:2 was checked before.
            Assert.True(SpinWait.SpinUntil(() => session["Ramp:1"].State == SequenceState.Paused, Wait));
            session.SingleStep(out error);
            Assert.False(error.IsError);
            Assert.True(SpinWait.SpinUntil(() => session["Ramp:1"].State == SequenceState.SingleStepping, Wait));
            // Run followed at once by Stop must still end in SessionComplete.
            session.Run();
            session.Stop();
            Assert.True(complete.Wait(Wait));
            var aborted = new ManualResetEventSlim();
            // This handler is attached after the session has completed, so only the Abort below
            // can set aborted.
            session["Ramp:2"].SequenceComplete += (sender, e) =>
            {
                if (e.Aborted)
                {
                    aborted.Set();
                }
            };
            session.Abort(out error);
            Assert.False(error.IsError);
            Assert.True(aborted.Wait(Wait));
            session.Undeploy();
        }

        [Fact]
        public void SessionLockTakesTheRightPassword()
        {
            IStimulusProfileSession session = NewSession();
            string id;
            session.Deploy(false, out id);
            session.Lock("", "secret");
            Assert.True(session.Locked);
            Error error;
            // Unlock must be given the second argument passed to Lock; any other password returns
            // an error.
            session.Unlock("wrong", out error);
            Assert.True(error.IsError);
            session.Unlock("secret");
            Assert.False(session.Locked);
            session.Undeploy();
        }

        [Fact]
        public void OneSequenceIsControlledAndReturnsItsValue()
        {
            IStimulusProfileSession session = NewSession();
            string id;
            session.Deploy(false, out id);
            ISequenceControl ramp = session["Ramp:2"];
            var states = new BlockingCollection<SequenceState>();
            var completed = new BlockingCollection<SequenceCompleteEventArgs>();
            // State changes are queued in the order they occur, so each TryTake below sees the
            // next transition.
            ramp.StateChange += (sender, e) => states.Add(e.State);
            ramp.SequenceComplete += (sender, e) => completed.Add(e);

            ramp.Run();
            SequenceState state;
            Assert.True(states.TryTake(out state, Wait));
            Assert.Equal(SequenceState.Running, state);
            double started = ramp.GetSequenceTime();
            // Sequence time must grow while running and hold still while paused.
            Assert.True(SpinWait.SpinUntil(() => ramp.GetSequenceTime() > started, Wait));
            Error error;
            ramp.Pause(out error);
            Assert.False(error.IsError);
            Assert.True(states.TryTake(out state, Wait));
            Assert.Equal(SequenceState.Paused, state);
            double paused = ramp.GetSequenceTime();
            Assert.Equal(paused, ramp.GetSequenceTime());
            ramp.SingleStep(out error);
            Assert.False(error.IsError);
            Assert.True(states.TryTake(out state, Wait));
            Assert.Equal(SequenceState.SingleStepping, state);
            ramp.Stop();
            SequenceCompleteEventArgs complete;
            Assert.True(completed.TryTake(out complete, Wait));
            // ReturnValue is a DoubleValue, and the same value can still be read from
            // GetReturnValue after the sequence has stopped.
            Assert.Equal(1500.5, ((DoubleValue)complete.ReturnValue).Value);
            Assert.False(complete.Aborted);
            Assert.Equal(1500.5, ((DoubleValue)ramp.GetReturnValue()).Value);
            Assert.Equal(SequenceState.Stopped, ramp.State);
            // Abort on a sequence that has already stopped still raises SequenceComplete, this
            // time with Aborted set to true.
            ramp.Abort(out error);
            Assert.False(error.IsError);
            Assert.True(completed.TryTake(out complete, Wait));
            Assert.True(complete.Aborted);
            // An unknown sequence name throws from the indexer rather than returning null.
            Assert.Throws<SequenceNotFoundException>(() => session["Nothing:1"]);
            session.Undeploy();
        }

        [Fact]
        public void ImportedArrayIsUploadedWithItsPluginSequence()
        {
            // Guid file names keep the zip and the array file from clashing with other files in
            // the temp folder.
            string zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            string array = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllText(zip, "packaged sequence");
            // The three space-separated values add up to 1.5 + 2.5 + 3 = 7, the value Sum is
            // expected to return.
            File.WriteAllText(array, "1.5 2.5 3");
            // ZipPath is set here, unlike the plugin call that deploy refused in the first test.
            var plugin = new RemoteSequenceCallInfo { SequencePath = "Sequences/Sum.nivssdf", Target = "Controller", ZipPath = zip };
            plugin.ParameterAssignments.Add(new SequenceParameterAssignmentInfo { Name = "values", Value = new ImportedDoubleValueArray { FilePath = array } });
            IStimulusProfileSession session = _factory.GetIStimulusProfileSession("Plugin", new SequenceCallInfo[] { plugin }, "", GatewayFixture.Address);
            string id;
            session.Deploy(false, out id);
            session["Sum:1"].Run();
            session["Sum:1"].Stop();
            // The return value is polled because it may not yet be a DoubleValue right after Stop.
            Assert.True(SpinWait.SpinUntil(() => session["Sum:1"].GetReturnValue() is DoubleValue, Wait));
            Assert.Equal(7, ((DoubleValue)session["Sum:1"].GetReturnValue()).Value);
            session.Undeploy();
            File.Delete(zip);
            File.Delete(array);
        }
    }
}
