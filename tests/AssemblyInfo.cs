using Xunit;

// The tests share static caches, the broker and the stand-in server, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
