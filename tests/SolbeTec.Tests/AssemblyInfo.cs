// The program's managers are static (file system, preferences, macros, platform): tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
