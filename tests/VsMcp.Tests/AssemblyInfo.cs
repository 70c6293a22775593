// The extension's host is one per process (ThreadHelper's context is static) and the tests share the
// fixed ports 8765-8789 and 8764, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
