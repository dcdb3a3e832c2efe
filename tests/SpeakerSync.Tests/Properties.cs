// The audio tests share the device stand-in and run in real time, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
