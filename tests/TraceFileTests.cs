/*
 * Tests how the trace file is opened, reused, archived, rebuilt and filled, as TraceFile and
 * TraceServiceConfig are expected to behave. Each test builds a config file in its own folder,
 * reads it through SysConfig, writes UTF-8 texts as entries, and reads them back oldest first
 * through TestEnv.Entries. The cases cover reopening at the same size, archiving when the size
 * changes, the default path for an empty setting, rebuilding after damage, falling back to the
 * next free name with the errors traced, and old entries giving way in a full ring.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Calbevex.EDL.Configuration;
using Xunit;

namespace Calbevex.EDL.TraceService.Tests
{
    public class TraceFileTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets a fresh folder.
        /// </summary>
        private readonly string _dir = TestEnv.NewDir();

        private TraceFile Open(int size)
        {
            // Settings left out of this config read from SysConfig as null or 0.
            return new TraceFile(new SysConfig(TestEnv.ConfigFile(_dir, "TraceFile=" + Path.Combine(_dir, "trace.trc"), "TraceFileSize=" + size)));
        }

        private List<string> Entries()
        {
            return TestEnv.Entries(Path.Combine(_dir, "trace.trc"));
        }

        private static void Write(TraceFile file, string text)
        {
            file.Write(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Reopening at 4096 bytes is expected to keep and extend the ring, while a size of 8192 is
        /// expected to archive the old file and start an empty one.
        /// </summary>
        [Fact]
        public void ANewFileIsMadeASoundOneReopenedAndOneOfAnotherSizeArchived()
        {
            using (TraceFile file = Open(4096))
            {
                Assert.Equal(4096, new FileInfo(file.FilePath).Length);
                Write(file, "first");
            }

            using (TraceFile file = Open(4096))
            {
                Write(file, "second");
                Assert.False(file.InitializationErrorsOccurred);
            }

            // Both sessions' entries remain, oldest first, which shows the second open kept the
            // existing ring.
            Assert.Equal(new[] { "first", "second" }, Entries());

            using (TraceFile file = Open(8192))
            {
                Assert.Equal(0, file.TraceCount);
                Assert.Equal(8192, new FileInfo(file.FilePath).Length);
            }

            // Single fails unless exactly one archive exists, and its name must carry twelve
            // digits between the stem and the extension.
            string archive = Directory.GetFiles(_dir, "trace.*.trc").Single();
            Assert.Matches(@"trace\.\d{12}\.trc$", archive);
            Assert.Equal(new[] { "first", "second" }, TestEnv.Entries(archive));
        }

        /// <summary>
        /// A "TraceFile=" line reads as an empty string, not null, since the text after '=' is kept
        /// even when empty.
        /// </summary>
        [Fact]
        public void AnEmptyTraceFileSettingTakesTheDefaultPathBesideTheConfigFolderOrItsNextFreeName()
        {
            string config = TestEnv.ConfigFile(_dir, "TraceFile=", "TraceFileSize=4096", "TraceServerPort=" + TestEnv.FreePort());
            // The logs folder is the sibling of the config folder that SCS_CONFIG_FILE names.
            string defaultPath = Path.Combine(TestEnv.Root, "logs", "TelviniaTrace.trc");

            using (TraceFile file = new TraceFile(new SysConfig(config)))
            {
                Assert.Equal(4096, new FileInfo(defaultPath).Length);
            }

            File.Delete(defaultPath);
            // A folder now stands at the default path, so Cleanup is expected to make
            // TelviniaTrace-1.trc instead.
            Directory.CreateDirectory(defaultPath);
            new TraceServiceConfig(new SysConfig(config), null).Cleanup();
            Assert.Equal(4096, new FileInfo(Path.Combine(TestEnv.Root, "logs", "TelviniaTrace-1.trc")).Length);
        }

        [Fact]
        public void ADamagedFileIsMadeAnewWithTheErrorRecorded()
        {
            string path = Path.Combine(_dir, "trace.trc");
            File.WriteAllText(path, "not a circular file");

            using (TraceFile file = Open(4096))
            {
                Assert.Equal(new[] { TraceFile.CorruptedTraceFileError }, file.InitializationErrors);
                Write(file, "entry");
            }

            // the length before the entry can't be right
            byte[] bytes = File.ReadAllBytes(path);
            // ASCII decoding gives one char per byte, so the index of "entry" is also its byte
            // offset, and the four bytes before it are its length prefix.
            int entry = Encoding.ASCII.GetString(bytes).IndexOf("entry");
            for (int i = entry - 4; i < entry; i++)
            {
                // Four 0xFF bytes read as length -1, which the iterator rejects as a damaged
                // entry.
                bytes[i] = 0xFF;
            }
            File.WriteAllBytes(path, bytes);

            using (TraceFile file = Open(4096))
            {
                Assert.Equal(new[] { TraceFile.CorruptedTraceFileError }, file.InitializationErrors);
                // The damaged file is expected to be replaced by an empty file that opens without
                // fault.
                Assert.Equal(0, file.TraceCount);
                Assert.False(file.IsCorrupt);
            }
        }

        [Fact]
        public void AFileThatCantBeOpenedGivesWayToTheNextFreeNameAndItsErrorsAreTraced()
        {
            // The configured path is a folder and trace-1.trc holds plain text, so trace-2.trc is
            // the name expected next.
            Directory.CreateDirectory(Path.Combine(_dir, "trace.trc"));
            File.WriteAllText(Path.Combine(_dir, "trace-1.trc"), "taken");
            string config = TestEnv.ConfigFile(_dir, "TraceFile=" + Path.Combine(_dir, "trace.trc"), "TraceFileSize=4096", "TraceServerPort=" + TestEnv.FreePort());
            List<string> errors = new List<string>();

            TraceServiceConfig traceConfig = new TraceServiceConfig(new SysConfig(config), null);
            Assert.Equal(Path.Combine(_dir, "trace-2.trc"), traceConfig.TraceFile.FilePath);

            // List.Add matches the TraceErrorProcessor signature, so errors reported by the
            // processor are collected in order.
            TraceProcessor processor = new TraceProcessor(traceConfig, errors.Add);
            processor.BeginProcessing();
            processor.EndProcessing();

            // The file at trace.trc is expected to be reported as corrupt first, and then a
            // message naming the file actually used.
            Assert.Equal(2, errors.Count);
            Assert.Equal(TraceFile.CorruptedTraceFileError, errors[0]);
            Assert.Contains("trace-2.trc", errors[1]);
            List<string> traces = TestEnv.Entries(Path.Combine(_dir, "trace-2.trc"));
            Assert.Equal(2, traces.Count);
            // The same two errors are expected as trace entries in the file, in the order they
            // were reported.
            Assert.Contains(errors[0], traces[0]);
            Assert.Contains(errors[1], traces[1]);
        }

        [Fact]
        public void AFullFileLetsItsOldestTracesGiveWay()
        {
            using (TraceFile file = Open(100))
            {
                // Each text is 8 bytes, from "trace 10" to "trace 29". A 100-byte file minus the
                // 20-byte header leaves an 80-byte ring, and at 12 bytes per entry with its length
                // prefix at most six would fit if stored as is.
                for (int i = 10; i < 30; i++)
                {
                    Write(file, "trace " + i);
                }
            }

            List<string> entries = Entries();
            // Only the newest entries may remain, in order: with six left they must be trace 24
            // through trace 29.
            Assert.InRange(entries.Count, 2, 19);
            Assert.Equal(Enumerable.Range(30 - entries.Count, entries.Count).Select(i => "trace " + i), entries);
        }
    }
}
