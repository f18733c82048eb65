namespace LanmeLio.Benchmark {
    /// <summary>
    /// The surface the benchmark window drives.
    /// </summary>
    internal interface IBenchRunner {
        LiveState Snapshot();
        /// <summary>
        /// Only asks for a stop; Stopping reports it was asked.
        /// </summary>
        void Stop();
        RunRecord Run();
        /// <summary>
        /// True once <see cref="Stop"/> has been asked for.
        /// </summary>
        bool Stopping { get; }
    }
}
