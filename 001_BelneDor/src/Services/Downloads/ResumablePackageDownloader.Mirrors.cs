using BelneDor.Core.Distribution;

namespace BelneDor.Services.Downloads;

public sealed partial class ResumablePackageDownloader
{
    /// <summary>
    /// Tries each signed mirror in order. A retryable failure is retried on the same mirror after
    /// the retry delay, up to MaximumAttemptsPerMirror; a failure of the mirror itself moves on to
    /// the next one; anything else (disk, paths, cancellation) ends the download at once.
    /// </summary>
    private async Task DownloadFileWithMirrorsAsync(
        IVerifiedDownloadSet manifest, PackageFile file, string partialPath, long completedBytes, long totalBytes,
        IProgress<PackageTransferProgress>? progress, CancellationToken cancellationToken)
    {
        Exception? last = null;
        foreach (var mirror in file.Mirrors)
        {
            for (var attempt = 1; attempt <= _options.MaximumAttemptsPerMirror; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    await TransferOnceAsync(manifest, file, mirror, partialPath, completedBytes, totalBytes, attempt, progress, cancellationToken).ConfigureAwait(false);
                    return;
                }
                catch (Exception error) when (!cancellationToken.IsCancellationRequested && (
                    error is DownloadEngineException { Retryable: true } or HttpRequestException ||
                    error is IOException io && !DownloadIoError.IsDiskFull(io)))
                {
                    last = error;
                    if (attempt < _options.MaximumAttemptsPerMirror)
                        await _retryDelay.DelayAsync(attempt, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception error) when (CrashSafeVerifiedFileDownloader.IsMirrorFailure(error))
                {
                    last = error;
                    break;
                }
            }
        }
        // The queue shows the deepest code, so the last mirror's failure stays visible.
        throw new DownloadEngineException("download_mirrors_exhausted", false, last);
    }
}
