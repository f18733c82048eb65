/*
 * Unit checks for the kit's small static helpers: command-line option and flag lookup, site links
 * with an encoded query, JSON number round trips, and the private virtual-machine check, which is
 * reached through reflection. Each test calls one member and compares its result with a literal.
 */
using System.Collections.Generic;
using System.Reflection;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.Benchmark.Tests
{
    public class KitTests
    {
        [Theory]
        [InlineData("--demo --capture /tmp/shots", "--capture", "/tmp/shots")]
        [InlineData("--demo --capture", "--capture", null)]
        public void OptionIsTheArgumentAfterItsName(string args, string name, string? expected)
        {
            // The string is split on spaces, so in the second case "--capture" is the last
            // argument, has nothing after it, and Option must give null.
            Assert.Equal(expected, KitProgram.Option(args.Split(' '), name));
        }

        [Fact]
        public void HasFlagFindsOnlyAWholeArgument()
        {
            string[] args = { "--demo", "--running" };
            // HasFlag compares whole arguments: "--run" is a prefix of "--running" but must not
            // count as present.
            Assert.True(KitProgram.HasFlag(args, "--running"));
            Assert.False(KitProgram.HasFlag(args, "--run"));
        }

        [Fact]
        public void GoWritesTheQueryWithoutNullValues()
        {
            // With sets "form" to null, so that pair is missing from the expected link, while the
            // space and the ampersand in the size value come out percent-escaped as %20 and %26.
            var q = SiteLinks.With(SiteLinks.P(new[] { "maker", "Acer", "form", "2.5in" }), "form", null, "size", "1 TB&up");
            Assert.Equal("https://lanmelio.com/go/ssd?maker=Acer&size=1%20TB%26up", SiteLinks.Go("ssd", q));
            Assert.Equal("https://lanmelio.com/go/thermal-paste", SiteLinks.Go("thermal-paste", null));
        }

        [Theory]
        [InlineData(0.79378362269782632)]
        [InlineData(512110190592.0)]
        public void JsonNumbersReadBackEqual(double v)
        {
            // The value is serialized, parsed back and read with Num; one case needs all 17
            // significant digits and the other is a large whole number, and both must come back
            // exactly equal.
            var o = (IDictionary<string, object>)Json.Parse(Json.Serialize(new JsonObject { { "v", v } }, true));
            Assert.Equal(v, Json.Num(o, "v"));
        }

        // Hyper-V's guests and Microsoft's own PCs share the maker; the model tells them apart.
        [Theory]
        [InlineData("Microsoft Corporation", "Virtual Machine", true)]
        [InlineData("Microsoft Corporation", "Surface Laptop 5", false)]
        public void VirtualMachineIsKnownByItsMakerAndModel(string maker, string model, bool expected)
        {
            // IsVirtualPlatform is private and static, so it is looked up by name; if it is
            // renamed, GetMethod returns null and Invoke throws.
            var isVirtual = typeof(MachineInfo).GetMethod("IsVirtualPlatform", BindingFlags.Static | BindingFlags.NonPublic);
            Assert.Equal(expected, isVirtual.Invoke(null, new object[] { maker, model }));
        }
    }
}
