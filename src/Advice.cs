/*
 * Turns benchmark results and an optional hardware probe into an ordered list of suggested
 * upgrades and maintenance hints. Build goes through storage, memory, thermals, battery and
 * processor in turn. Bad or Warn findings go into one list, and Info hints go into a second list.
 * The first list is sorted with Bad ahead of Warn and the hints follow it. When no finding was
 * raised and every test ran, a "no upgrade needed" item is placed first, and a guide item usually
 * comes last. Each action is a closure that opens a site link built from machine details plus flat
 * key/value pairs.
 */
namespace LanmeLio.Benchmark;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

/// <summary>A benchmark score (or a size estimate) suggests a component upgrade.</summary>
internal static class Advice
{
    /// <summary>
    /// Invariant culture keeps numbers in item text and in link parameters independent of the
    /// user's locale.
    /// </summary>
    static readonly CultureInfo C = CultureInfo.InvariantCulture;

    /// <summary>
    /// p may be null. In that case the memory section is skipped, no drive is looked up and laptop
    /// wording is never used. profile is only compared against "gaming" and "student".
    /// </summary>
    public static List<Item> Build(IWin32Window owner, ResultSet s, SystemProbe? p, string profile)
    {
        // Findings placed here are later sorted so Bad comes ahead of Warn, while items in comfort
        // keep the order in which they were added.
        var set = new List<Item>();
        var comfort = new List<Item>();
        var m = p?.Machine;
        // This is true only when machine info exists and reports a laptop, so a missing probe gets
        // desktop wording.
        var laptop = m is { IsLaptop: true };

        //  -- Storage ----------------------------------------------------------
        var d = s.Disk;
        if (d is not null)
        {
            var drive = p?.Find(d.Drive);
            var cls = d.SpeedClass;
            // USB drives are excluded from all three SSD suggestions. A drive counts as a hard
            // drive if either its kind key or its measured speed class says "hdd", so a drive
            // reported as another kind but measuring at hard-drive speed still gets the SSD
            // advice.
            bool usb = d.KindKey == "usb", hdd = !usb && (d.KindKey == "hdd" || cls == "hdd");
            // The size is in decimal GB, using the whole disk when known and the volume otherwise.
            // For example, 256,060,514,304 bytes rounds to 256. When both sizes are 0, Gb turns
            // the size values into null.
            long sizeNow = (long)Math.Round((d.DiskBytes > 0 ? d.DiskBytes : d.VolumeBytes) / 1e9);
            // The branches are checked in order (hard drive, then SATA SSD not keyed nvme, then
            // NVMe measuring at SATA speed), so at most one storage suggestion is made.
            if (hdd)
                set.Add(new Item(Tone.Bad, "Replace the hard drive with an SSD",
                        "Drive " + d.Drive + " reads " + F.MBs(d.SeqReadMBs) + " and manages only "
                        + F.N0(d.RndReadIops) + " random reads per second. Even a basic SATA SSD is about 4× faster with big files and 50× faster with the small reads that make Windows and apps feel slow — the biggest speed-up an older PC can get.")
                    .Chip("Biggest impact", Tone.Bad)
                    .WithAction("See SSDs that fit", "\uE7BF", Open(owner, "ssd", Machine(m, "interface", "sata", "form", "2.5in",
                        "size", Gb(SuggestSize(sizeNow, 1.5)), "current", Gb(sizeNow)))));
            else if (!usb && cls == "sata" && d.KindKey != "nvme")
                comfort.Add(new Item(Tone.Info, "An NVMe SSD would load big files faster",
                        "Drive " + d.Drive + " is a SATA SSD (" + F.MBs(d.SeqReadMBs) + "). If your PC has an M.2 NVMe slot, an NVMe SSD reads 3,000–6,000 MB/s. Day-to-day the gain is smaller than going from a hard drive to an SSD, but games, photos and videos load noticeably faster.")
                    .WithAction("Check NVMe SSDs", "\uE7BF", Open(owner, "ssd", Machine(m, "interface", "nvme", "form", "m2-2280",
                        "size", Gb(SuggestSize(sizeNow, 1.5)), "current", Gb(sizeNow)))));
            else if (!usb && d.KindKey == "nvme" && cls == "sata")
                comfort.Add(new Item(Tone.Info, "This NVMe SSD runs at SATA speed",
                        "Drive " + d.Drive + " reads " + F.MBs(d.SeqReadMBs) + " — typical NVMe drives reach 3,000 MB/s or more. Budget drives, a nearly full drive, an older M.2 slot or a power-saving setting can cause this.")
                    .WithAction("See faster NVMe SSDs", "\uE7BF", Open(owner, "ssd", Machine(m, "interface", "nvme", "form", "m2-2280",
                        "size", Gb(SuggestSize(sizeNow, 1.0)), "current", Gb(sizeNow)))));
            // The fullness check is independent of the branches above and also runs for USB and
            // hard drives. It is skipped when the drive isn't found or reports a total of 0, which
            // avoids dividing by zero.
            if (drive is not null && drive.Total > 0)
            {
                double pct = drive.Free * 100.0 / drive.Total;
                // Either trigger raises the warning. A 256 GB system drive with 14 GB free (5.5%)
                // hits both, while a 2 TB data drive with 250 GB free (12.5%) hits neither. A SATA
                // drive on a desktop gets null for form.
                if (pct < 10 || (drive.IsSystem && drive.Free < 15e9))
                    set.Add(new Item(Tone.Warn, "Drive " + drive.Letter + " is almost full",
                            "Only " + Fmt.Bytes(drive.Free) + " free (" + Math.Round(pct).ToString("0", C)
                            + "%). Windows updates need room and SSDs slow down when nearly full. Free up space, or move to a larger SSD.")
                        .WithAction("Find a larger SSD", "\uE7BF", Open(owner, "ssd", Machine(m, "interface", d.KindKey == "nvme" ? "nvme" : "sata",
                            "form", d.KindKey == "nvme" ? "m2-2280" : laptop ? "2.5in" : null, "size", Gb(SuggestSize(sizeNow, 2.0)), "current", Gb(sizeNow)))));
            }
        }

        //  -- Memory -----------------------------------------------------------
        if (p is not null && p.RamBytes > 0)
        {
            // Memory uses binary units while storage uses decimal. For example, 8,589,934,592
            // bytes gives 8.
            long ramGb = (long)Math.Round(p.RamBytes / 1073741824.0);
            string? type = p.RamType, form = p.RamForm;
            string? speed = p.RamSpeed > 0 ? p.RamSpeed.ToString(C) : null;
            // The largest module decides the size of a matching module. With no module list, the
            // total is used instead.
            long modGb = p.Ram.Count > 0 ? (long)Math.Round(p.Ram.Max(x => x.Bytes) / 1073741824.0) : ramGb;
            bool? singleChannel = p.SingleChannel;
            // An unknown slot count (0) is treated as having a free slot.
            bool freeSlot = p.RamSlots == 0 || p.RamSlots > p.Ram.Count;
            // For example, "DDR4", 3200 and "sodimm" give "DDR4-3200 SO-DIMM". The text is empty
            // when all three are unknown, which is why later uses check it with Trim.
            string typeText = (type ?? "") + (speed is not null ? "-" + speed : "") + (form == "sodimm" ? " SO-DIMM" : form == "dimm" ? " DIMM" : "");
            string measured = s.Mem is not null ? " (measured " + F.GBs(s.Mem.ReadGBs) + ")" : "";

            // Soldered memory takes precedence over every other memory branch, and it only
            // produces a hint at 8 GB or less.
            if (p.RamSoldered)
            {
                if (ramGb <= 8)
                    comfort.Add(new Item(Tone.Info, "Memory can't be upgraded",
                            Fmt.Memory(p.RamBytes) + " of " + type + " memory is soldered to the board. If 8 GB feels tight, close unused apps and browser tabs; more memory means a new laptop.")
                        { Glyph = "\uE964" });
            }
            else if (ramGb < 8)
            {
                // Below 8 GB a 2 × 8 GB kit is suggested regardless of how many modules are
                // installed. The dual-channel remark appears only when single-channel is known to
                // be true.
                set.Add(new Item(Tone.Bad, "Add more memory (" + Fmt.Memory(p.RamBytes) + " installed)",
                        "Windows 10/11 with a web browser needs at least 8 GB. 16 GB (2 × 8 GB" + (typeText.Trim().Length > 0 ? " " + typeText.Trim() : "")
                        + ") keeps many apps and tabs fast" + (singleChannel == true ? " and also enables dual-channel mode for faster memory." : "."))
                    .WithAction("Find compatible RAM", "\uE7BF", Open(owner, "ram", Machine(m, "type", type, "form", form,
                        "speed", speed, "size", "8", "count", "2"))));
            }
            else if (singleChannel == true && freeSlot)
            {
                // SingleChannel is nullable, so an unknown channel state never reaches this branch
                // or the next one.
                set.Add(new Item(Tone.Warn, "Add a second memory module",
                        "Only one " + modGb + " GB module is installed, so memory runs in single-channel mode" + measured
                        + ". A matching " + modGb + " GB " + typeText.Trim() + " module doubles the bandwidth"
                        + (ramGb <= 8 ? " and the capacity" : "") + " — built-in graphics benefit the most.")
                    .WithAction("Find a matching module", "\uE7BF", Open(owner, "ram", Machine(m,
                        "type", type, "form", form, "speed", speed, "size", modGb.ToString(C), "count", "1"))));
            }
            else if (singleChannel == true)
            {
                // Each suggested module is half the current one, but at least 8 GB. A 16 GB module
                // gives 2 × 8 GB, and an 8 GB module gives max(8, 4) = 8.
                comfort.Add(new Item(Tone.Info, "Memory runs in single-channel mode",
                        "One " + modGb + " GB module and no free slot was found" + measured
                        + ". Two matching modules would double the memory bandwidth.")
                    .WithAction("Find compatible RAM", "\uE7BF", Open(owner, "ram", Machine(m,
                        "type", type, "form", form, "speed", speed, "size", Math.Max(8, modGb / 2).ToString(C), "count", "2"))));
            }
            else if (ramGb <= 8 || (profile == "gaming" && ramGb < 16))
            {
                // This is reached only when the memory is not known to be single-channel. It
                // applies at 8 GB or less, or below 16 GB for the gaming profile (for example, 12
                // GB).
                comfort.Add(new Item(Tone.Info, Fmt.Memory(p.RamBytes) + " of memory is enough for light use",
                        "For many browser tabs, photo editing or games, 16 GB is the sweet spot.")
                    .WithAction("Find compatible RAM", "\uE7BF", Open(owner, "ram", Machine(m, "type", type, "form", form,
                        "speed", speed, "size", "8", "count", "2"))));
            }
        }

        //  -- Thermals ---------------------------------------------------------
        var multi = s.Multi;
        if (multi is not null)
        {
            // A clock drop that is not available counts as 0, so only the 8% speed rule can fire
            // in that case.
            double drop = multi.DropPct;
            double clockDrop = multi.ClockDropPct ?? 0;
            // A 6% speed drop with a 12% clock drop triggers the warning, but a 6% speed drop with
            // a 9% clock drop does not.
            if (drop >= 8 || (clockDrop >= 10 && drop >= 5))
            {
                string clocks = "";
                // The clock clause needs a base clock, at least one run, a measured clock and a
                // clock drop of at least 3%.
                if (multi.BaseMhz.HasValue && multi.Runs.Length > 0 && multi.ClockMhz.HasValue && clockDrop >= 3)
                    clocks = " and the effective clock fell about " + Math.Round(clockDrop).ToString("0", C) + "%";
                // The property-pattern test is false when BackgroundPct is null, so no note is
                // added in that case.
                string bg = multi.BackgroundPct is >= 12 ? " Other programs were busy too, which can explain part of it." : "";
                // The drop is negated so that F.Change shows a decrease.
                set.Add(new Item(Tone.Warn, "The processor slowed down under load (" + F.Change(-drop) + ")",
                        "During the multi-core test the speed fell " + Math.Round(drop).ToString("0", C) + "%" + clocks +
                        " — typical of heat or a power limit." + bg +
                        " Cool Check runs a longer thermal test and shows whether temperature is the cause.")
                    .WithAction("Get Cool Check", "\uE9CA", () => Links.Open(owner, AppInfo.SiteUrl("/apps/cool-check"))));
                // Laptops get two hints (cooling and a guide), while desktops get one about the
                // cooler.
                if (laptop)
                {
                    // laptop being true implies the probe and its machine exist, which is why p!
                    // holds here.
                    comfort.Add(new Item(Tone.Info, "Help the laptop stay cool", "Use it on a hard, flat surface and keep the vents free. A cooling pad often brings back a few hundred MHz under long loads.")
                        { Glyph = "\uE9CA" }.WithAction("Find a cooling pad", "\uE7BF", Open(owner, "cooling-pad", Machine(m, "inches", p!.ScreenInches.HasValue ? SiteLinks.Num(p.ScreenInches.Value) : null))));
                    comfort.Add(new Item(Tone.Info, "How to stop overheating", "Cleaning the fan, fresh thermal paste and the right Windows power mode — step by step.")
                        { Glyph = "\uE897" }.WithAction("Read the guide", "\uE8E5", Open(owner, "guide", SiteLinks.P(new[] { "topic", "laptop-overheating" }))));
                }
                else
                    comfort.Add(new Item(Tone.Info, "Check the CPU cooler", "Clean dust from the cooler and case fans. On PCs older than a few years, fresh thermal paste often fixes slowdowns under load.")
                        { Glyph = "\uE9CA" }.WithAction("Find thermal paste", "\uE7BF", Open(owner, "thermal-paste", null!)));
            }
        }

        // The battery note is independent of any test result.
        if (p is { OnBattery: true })
            comfort.Add(new Item(Tone.Info, "Running on battery", "Windows may hold the processor back on battery. Plug in the charger and run the tests again for full results.")
                { Glyph = "\uE850" });

        //  -- Compare with a modern laptop -------------------------------------
        var single = s.Single;
        if (single is not null && multi is not null)
        {
            // && binds before ||. The processor counts as limited if both scores are below 900, or
            // multi-core is below 650, or single-core is below 700. Single 850 / multi 880 counts
            // as limited, while single 850 / multi 1000 does not.
            bool cpuLimit = single.Score < 900 && multi.Score < 900 || multi.Score < 650 || single.Score < 700;
            // Any profile other than gaming or student is treated as office.
            string use = profile == "gaming" ? "gaming" : profile == "student" ? "student" : "office";
            string useText = use == "gaming" ? "gaming" : use == "student" ? "study" : "office work";
            if (cpuLimit)
                set.Add(new Item(Tone.Warn, "The processor is the bottleneck",
                        "Single-core " + F.Score(single.Score) + " and multi-core " + F.Score(multi.Score)
                        + " — slower than a 2017 laptop. The processor can't be upgraded "
                        + (laptop ? "in a laptop" : "sensibly in most older desktops")
                        + ". If the PC still feels slow after the fixes above, a new laptop is the real fix.")
                    .WithAction("See laptops for " + useText, "\uE7BF", Open(owner, "new-laptop", SiteLinks.P(new[] { "use", use }))));
            else if (use == "gaming" && (single.Score < 1400 || multi.Score < 2500))
                comfort.Add(new Item(Tone.Info, "The processor limits gaming",
                        "Single-core " + F.Score(single.Score) + " / multi-core " + F.Score(multi.Score) + ". Many current games want more; a typical gaming laptop scores about "
                        + F.Score(Scoring.CpuClasses[3].A) + " / " + F.Score(Scoring.CpuClasses[3].B) + " here.")
                    { Glyph = "\uE950" }.WithAction("See gaming laptops", "\uE7BF", Open(owner, "new-laptop", SiteLinks.P(new[] { "use", "gaming" }))));
        }

        //  -- Order and finish -------------------------------------------------
        var items = new List<Item>();
        // OrderBy is a stable sort, so Bad items come first and Warn items follow, each group
        // keeping its section order.
        items.AddRange(set.OrderBy(i => i.Tone == Tone.Bad ? 0 : 1));
        items.AddRange(comfort);
        // HasAll keeps a partial run from claiming nothing is needed. The item is inserted ahead
        // of any hints.
        if (set.Count == 0 && s.HasAll)
            items.Insert(0, new Item(Tone.Good, "No upgrade needed",
                "Processor, memory and storage all score at or above the reference laptop"
                + (s.Disk is not null && s.Disk.SpeedClass.StartsWith("nvme", StringComparison.Ordinal) ? " and the SSD is fast" : "") +
                ". Keep Windows and drivers up to date and this PC is in good shape."));
        // The guide is appended whenever anything was listed or the results aren't empty. Empty
        // results with no items give an empty list.
        if (items.Count > 0 || !s.IsEmpty)
            items.Add(new Item(Tone.Info, "What do these scores mean?", "1000 = a 2017 Core i5-8250U laptop with a SATA SSD (estimated). Our guide explains each test, typical scores and which upgrade to make first.")
                { Glyph = "\uE897" }.WithAction("Read the guide", "\uE8E5", Open(owner, "guide", SiteLinks.P(new[] { "topic", "pc-benchmark" }))));
        return items;
    }

