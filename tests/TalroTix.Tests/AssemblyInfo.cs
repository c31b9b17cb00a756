// The program keeps its state in statics (data folder, config, licence): tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
