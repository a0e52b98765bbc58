using Xunit;

// One messenger and one settings object serve every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
