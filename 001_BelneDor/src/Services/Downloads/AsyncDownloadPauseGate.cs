/*
 * Pausing is held as a pending TaskCompletionSource. Pause creates it, Resume detaches and
 * completes it, and WaitAsync hands callers its task, or an already completed task when not
 * paused, so every waiter continues once Resume runs.
 */
namespace BelneDor.Services.Downloads;

/// <summary>
/// Cooperative pause primitive used by file workers.
/// </summary>
internal sealed class AsyncDownloadPauseGate
{
    private readonly object _sync = new();
    private TaskCompletionSource<bool>? _resume;

    public bool IsPaused
    {
        get
        {
            lock (_sync) return _resume is not null;
        }
    }

    public bool Pause()
    {
        lock (_sync)
        {
            if (_resume is not null)
                return false;

            // Asynchronous continuations keep awaiting workers from running inline on the thread
            // that calls Resume.
            _resume = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            return true;
        }
    }

    public bool Resume()
    {
        TaskCompletionSource<bool>? resume;
        lock (_sync)
        {
            resume = _resume;
            _resume = null;
        }

        // Returns false when there was no pause to end.
        return resume?.TrySetResult(true) == true;
    }

    public Task WaitAsync(CancellationToken cancellationToken)
    {
        Task waiter;
        lock (_sync) waiter = _resume?.Task ?? Task.CompletedTask;
        return waiter.WaitAsync(cancellationToken);
    }
}
