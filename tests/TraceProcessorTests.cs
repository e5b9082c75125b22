/*
 * Exercises TraceProcessor end to end over real loopback sockets. Each test gets its own folder,
 * free port and processor, and every error the processor reports is gathered in _errors. The tests
 * send traces and copy requests the way clients do, then check the resulting trace file and the
 * logged errors. BeginProcessing is called before any client connects, and EndProcessing is called
 * before _errors is checked.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Calbevex.EDL.Configuration;
using Calbevex.EDL.Trace;
using Xunit;

namespace Calbevex.EDL.TraceService.Tests
{
    public class TraceProcessorTests
    {
        private readonly string _dir = TestEnv.NewDir();
        private readonly int _port = TestEnv.FreePort();
        /// <summary>
        /// The error callback may run on the processor's own threads while the test thread reads
        /// the list, so every add takes the list's lock.
        /// </summary>
        private readonly List<string> _errors = new List<string>();
        private readonly TraceProcessor _processor;

        public TraceProcessorTests()
        {
            string config = TestEnv.ConfigFile(_dir, "TraceFile=" + Path.Combine(_dir, "trace.trc"), "TraceFileSize=65536", "MessageReceiveTimeout=10000", "TraceServerPort=" + _port);
            _processor = new TraceProcessor(new TraceServiceConfig(new SysConfig(config), null), error => { lock (_errors) { _errors.Add(error); } });
            _processor.StopCheckInterval = 100;
        }

        [Fact]
        public void TracesOfSeveralClientsAreWrittenInTimeOrderWithoutSensitiveDataOnceStorageCountIsPassed()
        {
            // Set before BeginProcessing so the processor starts with this value.
            _processor.StorageCount = 2;
            _processor.BeginProcessing();
            TelviniaTraceRequest early = TestEnv.Trace("early", "secret");
            TelviniaTraceRequest late = TestEnv.Trace("late");
            TelviniaTraceRequest latest = TestEnv.Trace("latest");

            using (Socket first = TestEnv.Connect(_port))
            {
                using (Socket second = TestEnv.Connect(_port))
                {
                    // Late is sent before early and from another client, so the assertions below
                    // can only pass if entries are ordered by the trace time set when
                    // TestEnv.Trace built them, not by when they arrived.
                    TestEnv.Send(first, late);
                    TestEnv.Send(second, early);
                }

                TestEnv.Send(first, latest);
                // The file is read only once TraceCount reaches 3, so all three traces are counted
                // before their order is checked.
                TestEnv.WaitFor(() => _processor.Config.TraceFile.TraceCount == 3);
            }

            List<string> traces = TestEnv.Entries(Path.Combine(_dir, "trace.trc"));
            Assert.Contains("early", traces[0]);
            // The second argument given to TestEnv.Trace for early must not reach the file.
            Assert.DoesNotContain("secret", traces[0]);
            Assert.Contains("late", traces[1]);
            Assert.Contains("latest", traces[2]);

            _processor.EndProcessing();
            Assert.Empty(_errors);
        }

        [Fact]
        public void ACopyRequestIsAnsweredTrueWithTheTracesOrFalseWithTheErrorLogged()
        {
            _processor.BeginProcessing();
            string copy = Path.Combine(_dir, "copy.trc");

            using (Socket client = TestEnv.Connect(_port))
            {
                // Wraps the test's own socket so it can write requests and read the typed
                // responses back, using the same 100 and 10000 values the server tests pass to
                // TraceServer.
                TelviniaTraceProtocolConnection conn = new TelviniaTraceProtocolConnection(client, () => false, 100, 10000);
                TestEnv.Send(client, TestEnv.Trace("before the copy"));

                conn.Write(new TelviniaTraceFileCopyRequest(copy));
                Assert.True(((TelviniaTraceFileCopyResponse) conn.Read()).Copied);
                Assert.Contains("before the copy", TestEnv.Entries(copy).Single());

                conn.Write(new TelviniaTraceFileCopyRequest(Path.Combine(_dir, "missing", "copy.trc")));
                // The copy target's folder does not exist, so the answer is false and one
                // DirectoryNotFoundException is logged.
                Assert.False(((TelviniaTraceFileCopyResponse) conn.Read()).Copied);

                // a file outside the trace file's folder is left as it is
                string outside = Path.Combine(TestEnv.NewDir(), "copy.trc");
                File.WriteAllText(outside, "kept");
                conn.Write(new TelviniaTraceFileCopyRequest(outside));
                Assert.False(((TelviniaTraceFileCopyResponse) conn.Read()).Copied);
                Assert.Equal("kept", File.ReadAllText(outside));
            }

            _processor.EndProcessing();
            // Exactly two errors are expected, in request order: the missing folder first, then
            // the refused file outside the trace folder.
            Assert.Equal(2, _errors.Count);
            Assert.Contains("DirectoryNotFoundException", _errors[0]);
            Assert.Contains("UnauthorizedAccessException", _errors[1]);
        }
    }
}
