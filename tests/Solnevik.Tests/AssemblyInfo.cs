using Xunit;

// The weight sessions, the agent and the programs under test block pool threads while they wait on sockets and
// processes; run one test at a time so that their timeouts measure the code, not a starved pool.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
