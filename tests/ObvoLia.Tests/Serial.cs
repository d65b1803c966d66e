using Xunit;

// The jobs under test share process-wide settings (Paths, Account, Entitlement, the settings' environment
// variables), so the classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
