using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using LanmeLio.Kit;

namespace LanmeLio.Benchmark
{
    internal static class DiskBench
    {
        private const string FolderName = "LanmeLio Benchmark temp";
        private const long FileBytes = 1L << 30;                  // 1 GB
        private const int SeqBlock = 1 << 20;                     // 1 MB
        private const int Queue = 8;                              // sequential blocks in flight
        private const int RndBlock = 4096;
        public const long MinFree = 2147483648L;

        /// <summary>Seconds at the start of each measured step that are not counted.</summary>
        private const double Warm = 0.5;

        /// <summary>Counted seconds of each measured step.</summary>
        private const double Measured = 4.0;

        /// <summary>Planned seconds for writing the file; the real time depends on the drive.</summary>
        private const double Prepare = 2.0;

        /// <summary>
        /// FILE_FLAG_NO_BUFFERING: Windows then bypasses its file cache, so the drive is measured
        /// and not memory. Offsets, lengths and buffer addresses must be sector-aligned. Mono
        /// accepts the flag and ignores it.
        /// </summary>
        private const FileOptions NoBuffering = (FileOptions)0x20000000;

        public static double PlannedSeconds { get { return Prepare + 4 * (Warm + Measured); } }

        public static DiskResult Run(BenchContext ctx, DriveEntry drive, out string note)
        {
            note = null;
            if (drive.Free < MinFree)
            {
                note = drive.Letter + " has " + Fmt.Bytes(drive.Free) + " free; the test needs 2 GB.";
                return null;
            }

            var res = new DiskResult
            {
                Drive = drive.Letter, KindKey = drive.KindKey, KindText = drive.KindText, Model = drive.Model,
                DiskBytes = drive.DiskBytes, VolumeBytes = drive.Total, FreeBytes = drive.Free
            };
            string where = drive.Letter + " · " + drive.KindText;
            var clock = Stopwatch.StartNew();
            // Overall progress for this part, held below 1 until the caller finishes.
            Func<double> local = () => Math.Min(0.99, clock.Elapsed.TotalSeconds / PlannedSeconds);

            string dir = Path.Combine(drive.Root, FolderName);
            string path = Path.Combine(dir, "test.tmp");
            var seq = new FileStream[Queue];
            FileStream rnd = null;
            // One pinned buffer: a 1 MB slot per sequential stream, starting at a 4 KB-aligned
            // address as unbuffered I/O needs.
            var raw = new byte[Queue * SeqBlock + 4096];
            var pin = GCHandle.Alloc(raw, GCHandleType.Pinned);
            try
            {
                int at = (int)((4096 - pin.AddrOfPinnedObject().ToInt64() % 4096) % 4096);
                // Random bytes, so a drive that compresses can't shrink the work.
                var rng = new XorShift(0x2545F4914F6CDD1DUL);
                for (int k = 0; k < raw.Length; k++) raw[k] = (byte)rng.Next();

                Directory.CreateDirectory(dir);
                // Each sequential stream has one transfer in flight at a time, so its position is
                // never shared: Mono runs an async transfer later on the pool with the stream's
                // position at that moment.
                var async = FileOptions.Asynchronous | FileOptions.WriteThrough | NoBuffering;
                seq[0] = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, 1, async);
                // Set first, so the file never grows during a timed step.
                seq[0].SetLength(FileBytes);
                for (int i = 1; i < Queue; i++) seq[i] = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1, async);
                rnd = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1, FileOptions.WriteThrough | NoBuffering);

