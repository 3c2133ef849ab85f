/*
 * Request options and transfer telemetry records for package downloads; only the options carry a
 * check, run through Validate.
 */
namespace BelneDor.Services.Downloads;

public sealed record DownloadRequestOptions(
    DownloadPriority Priority = DownloadPriority.Normal,
    int? Connections = null,
    long? MaximumBytesPerSecond = null)
{
    /// <summary>
    /// Null Connections and null MaximumBytesPerSecond both pass. A set connection count must be 1
    /// to 8, and a set byte rate must be positive, so Connections = 9 or a rate of 0 throws.
    /// </summary>
    internal void Validate()
    {
        if (Connections is < 1 or > 8 || MaximumBytesPerSecond is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(DownloadRequestOptions));
        }
    }
}

public sealed record DownloadTransferTelemetry(
    int Connections,
    double CurrentBytesPerSecond,
    double PeakBytesPerSecond,
    double AverageBytesPerSecond,
    long BytesTransferred,
    long TotalBytes,
    TimeSpan? EstimatedRemaining,
    long DiskAvailableBytes,
    bool IsThrottled,
    PackageTransferStage Stage = PackageTransferStage.Downloading,
    double? OperationProgress = null,
    int CompletedParts = 0,
    int TotalParts = 0);
