using Xunit;

// SylelinConnection keeps a static connection: tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]
