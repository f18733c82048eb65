/*
 * Holds one drive's letter, root, sizes, system flag, kind and model for a drive picker.
 */
using System.Management;
using LanmeLio.Kit;

namespace LanmeLio.Benchmark
{
    internal sealed class DriveEntry
    {
        public string Letter;       // "C:"
        public string Root;         // "C:\"
        public long Total;
        public long Free;
        public bool IsSystem;
        public string KindKey = "unknown";
        public string KindText = "Drive";
        public string Model;
        public long DiskBytes;

        /// <summary>
        /// Joins letter, kind, total size and free space, appending the Windows tag only for the
        /// system drive.
        /// </summary>
        public string MenuText { get { return Letter + "   " + KindText + " · " + Fmt.Bytes(Total) + " · " + Fmt.Bytes(Free) + " free" + (IsSystem ? " · Windows" : ""); } }
    }
}
