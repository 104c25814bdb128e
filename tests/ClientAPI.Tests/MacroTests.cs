/*
 * Exercises macro recording and playback through IMacroRecorder and IMacroPlayer. Record makes
 * seven client calls through the workspace, model manager, model, fault and alarm interfaces while
 * the recorder runs. It then stops recording, saves the macro to a temp file and returns the path.
 * The tests compare the recorded command lines with the streamed event lines, with the lines a
 * player loads back, and with the gateway values after a replay.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using NationalInstruments.VeriStand.WorkspaceMacro;
using Xunit;

namespace NationalInstruments.VeriStand.ClientAPI.Tests
{
    [Collection("Gateway")]
    public class MacroTests
    {
        private const string Speed = "Targets/Controller/User Channels/Engine Speed";
        private const string Throttle = "Targets/Controller/User Channels/Throttle";
        private const string Gain = "Targets/Controller/Models/Engine/Gain";
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly Factory _factory = new Factory();
        private readonly IWorkspace2 _workspace;
        private readonly IMacroRecorder _recorder;

        public MacroTests()
        {
            _workspace = _factory.GetIWorkspace2(GatewayFixture.Address);
            _recorder = _factory.GetIMacroRecorder();
            Assert.False(_workspace.ConnectToSystem(GatewayFixture.SampleSystemDefinition, true, 10000).IsError);
        }

        // Records one command of each kind and returns the macro saved to a file.
        private string Record(BlockingCollection<string> lines)
        {
            // The null-conditional lets callers pass null when they do not need the streamed
            // lines; the handler receives each recorded command as it is recorded.
            _recorder.OnMacroCommandLine += (seconds, line) => lines?.Add(line);
            Assert.False(_recorder.StartRecording().IsError);
            // Each of the seven calls from here to the alarm call becomes one command line, which
            // is why the tests expect exactly 7.
            Assert.False(_workspace.SetSingleChannelValue(Speed, 3333).IsError);
            Assert.False(_factory.GetIModelManager2(GatewayFixture.Address).SetSingleParameterValue(Gain, 6).IsError);
            Assert.False(_factory.GetIModel(GatewayFixture.Address, "Controller", "Engine").SetModelExecutionState(ModelCommand.Pause).IsError);
            IChannelFault faults = _factory.GetIChannelFault(GatewayFixture.Address);
            Assert.False(faults.SetFaultValue(Speed, 1).IsError);
            Assert.False(faults.ClearFault(Speed).IsError);
            // Speed's fault is cleared again, but Throttle stays faulted at 0.6, so a replay
            // leaves Throttle reading 0.6.
            Assert.False(faults.SetFaultValue(Throttle, 0.6).IsError);
            Assert.False(_factory.GetIAlarm("Controller", "Overheat", GatewayFixture.Address).SetEnabledState(true).IsError);
            string file = Path.GetTempFileName();
            // While recording is active, SaveMacro must return exactly this code; once
            // StopRecording has run, the same call on the same file must report no error.
            Assert.Equal(4294659541u, _recorder.SaveMacro(file).Code);
            Assert.False(_recorder.StopRecording().IsError);
            Assert.False(_recorder.SaveMacro(file).IsError);
            return file;
        }

        [Fact]
        public void RecorderReportsAndListsEachCommand()
        {
            var lines = new BlockingCollection<string>();
            // Only the in-memory command list and the streamed lines are checked, so the saved
            // file is deleted at once.
            File.Delete(Record(lines));
            CommandLineInfo[] commands;
            Assert.False(_recorder.GetCommandLines(out commands).IsError);
            Assert.Equal(7, commands.Length);
            // The streamed lines must match GetCommandLines in both text and order; Take(7) limits
            // the comparison to the first seven lines.
            Assert.Equal(commands.Select(c => c.cmdLine), lines.Take(7));
            Assert.Contains(Speed, commands[0].cmdLine);
            // Pairs each command with the one after it to check that the recorded times never
            // decrease.
            Assert.True(commands.Zip(commands.Skip(1), (a, b) => a.seconds <= b.seconds).All(ordered => ordered));

            // The recorder has already been stopped, so this write is not recorded and the count
            // stays at 7.
            Assert.False(_workspace.SetSingleChannelValue(Speed, 1).IsError);
            Assert.False(_recorder.GetCommandLines(out commands).IsError);
            Assert.Equal(7, commands.Length);
            // ResumeRecording appends to the existing list instead of starting a new one: one more
            // write brings the count from 7 to 8.
            Assert.False(_recorder.ResumeRecording().IsError);
            Assert.False(_workspace.SetSingleChannelValue(Speed, 2).IsError);
            Assert.False(_recorder.StopRecording().IsError);
            Assert.False(_recorder.GetCommandLines(out commands).IsError);
            Assert.Equal(8, commands.Length);
        }

        [Fact]
        public void SavedMacroLoadsBackAndABrokenOneIsRefused()
        {
            string file = Record(null);
            IMacroPlayer player = _factory.GetIMacroPlayer(GatewayFixture.Address);
            Assert.False(player.LoadMacro(file).IsError);
            CommandLineInfo[] recorded, loaded;
            // Record has already stopped the recorder, so this list is the one that was written to
            // the file.
            _recorder.GetCommandLines(out recorded);
            Assert.False(player.GetCommandLines(out loaded).IsError);
            // Only the command text is compared; the times in the loaded file are not checked.
            Assert.Equal(recorded.Select(c => c.cmdLine), loaded.Select(c => c.cmdLine));

            // Renaming the RelativeTime key must make LoadMacro return exactly this code with a
            // non-empty message.
            File.WriteAllText(file, File.ReadAllText(file).Replace("RelativeTime=", "Elapsed="));
            Error error = player.LoadMacro(file);
            Assert.Equal(4294659546u, error.Code);
            Assert.NotEmpty(error.Message);
            File.Delete(file);
        }

        [Fact]
        public void PlayerReplaysTheMacroAgainstTheGateway()
        {
            string file = Record(null);
            // Connects again before playback, and the values checked after the replay are the ones
            // Record wrote.
            Assert.False(_workspace.ConnectToSystem(GatewayFixture.SampleSystemDefinition, true, 10000).IsError);
            IMacroPlayer player = _factory.GetIMacroPlayer(GatewayFixture.Address);
            var percent = new BlockingCollection<double>();
            var lines = new BlockingCollection<string>();
            var errors = new BlockingCollection<string>();
            var complete = new ManualResetEventSlim();
            // The handlers are attached once before loading and stay attached for all later
            // playbacks, so errors keeps collecting across them.
            player.OnMacroPercentComplete += p => percent.Add(p);
            player.OnMacroCommandLine += (seconds, line) => lines.Add(line);
            player.OnMacroErrorMessage += (code, text) => errors.Add(text);
            player.OnMacroComplete += () => complete.Set();
            Assert.False(player.LoadMacro(file).IsError);

            // PlayMacro returns at once; Wait blocks until playback ends, and OnMacroComplete must
            // also fire within ten seconds.
            Assert.False(player.PlayMacro(PlayModeEnum.IgnoreTiming).IsError);
            Assert.False(player.Wait().IsError);
            Assert.True(complete.Wait(Wait));
            Assert.Equal(PlayStateEnum.NotPlaying, player.PlayState());
            Assert.Equal(7, lines.Count);
            // The last reported percentage is 100 once every line has played.
            Assert.Equal(100, percent.Last());
            Assert.Empty(errors);
            double[] values;
            Assert.False(_workspace.GetMultipleChannelValues(new[] { Speed, Throttle }, out values).IsError);
            // Speed reads 3333 because its fault was set and then cleared again, while Throttle
            // reads 0.6 because its recorded fault was never cleared.
            Assert.Equal(new[] { 3333, 0.6 }, values);
            double gain;
            Assert.False(_factory.GetIModelManager2(GatewayFixture.Address).GetSingleParameterValue(Gain, out gain).IsError);
            Assert.Equal(6, gain);
            AlarmInfo overheat;
            Assert.False(_factory.GetIAlarm("Controller", "Overheat", GatewayFixture.Address).GetAlarmData(out overheat, 1000).IsError);
            // After the replayed SetEnabledState(true), the alarm must be in some state other than
            // Disabled.
            Assert.NotEqual(AlarmState.Disabled, overheat.State);

            // Every command that names Speed now points to a channel that does not exist; the
            // failures arrive through OnMacroErrorMessage, and PlayMacro still returns no error.
            File.WriteAllText(file, File.ReadAllText(file).Replace(Speed, "Targets/Controller/User Channels/Nothing"));
            // complete is still set from the first playback, so without this reset the next wait
            // would return at once.
            complete.Reset();
            Assert.False(player.LoadMacro(file).IsError);
            Assert.False(player.PlayMacro(PlayModeEnum.UseTiming).IsError);
            // Playback is paused right after it starts, and PlayState must report Paused until
            // ResumePlaying is called.
            Assert.False(player.PausePlaying().IsError);
            Assert.Equal(PlayStateEnum.Paused, player.PlayState());
            Assert.False(player.ResumePlaying().IsError);
            Assert.True(complete.Wait(Wait));
            Assert.False(player.Wait().IsError);
            Assert.NotEmpty(errors);

            // Stopping right after starting returns the player to NotPlaying without waiting for
            // the macro to end.
            Assert.False(player.PlayMacro(PlayModeEnum.UseTiming).IsError);
            Assert.False(player.StopPlaying().IsError);
            Assert.Equal(PlayStateEnum.NotPlaying, player.PlayState());

            // A macro without commands plays to its end, and its player thread ends without an exception.
            Assert.False(_recorder.StartRecording().IsError);
            Assert.False(_recorder.StopRecording().IsError);
            // Starting and stopping with nothing in between saves a macro with no command lines.
            Assert.False(_recorder.SaveMacro(file).IsError);
            var crashes = new BlockingCollection<object>();
            UnhandledExceptionEventHandler crash = (sender, e) => crashes.Add(e.ExceptionObject);
            // An exception thrown on the player's thread would reach AppDomain.UnhandledException;
            // the handler is removed again once the check is done.
            AppDomain.CurrentDomain.UnhandledException += crash;
            complete.Reset();
            Assert.False(player.LoadMacro(file).IsError);
            Assert.False(player.PlayMacro(PlayModeEnum.UseTiming).IsError);
            Assert.True(complete.Wait(Wait));
            object thrown;
            // TryTake waits up to one second for a crash; thrown stays null when none arrived, and
            // otherwise its text becomes the failure message.
            Assert.False(crashes.TryTake(out thrown, 1000), thrown?.ToString());
            AppDomain.CurrentDomain.UnhandledException -= crash;
            Assert.Equal(PlayStateEnum.NotPlaying, player.PlayState());
            File.Delete(file);
        }
    }
}
