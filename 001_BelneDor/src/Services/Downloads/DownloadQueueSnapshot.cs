/*
 * Immutable view of one download in the queue: its priority, state, position, telemetry and
 * message key, plus an optional failure code and retry flag.
 */
namespace BelneDor.Services.Downloads;

public sealed record DownloadQueueSnapshot(
    Guid WorkId,
    Guid ArtifactId,
    string FileName,
    DownloadPriority Priority,
    DownloadQueueState State,
    int QueuePosition,
    DownloadTransferTelemetry Telemetry,
    string UserMessageKey,
    string? FailureCode = null,
    bool CanRetry = false);
