/*
 * Builds a one-time snapshot of the machine from WMI: memory modules and slot count, video
 * adapters, and on laptops the panel diagonal and whether it runs on battery, then fixed drives
 * joined with storage-namespace partition and disk records. Collect fills the public fields in
 * that order and the drive step replaces Drives with a sorted list at its end. The memory
 * properties recompute from Ram on every read, so they follow whatever the list holds. SystemDrive
 * and Find only read the sorted drive list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Benchmark
{
    /// <summary>
    /// Hardware facts gathered once: memory modules, graphics, laptop screen
    /// size, power state and fixed drives. Every source is one structured
    /// query, parsed into plain fields.
    /// </summary>
    internal sealed class SystemProbe
    {
        /// <summary>
        /// FormFactor codes from Win32_PhysicalMemory; RamForm checks SODIMM before DIMM.
        /// </summary>
        const int WmiMemoryFormDimm = 8;
        const int WmiMemoryFormSodimm = 12;

        /// <summary>
        /// SMBIOSMemoryType codes read by TypeName; any other code, including the 0 used when WMI
        /// gives no value, maps to null.
        /// </summary>
        const int WmiMemoryTypeDdr = 18;
        const int WmiMemoryTypeDdr2 = 19;
        const int WmiMemoryTypeDdr3 = 24;
        const int WmiMemoryTypeDdr4 = 26;
        const int WmiMemoryTypeLpddr = 27;
        const int WmiMemoryTypeLpddr2 = 28;
        const int WmiMemoryTypeLpddr3 = 29;
        const int WmiMemoryTypeLpddr4 = 30;
        const int WmiMemoryTypeDdr5 = 34;
        const int WmiMemoryTypeLpddr5 = 35;

        /// <summary>
        /// MSFT_PhysicalDisk MediaType values used by Classify; SCM media is grouped with SSD.
        /// </summary>
        const long MediaTypeHdd = 3;
        const long MediaTypeSsd = 4;
        const long MediaTypeScm = 5;

        /// <summary>
        /// MSFT_PhysicalDisk BusType values; Classify treats ATA and SATA the same.
        /// </summary>
        const long BusTypeAta = 3;
        const long BusTypeUsb = 7;
        const long BusTypeSata = 11;
        const long BusTypeNvme = 17;

        /// <summary>
        /// RamBytes falls back to its total and RamForm to its laptop flag when the modules give
        /// nothing.
        /// </summary>
        public MachineInfo Machine;
        /// <summary>
        /// Holds only modules with a positive capacity.
        /// </summary>
        public List<RamModule> Ram = new List<RamModule>();
        public List<DriveEntry> Drives = new List<DriveEntry>();
        /// <summary>
        /// Sum of MemoryDevices over every memory array; 0 when none is reported.
        /// </summary>
        public int RamSlots;
        /// <summary>
        /// The last adapter matching the discrete-name test, otherwise the first named adapter.
        /// </summary>
        public string GpuName;
        public bool GamingGpu;
        /// <summary>
        /// Set only on laptops, and only when a display reports a diagonal from 10 to 19 inches;
        /// null otherwise.
        /// </summary>
        public double? ScreenInches;
        /// <summary>
        /// Stays false on desktops and when the power status read throws InvalidOperationException.
        /// </summary>
        public bool OnBattery;

        /// <summary>
        /// What the modules add up to. Falls back to the whole-machine figure
        /// only when nothing was reported per stick.
        /// </summary>
        public long RamBytes
        {
            get
            {
                // Example: modules of 8 GiB and 16 GiB give 24 GiB; only an empty list falls
                // through to the machine figure, or 0 without one.
                long sum = Ram.Sum(m => m.Bytes);
                return sum > 0 ? sum : (Machine == null ? 0 : Machine.TotalRamBytes);
            }
        }

        /// <summary>
        /// The generation, read from the modules themselves.
        ///
        /// <para>Modules are reduced to the generation that occurs most often,
        /// and a tie is broken by whichever came first.</para>
        /// </summary>
        public string RamType
        {
            get
            {
                // Modules whose code has no name are dropped, so they cast no vote.
                var types = (from m in Ram select TypeName(m.SmbiosType)).Where(t => t != null).ToList();
                if (types.Count == 0) return null;
                // GroupBy keeps groups in first-seen order and OrderByDescending is stable, so
                // DDR4, DDR5, DDR5, DDR4 gives two each and returns DDR4.
                return types.GroupBy(t => t).OrderByDescending(g => g.Count()).First().Key;
            }
        }

        /// <summary>Low-power memory is treated as soldered.</summary>
        public bool RamSoldered
        {
            // Ordinal prefix test: "LPDDR5" is soldered, "DDR5" is not, and no known generation
            // returns false.
            get { return RamType != null && RamType.StartsWith("LPDDR", StringComparison.Ordinal); }
        }

        public string RamForm
        {
            get
            {
                // A single SODIMM in a mixed list decides the answer; with neither code a laptop
                // is assumed SODIMM and a desktop gives null.
                if (Ram.Any(m => m.FormFactor == WmiMemoryFormSodimm)) return "sodimm";
                if (Ram.Any(m => m.FormFactor == WmiMemoryFormDimm)) return "dimm";
                return Machine != null && Machine.IsLaptop ? "sodimm" : null;
            }
        }

        /// <summary>
        /// The rate the stick was designed for, which is what every vendor
        /// prints on the box. Configured is what the board actually clocked it
        /// to and is nearly always lower.
        /// </summary>
        public int RamSpeed
        {
            // Takes the larger of rated and configured per module so a module reporting 0 rated
            // still counts, then the highest across modules; rated 3200 with configured 2666 gives
            // 3200.
            get { return Ram.Count == 0 ? 0 : Ram.Max(m => Math.Max(m.Speed, m.Configured)); }
        }

        /// <summary>The configured figure, falling back to the rated one when
        /// nothing was configured.</summary>
        public int RamRunningSpeed
        {
            get
            {
                // Highest configured value across modules; when all report 0 it uses RamSpeed,
                // which is itself 0 with no modules.
                int configured = Ram.Count == 0 ? 0 : Ram.Max(m => m.Configured);
                return configured > 0 ? configured : RamSpeed;
            }
        }

        /// <summary>One module, or several on the same channel, is single
        /// channel. Unknown when there is no module or the memory is
        /// soldered.</summary>
        public bool? SingleChannel
        {
            get
            {
                // Soldered memory returns null before any module count is looked at.
                if (Ram.Count == 0 || RamSoldered) return null;
                if (Ram.Count == 1) return true;
                var chan = Ram.Select(m => Channel(m)).ToList();
                // One unreadable label makes the answer false, not null. "ChannelA-DIMM0" with
                // "ChannelA-DIMM1" gives A twice and true; adding "ChannelB-DIMM0" gives false.
                if (chan.Any(c => c == null)) return false;
                return chan.Distinct().Count() == 1;
            }
        }

        /// <summary>
        /// The character after "CHANNEL" in the slot's locator or bank label,
        /// ignoring spaces, dashes and underscores.
        /// </summary>
        static string Channel(RamModule m)
        {
            // The locator wins; the bank label is tried only when the locator yields nothing.
            foreach (string raw in new[] { m.Locator, m.Bank })
            {
                if (string.IsNullOrEmpty(raw)) continue;
                // Example: "Channel-A DIMM 0" becomes "CHANNELADIMM0", so the character after
                // CHANNEL is "A".
                string s = raw.ToUpperInvariant().Replace(" ", "").Replace("-", "").Replace("_", "");
                int i = s.IndexOf("CHANNEL", StringComparison.Ordinal);
                // i + 7 is the first character after the seven letters of CHANNEL; a label ending
                // in CHANNEL yields no channel.
                if (i >= 0 && i + 7 < s.Length) return s.Substring(i + 7, 1);
            }
            return null;
        }

        public static string TypeName(int smbios)
        {
            switch (smbios)
            {
                case WmiMemoryTypeDdr: return "DDR";
                case WmiMemoryTypeDdr2: return "DDR2";
                case WmiMemoryTypeDdr3: return "DDR3";
                case WmiMemoryTypeDdr4: return "DDR4";
                case WmiMemoryTypeLpddr: return "LPDDR";
                case WmiMemoryTypeLpddr2: return "LPDDR2";
                case WmiMemoryTypeLpddr3: return "LPDDR3";
                case WmiMemoryTypeLpddr4: return "LPDDR4";
                case WmiMemoryTypeDdr5: return "DDR5";
                case WmiMemoryTypeLpddr5: return "LPDDR5";
                default: return null;
            }
        }

        public DriveEntry SystemDrive
        {
            // Prefers the drive on the Windows directory's root, then the first drive; null when
            // no drive was collected.
            get { return Drives.FirstOrDefault(d => d.IsSystem) ?? Drives.FirstOrDefault(); }
        }

        public DriveEntry Find(string letter)
        {
            // Letter holds the two-character form such as "C:", so Find("c:") matches while
            // Find("C") does not.
            return Drives.FirstOrDefault(d => string.Equals(d.Letter, letter, StringComparison.OrdinalIgnoreCase));
        }

        // ------------------------------------------------------------------
        // Collection
        // ------------------------------------------------------------------

        public static SystemProbe Collect()
        {
            var p = new SystemProbe();
            // Taken first because the laptop branch below reads it.
            p.Machine = MachineInfo.Collect();

            // Each missing numeric property becomes 0 through ?? before the int casts.
            foreach (var m in Wmi.Query(
                "SELECT Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType, FormFactor, " +
                "DeviceLocator, BankLabel FROM Win32_PhysicalMemory"))
            {
                var module = new RamModule
                {
                    Bytes = Wmi.Long(m, "Capacity") ?? 0,
                    Speed = (int)(Wmi.Long(m, "Speed") ?? 0),
                    Configured = (int)(Wmi.Long(m, "ConfiguredClockSpeed") ?? 0),
                    SmbiosType = (int)(Wmi.Long(m, "SMBIOSMemoryType") ?? 0),
                    FormFactor = (int)(Wmi.Long(m, "FormFactor") ?? 0),
                    Locator = Wmi.Str(m, "DeviceLocator"),
                    Bank = Wmi.Str(m, "BankLabel"),
                };
                // Zero-capacity entries are skipped so they add nothing to sums, votes or the
                // channel check.
                if (module.Bytes > 0) p.Ram.Add(module);
            }

            p.RamSlots = (int)Wmi.Query("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray")
                                 .Sum(r => Wmi.Long(r, "MemoryDevices") ?? 0);

            foreach (var g in Wmi.Query("SELECT Name, AdapterRAM FROM Win32_VideoController"))
            {
                string name = Wmi.Str(g, "Name");
                if (name == null) continue;
                string low = name.ToLowerInvariant();
                // Case-insensitive substring test on the adapter name; any one match marks the
                // adapter as discrete.
                bool dgpu = low.Contains("geforce") || low.Contains("rtx") || low.Contains("gtx") ||
                            low.Contains("radeon rx") || low.Contains("arc a") || low.Contains("radeon pro");
                // A later discrete adapter overwrites an earlier integrated name, while a
                // non-matching name is kept only while none is set.
                if (dgpu || p.GpuName == null) p.GpuName = name;
                if (dgpu) p.GamingGpu = true;
            }

            if (p.Machine.IsLaptop)
            {
                foreach (var d in Wmi.Query("root\\wmi",
                    "SELECT MaxHorizontalImageSize, MaxVerticalImageSize, VideoInputType, Active " +
                    "FROM WmiMonitorBasicDisplayParams", 8000))
                {
                    // These sizes are in centimetres. Example: 34 by 19 gives a 38.95 cm diagonal,
                    // 15.33 inches, which RoundInches snaps to 15.6.
                    double w = Wmi.Long(d, "MaxHorizontalImageSize") ?? 0;
                    double h = Wmi.Long(d, "MaxVerticalImageSize") ?? 0;
                    if (w <= 0 || h <= 0) continue;
                    double diag = Math.Sqrt(w * w + h * h) / 2.54;
                    // Sizes outside 10 to 19 inches are passed over; the break keeps the first
                    // display that fits.
                    if (diag < 10 || diag > 19) continue;
                    p.ScreenInches = RoundInches(diag);
                    break;
                }

                try { p.OnBattery = SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Offline; }
                catch (InvalidOperationException) { }
            }

            CollectDrives(p);
            return p;
        }

        static double RoundInches(double v)
        {
            // Snaps to the nearest standard panel size.
            double[] standard = { 11.6, 12.5, 13.3, 13.5, 14, 15.6, 16, 17.3 };
            // OrderBy is stable, so a value exactly between two sizes takes the smaller one, which
            // is listed first.
            return standard.OrderBy(c => Math.Abs(c - v)).First();
        }

        static void CollectDrives(SystemProbe p)
        {
            string systemRoot = null;
            // If this stays null, no drive is marked as the system drive.
            try { systemRoot = Path.GetPathRoot(Environment.SystemDirectory); } catch (ArgumentException) { }

            // Two queries, joined on disk number. MSFT_Partition carries the
            // letter and MSFT_PhysicalDisk carries what the disk *is*.
            var partitions = Wmi.Query("root\\Microsoft\\Windows\\Storage",
                "SELECT DriveLetter, DiskNumber FROM MSFT_Partition", 15000);
            // Both storage queries run once; each drive is then matched against them in memory.
            var disks = Wmi.Query("root\\Microsoft\\Windows\\Storage",
                "SELECT DeviceId, FriendlyName, MediaType, BusType, Size, SpindleSpeed FROM MSFT_PhysicalDisk", 15000);

            DriveInfo[] all;
            // When drive enumeration fails, the list of drives stays empty.
            try { all = DriveInfo.GetDrives(); } catch (IOException) { all = new DriveInfo[0]; } catch (UnauthorizedAccessException) { all = new DriveInfo[0]; }

            foreach (var d in all)
            {
                try
                {
                    // Removable, network and optical drives, and fixed ones not ready, are skipped
                    // before any size is read.
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    var e = new DriveEntry
                    {
                        Root = d.RootDirectory.FullName,
                        Letter = d.RootDirectory.FullName.Substring(0, Math.Min(2, d.RootDirectory.FullName.Length)).ToUpperInvariant(),
                        Total = d.TotalSize,
                        Free = d.AvailableFreeSpace,
                        IsSystem = systemRoot != null && string.Equals(systemRoot, d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase),
                    };
                    char letter = e.Letter[0];
                    var part = partitions.FirstOrDefault(r =>
                    {
                        object dl;
                        if (!r.TryGetValue("DriveLetter", out dl) || dl == null) return false;
                        // DriveLetter is turned into text invariantly and only its first character
                        // is compared; partitions with no letter never match.
                        string s = Convert.ToString(dl, System.Globalization.CultureInfo.InvariantCulture);
                        return s.Length > 0 && char.ToUpperInvariant(s[0]) == letter;
                    });
                    if (part != null)
                    {
                        string diskNo = Wmi.Str(part, "DiskNumber");
                        // DiskNumber and DeviceId are compared as text; with no match the drive
                        // keeps no model, size or kind.
                        var disk = disks.FirstOrDefault(r => Wmi.Str(r, "DeviceId") == diskNo);
                        if (disk != null) Classify(e, disk);
                    }
                    p.Drives.Add(e);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // True sorts before false in descending order, so the system drive comes first and the
            // rest follow by letter.
            p.Drives = p.Drives.OrderByDescending(x => x.IsSystem).ThenBy(x => x.Letter).ToList();
        }

        static void Classify(DriveEntry e, Dictionary<string, object> disk)
        {
            long media = Wmi.Long(disk, "MediaType") ?? 0;
            long bus = Wmi.Long(disk, "BusType") ?? 0;
            long spindle = Wmi.Long(disk, "SpindleSpeed") ?? 0;
            e.Model = Wmi.Str(disk, "FriendlyName");
            e.DiskBytes = Wmi.Long(disk, "Size") ?? 0;
            // A spindle speed from 1 to 99999 also marks the disk as rotating whatever its
            // MediaType says.
            bool rotating = media == MediaTypeHdd || (spindle > 0 && spindle < 100000);
            bool ssdMedia = media == MediaTypeSsd || media == MediaTypeScm;

            // The order of tests decides the kind: USB is checked first, then rotating, then bus.
            // MediaType 4 on bus 17 gives nvme; MediaType 0 on bus 11 gives "unknown" labelled
            // "SATA drive".
            if (bus == BusTypeUsb) { e.KindKey = "usb"; e.KindText = rotating ? "USB hard drive" : ssdMedia ? "USB SSD" : "USB drive"; return; }
            if (rotating) { e.KindKey = "hdd"; e.KindText = "Hard drive (HDD)"; return; }
            if (bus == BusTypeNvme) { e.KindKey = "nvme"; e.KindText = "NVMe SSD"; return; }
            if (ssdMedia && (bus == BusTypeSata || bus == BusTypeAta)) { e.KindKey = "sata"; e.KindText = "SATA SSD"; return; }
            if (ssdMedia) { e.KindKey = "ssd"; e.KindText = "SSD"; return; }
            if (bus == BusTypeSata || bus == BusTypeAta) { e.KindKey = "unknown"; e.KindText = "SATA drive"; return; }
            e.KindKey = "unknown"; e.KindText = "Drive";
        }
    }
}
