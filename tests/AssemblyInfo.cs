using Xunit;

// The device stand-ins are process-wide (one clock, output files named by environment variables),
// so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
