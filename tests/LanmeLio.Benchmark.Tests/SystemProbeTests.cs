/*
 * Checks how SystemProbe turns memory modules into a RAM summary, plus one live probe of the
 * machine running the tests. Most tests build an empty SystemProbe, fill its Ram list with
 * RamModule values that set only the field under test, and read one derived property: RamType,
 * SingleChannel, RamForm or RamRunningSpeed. The cases pin down the tie, empty and unknown-value
 * rules of each property.
 */
using System.Linq;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.Benchmark.Tests
{
    public class SystemProbeTests
    {
        [Fact]
        public void Collect_ReadsThisMachineAndItsDrives()
        {
            // Collect reads the real machine, so only ranges are asserted: at least one CPU
            // thread, one drive with a letter and nonzero total and free space, and a system
            // drive.
            var p = SystemProbe.Collect();

            Assert.NotNull(p.Machine);
            Assert.True(p.Machine.CpuThreads > 0);
            Assert.Contains(p.Drives, d => !string.IsNullOrEmpty(d.Letter) && d.Total > 0 && d.Free > 0);
            Assert.NotNull(p.SystemDrive);
        }

        // SMBIOS types: 26 DDR4, 34 DDR5, 0 unknown.
        [Theory]
        [InlineData(new[] { 26, 34, 26 }, "DDR4")]
        [InlineData(new[] { 34, 26 }, "DDR5")]
        [InlineData(new[] { 0, 0 }, null)]
        public void RamType_IsTheMostFrequentGeneration_TieGoesToTheFirst(int[] types, string? expected)
        {
            var p = new SystemProbe();
            p.Ram.AddRange(types.Select(t => new RamModule { Bytes = 1, SmbiosType = t }));
            // {26, 34, 26} gives DDR4 by two to one; {34, 26} is a tie, so the first listed, DDR5,
            // wins; all-zero types give null.
            Assert.Equal(expected, p.RamType);
        }

        // Each slot is "locator|bank"; type 35 is LPDDR5 (soldered).
        [Theory]
        [InlineData(26, "", null)]
        [InlineData(35, "ChannelA-DIMM0|;ChannelB-DIMM0|", null)]
        [InlineData(26, "DIMM 0|", true)]
        [InlineData(26, "ChannelA-DIMM0|;Channel_A DIMM1|", true)]
        [InlineData(26, "DIMM 0|P0 CHANNEL A;DIMM 1|P0 CHANNEL B", false)]
        [InlineData(26, "DIMM 0|BANK 0;DIMM 1|BANK 1", false)]
        public void SingleChannel_FollowsTheSlotLabels(int type, string slots, bool? expected)
        {
            var p = new SystemProbe();
            // RemoveEmptyEntries makes the empty slots string add no modules at all, which the
            // first case expects to read as null.
            foreach (string s in slots.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string[] lb = s.Split('|');
                p.Ram.Add(new RamModule { Bytes = 1, SmbiosType = type, Locator = lb[0], Bank = lb[1] });
            }
            // Soldered type 35 gives null whatever the labels; one DIMM, or two locators both on
            // channel A, read as single channel; banks on channels A and B, or banks 0 and 1, read
            // as not single.
            Assert.Equal(expected, p.SingleChannel);
        }

        // Form factors: 8 DIMM, 12 SODIMM, 0 unknown.
        [Theory]
        [InlineData(new[] { 8, 12 }, false, "sodimm")]
        [InlineData(new[] { 8, 0 }, true, "dimm")]
        [InlineData(new[] { 0 }, true, "sodimm")]
        [InlineData(new[] { 0 }, false, null)]
        public void RamForm_PrefersSodimm_AndFallsBackOnLaptops(int[] forms, bool laptop, string? expected)
        {
            var p = new SystemProbe { Machine = new MachineInfo { IsLaptop = laptop } };
            p.Ram.AddRange(forms.Select(f => new RamModule { Bytes = 1, FormFactor = f }));
            // Any SODIMM module gives "sodimm" even beside a DIMM; a DIMM beside an unknown gives
            // "dimm"; unknown forms alone give "sodimm" on a laptop and null otherwise.
            Assert.Equal(expected, p.RamForm);
        }

        [Theory]
        [InlineData(new[] { 3200, 3200 }, new[] { 2666, 2933 }, 2933)]
        [InlineData(new[] { 3200, 2400 }, new[] { 0, 0 }, 3200)]
        [InlineData(new int[0], new int[0], 0)]
        public void RamRunningSpeed_IsTheConfiguredSpeed_ElseTheRated(int[] rated, int[] configured, int expected)
        {
            var p = new SystemProbe();
            p.Ram.AddRange(rated.Select((r, i) => new RamModule { Bytes = 1, Speed = r, Configured = configured[i] }));
            // Configured speeds 2666 and 2933 give 2933, the higher one; all-zero configured
            // speeds fall back to the rated ones and give 3200, the higher of those; no modules
            // give 0.
            Assert.Equal(expected, p.RamRunningSpeed);
        }
    }
}
