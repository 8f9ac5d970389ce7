using Xunit;

// The simulated threads run on worker threads; tests run one at a time so that one test's
// running threads don't slow another's waits.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
