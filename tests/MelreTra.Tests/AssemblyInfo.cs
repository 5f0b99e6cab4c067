// The engine's schedulers are process-wide and owned by one thread, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
