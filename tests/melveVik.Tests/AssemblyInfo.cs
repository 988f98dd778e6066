using Xunit;

// Several tests set process-wide state (server addresses, NLog's configuration), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