                // Written in full first, so reads find real data on the drive.
                if (Sequential(ctx, seq, raw, at, true, "preparing 1 GB test file", 0, where, local) < 0) return null;
                res.SeqWriteMBs = Sequential(ctx, seq, raw, at, true, "sequential write", Measured, where, local);
                if (res.SeqWriteMBs < 0) return null;
                res.SeqReadMBs = Sequential(ctx, seq, raw, at, false, "sequential read", Measured, where, local);
                if (res.SeqReadMBs < 0) return null;
                res.RndReadIops = RandomStep(ctx, rnd, raw, at, false, "4K random read", rng, where, local);
                if (res.RndReadIops < 0) return null;
                res.RndWriteIops = RandomStep(ctx, rnd, raw, at, true, "4K random write", rng, where, local);
                if (res.RndWriteIops < 0) return null;
            }
            catch (IOException ex)
            {
                note = "The test file on " + drive.Letter + " could not be used: " + ex.Message;
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                note = "No permission to write a test file on " + drive.Letter + ".";
                return null;
            }
            finally
            {
                foreach (var s in seq) if (s != null) s.Dispose();
                if (rnd != null) rnd.Dispose();
                pin.Free();
                // A folder that can't be removed now goes at the next start (CleanupLeftovers).
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }

            res.Score = Scoring.DiskScore(res.SeqReadMBs, res.SeqWriteMBs, res.RndReadIops, res.RndWriteIops);
            return res;
        }

        /// <summary>
        /// Removes the test folder from every ready fixed drive. A drive that can't be touched is
        /// skipped.
        /// </summary>
        public static void CleanupLeftovers()
        {
            DriveInfo[] all;
            try { all = DriveInfo.GetDrives(); } catch (IOException) { return; } catch (UnauthorizedAccessException) { return; }
            foreach (var d in all)
            {
                try
                {
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    string dir = Path.Combine(d.RootDirectory.FullName, FolderName);
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// 1 MB transfers from the file's start, wrapping at its end, with one in flight on each
        /// stream. Returns MB/s, or -1 when stopped. With seconds 0 it makes one pass over the file.
        /// </summary>
        private static double Sequential(BenchContext ctx, FileStream[] fs, byte[] raw, int at, bool write, string step,
            double seconds, string where, Func<double> local)
        {
            var pending = new Task[Queue];
            int slot = 0;
            long pos = 0;
            try
            {
                return Step(ctx, step, false, seconds, () =>
                {
                    long moved = 0;
                    // Transfers finish in the order they were issued, so waiting on the oldest
                    // keeps all of them in flight.
                    if (pending[slot] != null)
                    {
                        pending[slot].GetAwaiter().GetResult();
                        moved = SeqBlock;
                    }
                    fs[slot].Position = pos;
                    int off = at + slot * SeqBlock;
                    pending[slot] = write ? fs[slot].WriteAsync(raw, off, SeqBlock) : fs[slot].ReadAsync(raw, off, SeqBlock);
                    pos = (pos + SeqBlock) % FileBytes;
                    slot = (slot + 1) % Queue;
                    return moved;
                }, where, local);
            }
            finally
            {
                // Transfers still in flight end before the streams are used again or closed; they
                // are not counted.
                foreach (var t in pending)
                {
                    if (t == null) continue;
                    try { t.Wait(); } catch (AggregateException) { }
                }
            }
        }

        /// <summary>4 KB at random 4 KB-aligned offsets, one at a time. Returns IOPS, or -1 when stopped.</summary>
        private static double RandomStep(BenchContext ctx, FileStream fs, byte[] raw, int at, bool write, string step,
            XorShift rng, string where, Func<double> local)
        {
            return Step(ctx, step, true, Measured, () =>
            {
                fs.Position = rng.BelowLong(FileBytes / RndBlock) * RndBlock;
                if (write) fs.Write(raw, at, RndBlock);
                else fs.Read(raw, at, RndBlock);
                return RndBlock;
            }, where, local);
        }

        /// <summary>
        /// Calls one() until Warm + seconds have passed (seconds 0: until the file's size has
        /// moved), with a live point, report and "now" rows every 0.25 s. Returns the rate after
        /// the warm-up, in MB/s (1e6 bytes/s) or IOPS, or -1 when stopped.
        /// </summary>
        private static double Step(BenchContext ctx, string step, bool iops, double seconds, Func<long> one,
            string where, Func<double> local)
        {
            ctx.ResetLive("Storage · " + step + (iops ? " (IOPS)" : " (MB/s)"), 0.25);
            double unit = iops ? RndBlock : 1e6;
            double warm = seconds > 0 ? Warm : 0;
            var clock = Stopwatch.StartNew();
            long done = 0, liveBase = 0, countBase = 0;
            double now = 0, nextLive = 0, countFrom = -1;
            Show(ctx, step, "…", where, local);

            while (seconds > 0 ? now < warm + seconds : done < FileBytes)
            {
                done += one();
                now = clock.Elapsed.TotalSeconds;

                if (countFrom < 0 && now >= warm)
                {
                    countFrom = now;
                    countBase = done;
                }

                if (now >= nextLive + 0.25)
                {
                    ctx.AddLive((done - liveBase) / unit / (now - nextLive));
                    liveBase = done;
                    nextLive = now;
                    Show(ctx, step, ctx.LastLive.HasValue ? Figure(iops, ctx.LastLive.Value) : "…", where, local);
                    if (ctx.Stop) return -1;
                }
            }
            if (ctx.Stop) return -1;
            return (done - countBase) / unit / Math.Max(0.001, now - countFrom);
        }

        private static string Figure(bool iops, double v) { return iops ? F.Iops(v) : F.MBs(v); }

        private static void Show(BenchContext ctx, string step, string figure, string where, Func<double> local)
        {
            ctx.Report("Storage · " + step, where + " · now " + figure, local());
            ctx.SetNow("Test", step, "Drive", where, "Now", figure, "Temporary file", "1 GB, deleted afterwards");
        }
    }
}
