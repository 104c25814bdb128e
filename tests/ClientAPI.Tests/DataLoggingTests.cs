/*
 * Drives data-logging sessions on the gateway and checks the files they write, the events they
 * raise and the queries they answer. Each test gets a fresh instance, so the constructor connects
 * the workspace and creates a unique temp folder for that test's log files. Helpers build a
 * two-channel comma-separated specification and serialize specifications for comparison. Sessions
 * go through start, an optional trigger, stop and an optional clear, and the tests check which
 * calls succeed or fail at each stage.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using NationalInstruments.VeriStand.ClientAPI.Logging;
using Xunit;

namespace NationalInstruments.VeriStand.ClientAPI.Tests
{
    [Collection("Gateway")]
    public class DataLoggingTests
    {
        private const string Speed = "Targets/Controller/User Channels/Engine Speed";
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
        private readonly Factory _factory = new Factory();
        private readonly IWorkspace2 _workspace;
        private readonly IDataLogging _logging;
        /// <summary>
        /// A new GUID folder per test instance keeps the file-conflict rules from seeing files
        /// written by other tests.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "DataLoggingTests", Guid.NewGuid().ToString("N"));

        public DataLoggingTests()
        {
            _workspace = _factory.GetIWorkspace2(GatewayFixture.Address);
            Assert.False(_workspace.ConnectToSystem(GatewayFixture.SampleSystemDefinition, true, 10000).IsError);
            Directory.CreateDirectory(_folder);
            _logging = _factory.GetIDataLogging(GatewayFixture.Address);
        }

        /// <summary>
        /// Logs Speed by full path and Throttle by its alias under the given file name in the test
        /// folder. The header text becomes the first line. CreateUnique gives a second session on
        /// the same name a numbered file instead of overwriting the first.
        /// </summary>
        private DataLoggingSpecification TextSpecification(string file)
        {
            var log = new TextLogFile(Path.Combine(_folder, file), FileConflictOperation.CreateUnique, Delimiter.Comma, 2) { HeaderText = "Engine run" };
            log.AddChannel("Speed", Speed, false);
            log.AddChannel("Throttle", "Aliases/Throttle", false);
            return new DataLoggingSpecification(log);
        }

        /// <summary>
        /// The serialized bytes act as a structural equality check, because the sent and received
        /// specifications are different objects.
        /// </summary>
        private static byte[] Serialize(DataLoggingSpecification specification)
        {
            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, specification);
            return stream.ToArray();
        }

        [Fact]
        public void TextSessionLogsTheValuesThatWereSetAndReportsItsEvents()
        {
            // Events come from other threads. A concurrent queue keeps their order, and the stop
            // handler signals once the last one has arrived.
            var events = new ConcurrentQueue<string>();
            var stopped = new ManualResetEventSlim();
            _logging.DataLoggingSessionStart += (s, e) => events.Enqueue("start " + e.SessionName);
            _logging.DataLoggingSessionStateChange += (s, e) => events.Enqueue(e.SessionName + " " + e.State);
            _logging.LogFileOpened += (s, e) => events.Enqueue(e.SessionName + " opened " + Path.GetFileName(e.LogFilePath));
            _logging.LogFileClosed += (s, e) => events.Enqueue(e.SessionName + " closed " + Path.GetFileName(e.LogFilePath));
            _logging.DataLoggingSessionStop += (s, e) =>
            {
                events.Enqueue("stop " + e.SessionName + " " + string.Join(";", e.LogFilePaths.Select(Path.GetFileName)));
                stopped.Set();
            };

            // The expected file holds the header, the column names, a row of the values at start,
            // then one row for each of the two writes.
            Assert.False(_logging.StartDataLoggingSession("Run", TextSpecification("run.csv")).IsError);
            Assert.False(_workspace.SetSingleChannelValue(Speed, 2000).IsError);
            Assert.False(_workspace.SetSingleChannelValue("Throttle", 0.5).IsError);
            string[] paths;
            Assert.False(_logging.StopDataLoggingSession("Run", out paths).IsError);

            Assert.Equal(new[] { Path.Combine(_folder, "run.csv") }, paths);
            // Speed shows two decimals, matching the 2 passed to the log file. Throttle reads 0.25
            // from the sample system until the 0.5 write.
            Assert.Equal(new[] { "Engine run", "Speed,Throttle", "1500.00,0.25", "2000.00,0.25", "2000.00,0.50" }, File.ReadAllLines(paths[0]));
            // The file is checked as soon as stop returns, but the event list is read only after
            // the stop event has been signalled.
            Assert.True(stopped.Wait(Wait));
            Assert.Equal(new[]
            {
                "start Run", "Run WaitingOnTrigger", "Run opened run.csv", "Run Triggered", "Run closed run.csv", "Run Complete", "stop Run run.csv",
            }, events.Where(e => e.Contains("Run")));
            string[] names;
            // Stopping with this overload removes the session from the list. The overload with
            // false, used in later tests, keeps the session queryable.
            _logging.GetAllDataLoggingSessionsNames(out names);
            Assert.DoesNotContain("Run", names);

            // The earlier run.csv still exists, so CreateUnique names the new file run_1.csv.
            Assert.False(_logging.StartDataLoggingSession("Run again", TextSpecification("run.csv")).IsError);
            Assert.False(_logging.StopDataLoggingSession("Run again", out paths).IsError);
            Assert.Equal(new[] { Path.Combine(_folder, "run_1.csv") }, paths);
        }

        [Fact]
        public void SessionWithAStartTriggerLogsOnceTheChannelIsSetPastIt()
        {
            // With 0 the tab file writes whole numbers, and it has no header text, so its lines
            // are just the column name and the rows.
            var log = new TextLogFile(Path.Combine(_folder, "triggered.txt"), FileConflictOperation.OverwriteExisting, Delimiter.Tab, 0);
            log.AddChannel("Speed", Speed, false);
            // Rising-edge trigger on the Logger channel at level 5, so the session stays
            // WaitingOnTrigger until the channel crosses 5 upward.
            var trigger = new AnalogEdgeTrigger("Targets/Logger/User Channels/Log Trigger", 5, Slope.Rising, true);
            var specification = new DataLoggingSpecification(log, trigger, 0, false, new DefaultTrigger(false), 0, new SegmentingSpecification(), false, true, 100, 1024);
            Assert.False(_logging.StartDataLoggingSession("Triggered", specification).IsError);

            // Setting the trigger channel to exactly 5 does not trigger; dropping to 4 and then
            // rising to 6 does. The first logged row is 1800, the speed at the moment of
            // triggering, and 2200 follows as a later change.
            _workspace.SetSingleChannelValue(Speed, 1800);
            _workspace.SetSingleChannelValue("Targets/Logger/User Channels/Log Trigger", 5);
            DataLoggingSessionState state;
            Assert.False(_logging.GetDataLoggingSessionState("Triggered", out state).IsError);
            Assert.Equal(DataLoggingSessionState.WaitingOnTrigger, state);
            _workspace.SetSingleChannelValue("Targets/Logger/User Channels/Log Trigger", 4);
            _workspace.SetSingleChannelValue("Targets/Logger/User Channels/Log Trigger", 6);
            _logging.GetDataLoggingSessionState("Triggered", out state);
            Assert.Equal(DataLoggingSessionState.Triggered, state);
            _workspace.SetSingleChannelValue(Speed, 2200);

            string[] paths;
            Assert.False(_logging.StopDataLoggingSession("Triggered", out paths).IsError);
            Assert.Equal(new[] { "Speed", "1800", "2200" }, File.ReadAllLines(paths[0]));
        }

        [Fact]
        public void QueriesAnswerForARunningAndACompleteSession()
        {
            DataLoggingSpecification sent = TextSpecification("query.csv");
            Assert.False(_logging.StartDataLoggingSession("Query", sent).IsError);
            // A second start under a session name already in use fails.
            Assert.True(_logging.StartDataLoggingSession("Query", sent).IsError);

            string[] names;
            Assert.False(_logging.GetAllDataLoggingSessionsNames(out names).IsError);
            Assert.Contains("Query", names);
            string path;
            long size;
            DateTime start;
            // While the session runs, the reported size matches the file on disk, the start time
            // falls within the last minute, and no file is complete yet.
            Assert.False(_logging.GetCurrentLogFileInfo("Query", out path, out size, out start).IsError);
            Assert.Equal(Path.Combine(_folder, "query.csv"), path);
            Assert.Equal(new FileInfo(path).Length, size);
            Assert.InRange(DateTime.Now - start, TimeSpan.Zero, TimeSpan.FromMinutes(1));
            string[] complete;
            Assert.False(_logging.GetAllCompleteLogFiles("Query", out complete).IsError);
            Assert.Empty(complete);
            DataLoggingSpecification received;
            Assert.False(_logging.GetDataLoggingSessionSpecification("Query", out received).IsError);
            Assert.Equal(Serialize(sent), Serialize(received));
            Error lastError;
            Assert.False(_logging.GetLastError("Query", out lastError).IsError);
            Assert.False(lastError.IsError);

            string[] paths;
            // Stopping with false keeps the session: it reports Complete, lists the stopped files
            // as complete and has no current file. Clearing then removes it, after which state,
            // last-error and a second clear all fail.
            Assert.False(_logging.StopDataLoggingSession("Query", false, out paths).IsError);
            _logging.GetAllCompleteLogFiles("Query", out complete);
            Assert.Equal(paths, complete);
            DataLoggingSessionState state;
            _logging.GetDataLoggingSessionState("Query", out state);
            Assert.Equal(DataLoggingSessionState.Complete, state);
            Assert.True(_logging.GetCurrentLogFileInfo("Query", out path, out size, out start).IsError);
            Assert.False(_logging.ClearDataLoggingSession("Query").IsError);

            Assert.True(_logging.GetDataLoggingSessionState("Query", out state).IsError);
            Assert.True(_logging.GetLastError("Query", out lastError).IsError);
            Assert.True(_logging.ClearDataLoggingSession("Query").IsError);
            var unknownChannel = new TextLogFile(Path.Combine(_folder, "unknown.csv"), FileConflictOperation.OverwriteExisting, Delimiter.Tab, 2);
            unknownChannel.AddChannel("Nothing", "Targets/Controller/User Channels/Nothing", false);
            // A specification naming a channel the system lacks is rejected at start.
            Assert.True(_logging.StartDataLoggingSession("Unknown", new DataLoggingSpecification(unknownChannel)).IsError);
        }

        [Fact]
        public void LogFilesAreDownloadedIntoAClientFolder()
        {
            Assert.False(_logging.StartDataLoggingSession("Download", TextSpecification("download.csv")).IsError);
            string[] paths;
            Assert.False(_logging.StopDataLoggingSession("Download", false, out paths).IsError);
            // Downloads go into a separate client folder so the copy does not collide with the
            // session's own file.
            string target = Path.Combine(_folder, "client");
            Directory.CreateDirectory(target);

            Error[] errors;
            Assert.False(_logging.DownloadLogFiles("Download", new[] { "download.csv" }, target, out errors).IsError);
            Assert.Equal(File.ReadAllText(paths[0]), File.ReadAllText(Path.Combine(target, "download.csv")));

            // Asking for a file the session did not write makes the whole call return
            // LogFileAccessDenied. The per-file errors, in request order, show the first file
            // succeeded and the second was not found.
            Error result = _logging.DownloadLogFiles("Download", new[] { "download.csv", "other.csv" }, target, out errors);
            Assert.Equal(unchecked((uint)ErrorCode.LogFileAccessDenied), result.Code);
            Assert.False(errors[0].IsError);
            Assert.Equal(unchecked((uint)ClientErrors.kPathNotFound), errors[1].Code);
            // Needed because stopping with false kept the session.
            _logging.ClearDataLoggingSession("Download");
        }
    }
}
