namespace Zalbevan.Tests.Core
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading;

    using global::EvteFen;
    using Xunit;

    public class CoreCollectionsAndQueuesTests
    {
        [Fact]
        public void NoCaseCollectionsFindKeysInAnyCase()
        {
            var plugins = new DictionaryNoCase<Int32> { ["Generic"] = 1 };
            Assert.True(plugins.ContainsKey("GENERIC"));
            Assert.Throws<ArgumentException>(() => plugins.Add("generic", 2));

            var devices = new ConcurrentDictionaryNoCase<String>();
            devices["Device-A"] = "a";
            Assert.Equal("a", devices["device-a"]);

            var names = new List<String> { "Home", "Default", "home" };
            Assert.Equal(2, names.RemoveNoCase("HOME"));
            Assert.True(names.ContainsNoCase("default"));
            Assert.Equal(-1, names.IndexOfNoCase("home"));
        }

        [Fact]
        public void QueuesProcessInOrderAndMergeWaitingItems()
        {
            var processed = new BlockingCollection<String>();
            using var gate = new ManualResetEventSlim();
            var queue = new BackgroundQueueUnique<String>(
                item =>
                {
                    gate.Wait();
                    processed.Add(item);
                },
                "test queue",
                (a, b) => a.EqualsNoCase(b));

            // Items waiting before the start are kept; a duplicate of a waiting item is dropped.
            queue.Enqueue("install A");
            queue.Enqueue("install B");
            queue.Enqueue("INSTALL A");
            queue.Enqueue("install C");
            Assert.Equal(1, queue.Remove(item => item == "install C"));
            queue.Start();
            gate.Set();
            Assert.True(processed.TryTake(out var first, 5000));
            Assert.True(processed.TryTake(out var second, 5000));
            Assert.Equal(new[] { "install A", "install B" }, new[] { first, second });
            Assert.False(processed.TryTake(out _, 200));
            queue.Stop();

            // The merge function sees the waiting items: an opposite request cancels the waiting one.
            var states = new BlockingCollection<Int32>();
            var merging = new BackgroundQueueEx<Int32>(states.Add, "merge queue");
            Func<List<Int32>, Int32, Boolean> cancelOpposite = (waiting, item) =>
            {
                if (waiting.Count > 0 && waiting[waiting.Count - 1] == -item)
                {
                    waiting.RemoveAt(waiting.Count - 1);
                    return false;
                }

                waiting.Add(item);
                return true;
            };
            merging.EnqueueEx(1, cancelOpposite);
            merging.EnqueueEx(-1, cancelOpposite);
            merging.EnqueueEx(2, cancelOpposite);
            merging.RemoveAndEnqueue(3, item => item == 2);
            merging.Start();
            Assert.True(states.TryTake(out var state, 5000));
            Assert.Equal(3, state);
            merging.Stop();
        }

        [Fact]
        public void AdjustmentUsedAsCommandKeepsTheAdjustmentName()
        {
            var adjustment = ActionString.ToString("Audio", "Volume", "Master");
            var command = ServiceHelpers.CreateAdjustmentAsCommandActionName(adjustment);

            Assert.True(ServiceStrings.IsAdjustmentAsCommand(command));
            Assert.True(ServiceStrings.IsAdjustmentAsCommand(new ActionString(command)));
            Assert.False(ServiceStrings.IsAdjustmentAsCommand(adjustment));
            Assert.True(ServiceStrings.TryGetAdjustmentAsCommandActionName(new ActionString(command), out var name));
            Assert.Equal(adjustment, name);

            var actionName = command;
            Assert.Equal(new ActionString(adjustment), ServiceStrings.ExtractAdjustmentAsCommand(new ActionString(command), ref actionName));
            Assert.Equal(adjustment, actionName);
            Assert.False(ServiceStrings.TryExtractAdjustmentAsCommand(ref actionName));
        }
    }
}
