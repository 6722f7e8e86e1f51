using Xunit;

// The library keeps process-wide state (the dispatcher, the analytics reporter, the settings, the
// log, the stand-in desktop), so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