    /// <summary>
    /// The query is built when Open is called, but SiteLinks.Go and Links.Open only run when the
    /// returned action is invoked.
    /// </summary>
    static Action Open(IWin32Window owner, string kind, Dictionary<string, string?> q)
        => () => Links.Open(owner, SiteLinks.Go(kind, q));

    /// <summary>
    /// pairs is a flat key, value, key, value sequence that is merged onto the machine's own
    /// parameters.
    /// </summary>
    static Dictionary<string, string?> Machine(MachineInfo? m, params string?[] pairs)
    {
        var q = SiteLinks.Machine(m);
        return SiteLinks.With(q, pairs);
    }

    /// <summary>
    /// Sizes of 0 or below become null.
    /// </summary>
    static string? Gb(long gb) => gb > 0 ? gb.ToString(C) : null;

    /// <summary>
    /// The target is the current size times factor times 0.95, with a floor of 500. The smallest
    /// step at or above the target is returned, and 4000 is returned when none is. For example, 512
    /// × 2.0 × 0.95 = 972.8 gives 1000, 256 × 1.5 × 0.95 = 364.8 is raised to 500, and 2000 × 2.0 ×
    /// 0.95 = 3800 gives 4000.
    /// </summary>
    static long SuggestSize(long currentGb, double factor)
    {
        long[] steps = { 500, 1000, 2000, 4000 };
        double want = Math.Max(500, currentGb * factor * 0.95);
        foreach (var gb in steps)
            if (gb >= want) return gb;
        return 4000;
    }
}
