using Xunit;

// The tests share the console, the environment and Mono's registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
