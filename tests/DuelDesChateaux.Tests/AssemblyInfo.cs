// The engine stand-in's state is global: test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
