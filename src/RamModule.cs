namespace LanmeLio.Benchmark
{
    /// <summary>
    /// One memory module; numeric fields left at 0 mean unknown, as noted per field.
    /// </summary>
    internal sealed class RamModule
    {
        public long Bytes;
        public int Speed;            // MT/s; 0 if unknown
        public int Configured;       // MT/s the module is actually running at; 0 if unknown
        public int SmbiosType;       // 0 if unknown
        public int FormFactor;       // 0 if unknown
        public string Locator;
        public string Bank;
    }
}
