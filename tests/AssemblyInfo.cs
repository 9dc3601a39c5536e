using Xunit;

// The storage registers itself once per container builder through static state, as a program
// builds one container; the tests therefore build their containers one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
