// Tests that start the service share its fixed message-server names and preferred port: run them one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
