using Xunit;

// The helpers keep process-wide state (registry keys in public statics, WMI caches, services), so
// test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
