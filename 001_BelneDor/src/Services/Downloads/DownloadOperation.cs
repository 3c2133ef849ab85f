/*
 * Holds a download's work id and a delegate that produces the task for its result.
 */
namespace BelneDor.Services.Downloads;

public sealed class DownloadOperation<T>
{
    private readonly Func<Task<T>> _completion;

    internal DownloadOperation(Guid workId, Func<Task<T>> completion)
    {
        WorkId = workId;
        _completion = completion;
    }

    public Guid WorkId { get; }

    /// <summary>
    /// Each read calls the delegate again, so nothing here caches the returned task.
    /// </summary>
    public Task<T> Completion => _completion();
}
