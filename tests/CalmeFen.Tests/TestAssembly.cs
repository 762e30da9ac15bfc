// The program keeps its data, settings and crash log in per-user folders that several tests point
// at a temporary home through the environment: tests run one at a time so they never share one.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
