/*
 * Takes the median of a list by sorting a copy; null or empty gives 0.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanmeLio.Benchmark {
    // Summary arithmetic only, no display.
    internal static class Stats {
        public static double Median(IList<double> values) {
            if (values == null || values.Count == 0) return 0;
            double[] s = values.OrderBy(v => v).ToArray();
            int n = s.Length;
            // An even count averages the two middle values: {4,1,3,2} gives 2.5.
            return n % 2 == 1 ? s[n / 2] : (s[n / 2 - 1] + s[n / 2]) / 2.0;
        }
    }
}
