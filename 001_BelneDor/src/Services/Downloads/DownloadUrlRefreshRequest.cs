/*
 * Carries an artifact's identity, hashes, size and possibly-null expired URI for obtaining a fresh
 * signed URL.
 */
namespace BelneDor.Services.Downloads;

public sealed record DownloadUrlRefreshRequest(
    Guid ArtifactId,
    string SignedPayloadSha256,
    string FileName,
    string FileSha256,
    long SizeBytes,
    Uri? ExpiredUri);
