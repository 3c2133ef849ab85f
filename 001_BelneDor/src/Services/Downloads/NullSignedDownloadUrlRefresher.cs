/*
 * Refresher that never yields a new URL: it throws if cancellation was requested, otherwise
 * completes at once with null, through a single shared instance.
 */
namespace BelneDor.Services.Downloads;

public sealed class NullSignedDownloadUrlRefresher : ISignedDownloadUrlRefresher
{
    public static NullSignedDownloadUrlRefresher Instance { get; } = new();

    private NullSignedDownloadUrlRefresher()
    {
    }

    public Task<Uri?> RefreshAsync(DownloadUrlRefreshRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<Uri?>(null);
    }
}
