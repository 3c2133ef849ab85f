/*
 * Describes one file's transfer stage and byte counts alongside overall totals, with an optional
 * attempt and telemetry.
 */
namespace BelneDor.Services.Downloads;

public sealed record PackageTransferProgress(
    Guid ArtifactId,
    PackageTransferStage Stage,
    string FileName,
    long FileBytesTransferred,
    long FileSizeBytes,
    long TotalBytesTransferred,
    long TotalSizeBytes,
    int Attempt = 0,
    DownloadTransferTelemetry? Telemetry = null);
