// The service keeps its settings in one fixed file and listens on fixed ports, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
