using Xunit;

// The tests share one message loop, History.Folder and the temporary drive folders: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
