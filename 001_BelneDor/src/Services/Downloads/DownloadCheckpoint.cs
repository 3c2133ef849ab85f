/*
 * Holds what is needed to resume one artifact download: identity hashes, size, server validators,
 * mode, per-segment progress and update time.
 */
using System.Text.Json.Serialization;

namespace BelneDor.Services.Downloads;

internal sealed record DownloadCheckpoint(
    int Schema,
    Guid ArtifactId,
    string SignedPayloadSha256,
    string FileName,
    string FileSha256,
    long SizeBytes,
    string StrongEntityTag,
    DateTimeOffset? LastModified,
    DownloadCheckpointMode Mode,
    IReadOnlyList<DownloadSegmentCheckpoint> Segments,
    DateTimeOffset UpdatedAt);
