/*
 * Plain holder for one test row: its kind, display texts, tone, state, result flag and two
 * buttons, with no behaviour.
 */
using LanmeLio.Kit;

namespace LanmeLio.Benchmark
{
    internal sealed class TestRow
    {
        public TestKind Kind;
        public string Title;
        public string Glyph;
        public string Detail;
        public string Value;
        public string Verdict;
        public Tone Tone;
        public TestState State;
        public bool HasResult;
        public FlatButton Run;
        public FlatButton Extra;
    }
}
