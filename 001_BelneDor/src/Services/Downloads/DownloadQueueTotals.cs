/*
 * Immutable queue-wide aggregate of state counts, throughput, byte progress and an optional
 * remaining-time estimate.
 */
namespace BelneDor.Services.Downloads;

public sealed record DownloadQueueTotals(
    int Queued,
    int Running,
    int Paused,
    double CurrentBytesPerSecond,
    long BytesTransferred,
    long TotalBytes,
    TimeSpan? EstimatedRemaining);
