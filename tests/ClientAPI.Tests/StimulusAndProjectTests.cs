/*
 * Runs stimulus profiles through IStimulus2 and drives a project through IProject against the
 * gateway. Profiles are short text files of "set" and "wait" lines written to temp files. Each run
 * is started, polled through GetStimulusProfileManagerState until it reports Stopped, and then
 * judged by its result and its result file. The project test deploys, undeploys, connects and
 * disconnects the system, and it sends messages to a tool that must be opened first.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace NationalInstruments.VeriStand.ClientAPI.Tests
{
    [Collection("Gateway")]
    public class StimulusAndProjectTests
    {
        private const string Throttle = "Targets/Controller/User Channels/Throttle";
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly IWorkspace2 _workspace = new Factory().GetIWorkspace2(GatewayFixture.Address);

        /// <summary>
        /// Writes the text to a new temp file and returns the path; callers delete the file when
        /// they are done.
        /// </summary>
        private static string TempFile(string text)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>
        /// Returns true once the manager reports Stopped; a failed state query fails the test.
        /// </summary>
        private bool Stopped(IStimulus2 stimulus)
        {
            StimulusState state;
            Assert.False(stimulus.GetStimulusProfileManagerState(out state).IsError);
            return state == StimulusState.Stopped;
        }

        [Fact]
        public void StimulusProfilesRunAgainstTheChannels()
        {
            Assert.False(_workspace.ConnectToSystem(GatewayFixture.SampleSystemDefinition, true, 10000).IsError);
            IStimulus2 stimulus = new Factory().GetIStimulus2(GatewayFixture.Address);
            // Only one client can hold the manager: a second client's reserve is refused while
            // this one holds it.
            Assert.False(stimulus.ReserveStimulusProfileManager().IsError);
            Assert.True(new Factory().GetIStimulus2(GatewayFixture.Address).ReserveStimulusProfileManager().IsError);

            // The profile sets Throttle by full path, waits 0.3, and then sets Speed by its short
            // name; the wait keeps the run going, so the first Stopped check right after starting
            // sees false.
            string profile = TempFile("set " + Throttle + " = 0.9\nwait 0.3\nset Speed = 4000\n");
            string parameters = TempFile("Targets/Controller/User Channels/Coolant Temperature = 70\n");
            // The parameter file is applied as part of the run, setting Coolant Temperature to 70
            // alongside the profile's own writes.
            Assert.False(stimulus.RunStimulusProfile(profile, Path.GetTempPath(), 10000, true, false, new[] { parameters }).IsError);
            Assert.False(Stopped(stimulus));
            Assert.True(SpinWait.SpinUntil(() => Stopped(stimulus), Wait));
            StimulusResult result;
            string resultFile;
            Assert.False(stimulus.GetStimulusProfileResult(out result, out resultFile).IsError);
            Assert.Equal(StimulusResult.Passed, result);
            // The result file is expected to hold "Result", a tab and the outcome.
            Assert.Contains("Result\tPassed", File.ReadAllText(resultFile));
            string file;
            Assert.False(stimulus.GetStimulusProfileFile(out file).IsError);
            Assert.Equal(profile, file);
            double[] values;
            Assert.False(_workspace.GetMultipleChannelValues(new[] { Throttle, "Speed", "Targets/Controller/User Channels/Coolant Temperature" }, out values).IsError);
            Assert.Equal(new[] { 0.9, 4000, 70 }, values);

            string stopped = TempFile("wait 5\nset Speed = 1\n");
            Assert.False(stimulus.RunStimulusProfile(stopped, Path.GetTempPath(), 10000, true, false).IsError);
            // Stopping during the five-unit wait ends the run with a Failed result.
            Assert.False(stimulus.StopStimulusProfile().IsError);
            Assert.True(SpinWait.SpinUntil(() => Stopped(stimulus), Wait));
            Assert.False(stimulus.GetStimulusProfileResult(out result, out resultFile).IsError);
            Assert.Equal(StimulusResult.Failed, result);

            // A set value that is not a number and a wait that is not a number each fail the run,
            // and the result file marks the bad line with its text, a tab and "failed".
            foreach (string malformed in new[] { "set Speed = half open", "wait soon" })
            {
                string broken = TempFile("set Speed = 2000\n" + malformed + "\nset Speed = 3000\n");
                Assert.False(stimulus.RunStimulusProfile(broken, Path.GetTempPath(), 10000, true, false).IsError);
                Assert.True(SpinWait.SpinUntil(() => Stopped(stimulus), Wait));
                Assert.False(stimulus.GetStimulusProfileResult(out result, out resultFile).IsError);
                Assert.Equal(StimulusResult.Failed, result);
                Assert.Contains(malformed + "\tfailed", File.ReadAllText(resultFile));
                File.Delete(broken);
            }

            // A missing profile is refused at start with E_FILE_NOT_FOUND instead of being run.
            Assert.Equal(unchecked((uint)ErrorCode.E_FILE_NOT_FOUND), stimulus.RunStimulusProfile(profile + ".missing", Path.GetTempPath(), 10000, true, false).Code);
            Assert.False(stimulus.UnreserveStimulusProfileManager().IsError);
            foreach (string f in new[] { profile, parameters, stopped })
            {
                File.Delete(f);
            }
        }

        [Fact]
        public void ProjectsDeployAndCommandTheirTools()
        {
            // A missing project file makes the factory throw VeriStandException instead of
            // returning an error.
            Assert.Throws<VeriStandException>(() => new Factory().GetIProject(Path.GetTempFileName() + ".missing", "", "", GatewayFixture.Address));
            // The project file names its system definition with a "SystemDefinition = path" line.
            string projectFile = TempFile("SystemDefinition = " + GatewayFixture.SampleSystemDefinition + "\n");
            IProject project = new Factory().GetIProject(projectFile, "user", "", GatewayFixture.Address);
            project.Visible = false;
            Assert.False(project.Visible);

            Assert.False(project.Deploy().IsError);
            SystemState state;
            string systemDefinition;
            string[] targets;
            Assert.False(_workspace.GetSystemState(out state, out systemDefinition, out targets).IsError);
            Assert.Equal(SystemState.Active, state);
            // GetSystemState reports the full path of the deployed definition.
            Assert.Equal(Path.GetFullPath(GatewayFixture.SampleSystemDefinition), systemDefinition);
            Assert.False(project.Disconnect().IsError);
            Assert.False(project.Connect().IsError);
            Assert.False(project.Undeploy().IsError);
            // After Undeploy, Connect(false) is refused, whereas Connect() succeeded before it.
            Assert.True(project.Connect(false).IsError);
            Assert.False(project.Run().IsError);
            Assert.False(project.OpenWorkspace().IsError);
            Assert.False(project.CloseWorkspace().IsError);

            // A tool answers only once it is open: the same kind of message fails before OpenTool
            // and succeeds after it.
            Assert.True(project.SendToolMessage("Tools/Console", "Echo", "x", 1000, out string text).IsError);
            Assert.False(project.OpenTool("Tools/Console").IsError);
            Assert.False(project.SendToolMessage("Tools/Console", "Reverse", "tool", 1000, out text).IsError);
            Assert.Equal("loot", text);
            Assert.False(project.SendToolMessage("Tools/Console", "Echo", new byte[] { 1, 2 }, 1000, out byte[] bytes).IsError);
            Assert.Equal(new byte[] { 1, 2 }, bytes);
            Assert.False(project.Close().IsError);
            // After Close, workspace calls on this project object fail, while a new project object
            // for the same file can still Quit.
            Assert.True(project.OpenWorkspace().IsError);
            Assert.False(new Factory().GetIProject(projectFile, "", "", GatewayFixture.Address).Quit().IsError);
            File.Delete(projectFile);
        }
    }
}
