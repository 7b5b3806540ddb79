/*
 * Tests the single-queue dispatcher and the per-channel dispatcher using consumers that record
 * calls or stay busy. RecordingConsumer logs the channel, the worker thread's name and the first
 * message ID, signals a countdown, then waits on a gate, so a test can hold the worker inside a
 * call. BusyConsumer spins for 1.5 s so that Dispose happens while a call is still running.
 */
using CanLink.Services;

namespace CanLink.Tests;

public class ServiceTests
{
    private sealed class RecordingConsumer : ICanDataConsumer
    {
        public readonly List<string> Calls = [];
        public readonly CountdownEvent Delivered;
        public readonly ManualResetEventSlim Gate = new(true);

        public RecordingConsumer(int expected) => Delivered = new CountdownEvent(expected);

        public void ProcessCanDataChannel0(List<CanMessageModel> messages) => Record(0, messages);
        public void ProcessCanDataChannel1(List<CanMessageModel> messages) => Record(1, messages);

        private void Record(int channel, List<CanMessageModel> messages)
        {
            // The lock is needed because both channel workers can call Record at the same time.
            lock (Calls) Calls.Add($"{channel}:{Thread.CurrentThread.Name}:{messages[0].ID}");
            Delivered.Signal();
            // While Gate is reset, this call blocks the dispatcher's worker, so later batches stay
            // queued.
            Gate.Wait();
        }
    }

    private sealed class BusyConsumer : ICanDataConsumer
    {
        public readonly ManualResetEventSlim Started = new(), Finished = new();

        public void ProcessCanDataChannel0(List<CanMessageModel> messages)
        {
            Started.Set();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // The busy-wait keeps the worker thread occupied for the full 1500 ms.
            while (watch.ElapsedMilliseconds < 1500) { }
            Finished.Set();
        }

        public void ProcessCanDataChannel1(List<CanMessageModel> messages) { }
    }

    private static List<CanMessageModel> Batch(uint id, int count = 1) =>
        Enumerable.Range(0, count).Select(_ => CanMessageModel.Create(id, [1], 1)).ToList();

    [Fact]
    public void MultiChannelDispatcher_DeliversEachBatchToItsChannelMethodOnThatChannelsWorker()
    {
        using var dispatcher = new MultiChannelCanDataDispatcher();
        var consumer = new RecordingConsumer(2);
        dispatcher.AddConsumer(0, consumer);
        dispatcher.AddConsumer(1, consumer);

        Assert.True(dispatcher.TryEnqueue(Batch(0x10), 0));
        Assert.True(dispatcher.TryEnqueue(Batch(0x11), 1));

        Assert.True(consumer.Delivered.Wait(TimeSpan.FromSeconds(5)));
        // Order() sorts the calls because the two workers can finish in either order. The IDs 16
        // and 17 are 0x10 and 0x11 in decimal.
        Assert.Equal(["0:Channel0:16", "1:Channel1:17"], consumer.Calls.Order());
    }

    [Fact]
    public void CanDataDispatcher_CountsRefusedBatchesAsDropped()
    {
        var dispatcher = new CanDataDispatcher(capacity: 1);
        var consumer = new RecordingConsumer(1);
        consumer.Gate.Reset();
        dispatcher.AddConsumer(consumer);

        // With capacity 1, the worker takes batch 1 and blocks on the gate. Batch 2 then fills the
        // queue, so the three-message batch 3 is refused and DroppedMessages becomes 3.
        Assert.True(dispatcher.TryEnqueue(Batch(1), 0));
        Assert.True(consumer.Delivered.Wait(TimeSpan.FromSeconds(5)));
        Assert.True(dispatcher.TryEnqueue(Batch(2), 0));
        Assert.False(dispatcher.TryEnqueue(Batch(3, count: 3), 0));
        Assert.Equal(3, dispatcher.DroppedMessages);

        consumer.Gate.Set();
        dispatcher.Dispose();
        // After Dispose the enqueue is refused, and its two messages raise the dropped count to 5.
        Assert.False(dispatcher.TryEnqueue(Batch(4, count: 2), 0));
        Assert.Equal(5, dispatcher.DroppedMessages);
    }

    [Fact]
    public void CanDataDispatcher_DisposeDuringAConsumerCallLongerThanTheJoinTimeoutDoesNotBreakTheWorker()
    {
        var dispatcher = new CanDataDispatcher();
        var consumer = new BusyConsumer();
        dispatcher.AddConsumer(consumer);
        Assert.True(dispatcher.TryEnqueue(Batch(1), 0));
        Assert.True(consumer.Started.Wait(TimeSpan.FromSeconds(5)));

        dispatcher.Dispose();

        // The worker pulls from the queue again once the consumer returns.
        Assert.True(consumer.Finished.Wait(TimeSpan.FromSeconds(5)));
        Thread.Sleep(300);
    }
}
