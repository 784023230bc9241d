using Xunit;

// Serilog's static logger and the DebugViewer pipe are process-wide: the start's tests set the one
// and the logging tests own the other, so test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
