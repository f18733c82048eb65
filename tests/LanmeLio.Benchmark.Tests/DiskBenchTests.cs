/*
 * Runs BenchRunner's storage test in a temporary folder that is presented as drive "T:". The tests
 * cover a full run, a Stop during the sequential write, and two drives that cannot be used. Each
 * test reads the storage state from Snapshot. The full run and the stopped run must also leave the
 * folder empty.
 */
using System.IO;
using System.Threading;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.Benchmark.Tests
{
    public class DiskBenchTests
    {
        static DriveEntry Drive(string root, long? free = null)
        {
            // Total, and Free unless free is given, come from the real volume that holds root.
            var d = new DriveInfo(Path.GetPathRoot(root));
            return new DriveEntry { Letter = "T:", Root = root, Total = d.TotalSize, Free = free ?? d.AvailableFreeSpace, KindText = "Test drive" };
        }

        static BenchRunner Runner(DriveEntry drive)
        {
            // Only the storage test runs, with a probe whose MachineInfo is empty.
            return new BenchRunner(new[] { TestKind.Storage }, new SystemProbe { Machine = new MachineInfo() }, drive);
        }

        [Fact]
        public void Run_MeasuresTheDrive_AndLeavesNoFile()
        {
            string root = TestUi.TempDir();
            var runner = Runner(Drive(root));

            var r = runner.Run();

            Assert.Equal(TestState.Done, runner.Snapshot().States[TestKind.Storage]);
            Assert.Equal("T:", r.Disk.Drive);
            Assert.True(r.Disk.SeqWriteMBs > 0 && r.Disk.SeqReadMBs > 0 && r.Disk.RndReadIops > 0 && r.Disk.RndWriteIops > 0);
            Assert.True(r.Disk.Score > 0);
            Assert.Empty(Directory.GetFileSystemEntries(root));
        }

        [Fact]
        public void Stop_MidTest_LeavesNoFile()
        {
            string root = TestUi.TempDir();
            var runner = Runner(Drive(root));
            RunRecord r = null;
            // Run blocks, so it gets its own thread while this one watches Snapshot and calls
            // Stop.
            var t = new Thread(() => r = runner.Run());
            t.Start();
            // The test waits up to 60000 ms for this status, so that Stop lands partway through
            // the test.
            Assert.True(TestUi.PumpUntil(() => runner.Snapshot().Status == "Storage · sequential write", 60000));

            runner.Stop();
            // Join makes sure r has been assigned before the assertions read it.
            t.Join();

            Assert.Equal(TestState.Stopped, runner.Snapshot().States[TestKind.Storage]);
            Assert.Null(r.Disk);
            Assert.Null(r.DiskNote);
            Assert.Empty(Directory.GetFileSystemEntries(root));
        }

        // Under 2 GB free, or a root that is a file so the test folder can't be made.
        [Theory]
        [InlineData(false, "needs 2 GB")]
        [InlineData(true, "could not be used")]
        public void Run_ThatCannotUseTheDrive_FailsWithANote(bool rootIsFile, string said)
        {
            string root = TestUi.TempDir();
            if (rootIsFile) File.WriteAllText(root = Path.Combine(root, "file"), "");
            // 2147483647 bytes is one byte under 2^31, just below the 2 GB the run asks for. A
            // file root keeps the real free space, so it fails only because the folder can't be
            // made.
            var runner = Runner(Drive(root, rootIsFile ? (long?)null : 2147483647L));

            var r = runner.Run();

            Assert.Equal(TestState.Failed, runner.Snapshot().States[TestKind.Storage]);
            Assert.Null(r.Disk);
            Assert.Contains(said, r.DiskNote);
        }
    }
}
