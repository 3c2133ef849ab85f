using BelneDor.Services.Downloads;

namespace BelneDor.Tests.Downloads;

public sealed class DownloadQueueTests
{
    [Fact]
    public async Task QueuedDownloadIsPausedResumedAndCancelled()
    {
        await using var queue = new AdvancedDownloadManager(new DownloadEngineOptions());
        var chunks = 0;
        var operation = queue.Enqueue(Guid.NewGuid(), "dayz.zip", new DownloadRequestOptions(), async (context, token) =>
        {
            // A transfer that moves one chunk at a time through the queue's pause gates.
            while (true)
            {
                await context.ThrottleAsync(1024, token);
                Interlocked.Increment(ref chunks);
                await Task.Delay(5, token);
            }
#pragma warning disable CS0162
            return 0;
#pragma warning restore CS0162
        }, CancellationToken.None);
        await WaitUntilAsync(() => Volatile.Read(ref chunks) > 0);

        Assert.True(queue.Pause(operation.WorkId));
        Assert.Equal(DownloadQueueState.Paused, State(queue, operation.WorkId));
        await Task.Delay(50);
        var paused = Volatile.Read(ref chunks);
        await Task.Delay(150);
        Assert.Equal(paused, Volatile.Read(ref chunks));

        Assert.True(queue.Resume(operation.WorkId));
        await WaitUntilAsync(() => Volatile.Read(ref chunks) > paused);
        Assert.Equal(DownloadQueueState.Running, State(queue, operation.WorkId));

        Assert.True(queue.Cancel(operation.WorkId));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => operation.Completion);
        await WaitUntilAsync(() => State(queue, operation.WorkId) == DownloadQueueState.Cancelled && queue.Dismiss(operation.WorkId));
        Assert.Empty(queue.GetSnapshot());
    }

    private static DownloadQueueState State(AdvancedDownloadManager queue, Guid workId) =>
        queue.GetSnapshot().Single(item => item.WorkId == workId).State;

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 10)
        {
            Assert.True(waited < 5000, "The queue did not reach the expected state.");
            await Task.Delay(10);
        }
    }
}
