// The interface language and the workspace text hook are process-wide: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
