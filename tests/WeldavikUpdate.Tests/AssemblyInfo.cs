using Xunit;

// The updater keeps its state in statics (WeldavikApp, Web), so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
