using Xunit;

// The add-in keeps its session in static state (Ribbon, Globals), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
