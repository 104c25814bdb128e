/*
 * Tests model, parameter and signal access through IModelManager2 and model execution control
 * through IModel against the sample system. Parameters are addressed either by full path or by
 * target plus model-relative name, and several checks read back through one form what was written
 * through the other. Other tests cover change notifications, a signal read that is waiting when
 * its target disconnects, and saving and restoring model state.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace NationalInstruments.VeriStand.ClientAPI.Tests
{
    [Collection("Gateway")]
    public class ModelTests
    {
        private const string Gain = "Targets/Controller/Models/Engine/Gain";
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly IWorkspace2 _workspace = new Factory().GetIWorkspace2(GatewayFixture.Address);
        private readonly IModelManager2 _models = new Factory().GetIModelManager2(GatewayFixture.Address);

        public ModelTests()
        {
            Assert.False(_workspace.ConnectToSystem(GatewayFixture.SampleSystemDefinition, true, 10000).IsError);
        }

        [Fact]
        public void ModelsAndParametersAreListed()
        {
            string[] names;
            Assert.False(_models.GetModelList(out names).IsError);
            // Without a target, models come back as full paths on both targets; with "Logger" they
            // come back as bare names.
            Assert.Equal(new[] { "Targets/Controller/Models/Engine", "Targets/Logger/Models/Recorder" }, names);
            Assert.False(_models.GetModelList("Logger", out names).IsError);
            Assert.Equal(new[] { "Recorder" }, names);
            Assert.False(_models.GetParametersList(out names).IsError);
            // There are four parameters across both targets; Controller holds three of them, as
            // the next call shows.
            Assert.Equal(4, names.Length);
            uint[] rows, cols;
            Assert.False(_models.GetParametersList("Controller", out names, out rows, out cols).IsError);
            Assert.Equal(new[] { "Engine/Gain", "Engine/Offset", "Engine/Map" }, names);
            // rows and cols give each parameter's shape: Gain and Offset are 1x1 and Map is 2x2.
            Assert.Equal(new uint[] { 1, 1, 2 }, rows);
            Assert.Equal(new uint[] { 1, 1, 2 }, cols);
        }

        [Fact]
        public void ParametersReadBackWhatWasSet()
        {
            Assert.False(_models.SetSingleParameterValue(Gain, 3).IsError);
            double value;
            // Written by full path and read back by target plus relative name, so both forms must
            // address the same parameter.
            Assert.False(_models.GetSingleParameterValue("Controller", "Engine/Gain", out value).IsError);
            Assert.Equal(3, value);
            Assert.False(_models.SetMultipleParameterValues("Controller", new[] { "Engine/Gain", "Engine/Offset" }, new[] { 4.0, 1.5 }).IsError);
            double[] values;
            Assert.False(_models.GetMultipleParameterValues(new[] { "Targets/Controller/Models/Engine/Offset", Gain }, out values).IsError);
            // Values come back in the requested order, Offset before Gain, not in the order they
            // were written.
            Assert.Equal(new[] { 1.5, 4.0 }, values);
            // Four values fill the 2x2 Map; the read returns them flat in the same order, with
            // rows and cols of 2 and 2.
            Assert.False(_models.SetParameterVectorValues("Controller", "Engine/Map", new double[] { 4, 3, 2, 1 }).IsError);
            uint rows, cols;
            Assert.False(_models.GetParameterVectorValues("Targets/Controller/Models/Engine/Map", out rows, out cols, out values).IsError);
            Assert.Equal(new double[] { 4, 3, 2, 1 }, values);
            Assert.Equal(new uint[] { 2, 2 }, new[] { rows, cols });
            var decimation = new DataArray();
            decimation.FromDouble(20);
            // SetParameterValues takes one DataArray per name; here the array holds the single
            // scalar 20.
            Assert.False(_models.SetParameterValues("Logger", new[] { "Recorder/Decimation" }, new[] { decimation }).IsError);
            DataArray[] arrays;
            Assert.False(_models.GetMultipleParameterDataArrayValues("Logger", new[] { "Recorder/Decimation" }, out arrays).IsError);
            Assert.Equal(new[] { 20.0 }, arrays[0].Value);

            string file = Path.GetTempFileName();
            // Each line assigns one parameter by relative name, with Map's four values separated
            // by spaces; after the update Gain reads 7.
            File.WriteAllText(file, "Engine/Gain = 7\nEngine/Map = 1 1 1 1\n");
            Assert.False(_models.UpdateParametersFromFile("Controller", new[] { file }).IsError);
            File.Delete(file);
            Assert.False(_models.GetSingleParameterValue(Gain, out value).IsError);
            Assert.Equal(7, value);

            // An unknown parameter gives an error on both read and write.
            Assert.True(_models.GetSingleParameterValue("Controller", "Engine/Nothing", out value).IsError);
            Assert.True(_models.SetSingleParameterValue("Controller", "Engine/Nothing", 1).IsError);
        }

        [Fact]
        public void ParameterChangesReachTheRegisteredHandlers()
        {
            var all = new BlockingCollection<string>();
            var gain = new BlockingCollection<double>();
            // onAll formats target, name and first value, so Gain set to 10 on Controller becomes
            // "Controller Engine/Gain 10".
            EventHandler<ParameterValueChangeEventArgs> onAll = (sender, e) => all.Add(e.Target + " " + e.ParameterName + " " + e.NewValue.Value[0]);
            EventHandler<ParameterValueChangeEventArgs> onGain = (sender, e) => gain.Add(e.NewValue.Value[0]);
            _models.ParameterValueChanged += onAll;
            // onGain hears only Controller's Engine/Gain, while onAll on the ParameterValueChanged
            // event hears every change.
            Assert.False(_models.RegisterForParameterValueChange("Controller", "Engine/Gain", onGain).IsError);

            Assert.False(_models.SetSingleParameterValue("Controller", "Engine/Gain", 9).IsError);
            double value;
            Assert.True(gain.TryTake(out value, Wait));
            Assert.Equal(9, value);
            string line;
            // Taking the line for 9 here leaves only later changes in all, which is why it later
            // holds just the line for 10.
            Assert.True(all.TryTake(out line, Wait));
            Assert.Contains("Engine/Gain 9", line);
            Assert.False(_models.SetSingleParameterValue("Controller", "Engine/Gain", 10).IsError);
            Assert.True(gain.TryTake(out value, Wait));
            Assert.Equal(10, value);
            // Each write reaches onGain exactly once: after 9 and 10 have been taken, nothing is
            // left.
            Assert.Empty(gain);
            Assert.Equal(new[] { "Controller Engine/Gain 10" }, all);

            _models.ParameterValueChanged -= onAll;
            Assert.False(_models.UnregisterForParameterValueChange("Controller", "Engine/Gain", onGain).IsError);
            // Registering for an unknown parameter must fail rather than wait for changes that
            // never come.
            Assert.True(_models.RegisterForParameterValueChange("Controller", "Engine/Nothing", onGain).IsError);
        }

        [Fact]
        public async Task SignalValuesComeBackOrTheWaitEndsWhenTheTargetStops()
        {
            double[] values;
            // The indexes pick signals in the requested order: index 1 and then index 0 give 45
            // and then 120.
            Assert.False(_models.GetSignalValues("Controller", "Engine", new[] { 1, 0 }, out values).IsError);
            Assert.Equal(new[] { 45.0, 120 }, values);

            IModel engine = new Factory().GetIModel(GatewayFixture.Address, "Controller", "Engine");
            Assert.False(engine.SetModelExecutionState(ModelCommand.Pause).IsError);
            // With the model paused, this read with a 20000 timeout is expected to block; Task.Run
            // keeps the test thread free to confirm it is still pending after 500 ms.
            Task<Error> waiting = Task.Run(() => _models.GetSignalValues("Controller", "Engine", new[] { 0 }, 20000, out values));
            Assert.NotSame(waiting, await Task.WhenAny(waiting, Task.Delay(500)));
            // Disconnecting Controller must end the wait within ten seconds, well before its own
            // timeout, with SignalWatchTargetStopped as the code.
            Assert.False(_workspace.DisconnectTarget("Controller", false).IsError);
            Assert.Same(waiting, await Task.WhenAny(waiting, Task.Delay(Wait)));
            Assert.Equal(unchecked((uint)ErrorCode.SignalWatchTargetStopped), (await waiting).Code);
        }

        [Fact]
        public void ModelExecutionStateAndSavedStateAreKept()
        {
            IModel engine = new Factory().GetIModel(GatewayFixture.Address, "Controller", "Engine");
            double time;
            ModelState state;
            Assert.False(engine.SetModelExecutionState(ModelCommand.Pause).IsError);
            Assert.False(engine.GetModelExecutionState(out time, out state).IsError);
            Assert.Equal(ModelState.Paused, state);
            Assert.False(engine.SetModelExecutionState(ModelCommand.Start).IsError);
            Assert.False(engine.GetModelExecutionState(out time, out state).IsError);
            Assert.Equal(ModelState.Running, state);
            // Model time must be positive once the model has been started.
            Assert.True(time > 0);
            Assert.False(engine.SetModelExecutionState(ModelCommand.Reset).IsError);

            string file = Path.GetTempFileName();
            // Restoring the file saved here undoes the later write of 11, so Gain reads 2 again.
            Assert.False(engine.SaveModelState(file).IsError);
            Assert.False(_models.SetSingleParameterValue(Gain, 11).IsError);
            Assert.False(engine.RestoreModelState(file).IsError);
            File.Delete(file);
            double value;
            Assert.False(_models.GetSingleParameterValue(Gain, out value).IsError);
            Assert.Equal(2, value);
            // A model name that does not exist makes GetModelExecutionState fail, while the
            // factory call itself does not throw.
            Assert.True(new Factory().GetIModel(GatewayFixture.Address, "Controller", "Nothing").GetModelExecutionState(out time, out state).IsError);
        }
    }
}
