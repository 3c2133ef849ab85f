/*
 * Keeps downloads from running at the same time across processes by holding a lock file open with
 * no sharing until Dispose. While that handle is open, any other Acquire on the same path fails.
 */
namespace BelneDor.Services.Downloads;

internal sealed class DownloadProcessLock : IDisposable
{
    private readonly FileStream _stream;

    private DownloadProcessLock(FileStream stream) => _stream = stream;

    public static DownloadProcessLock Acquire(string path)
    {
        try
        {
            // Reparse points are checked only when the file already exists, before it is opened.
            if (File.Exists(path))
            {
                LibraryPathPolicy.RejectExistingReparsePoints(path);
            }

            var stream = new FileStream(
                path,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                // Exclusive sharing is the durable cross-process single-flight guard.
                FileShare.None,
                bufferSize: 1,
                FileOptions.WriteThrough);
            return new DownloadProcessLock(stream);
        }
        catch (IOException exception) when (DownloadIoError.IsDiskFull(exception))
        {
            throw new DownloadEngineException(
                "download_disk_full",
                retryable: false,
                exception);
        }
        catch (IOException exception)
        {
            // Any other IO failure, including the sharing violation from a held lock, is reported
            // as download_already_active.
            throw new DownloadEngineException("download_already_active", innerException: exception);
        }
    }

    public void Dispose() => _stream.Dispose();
}
