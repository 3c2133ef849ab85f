/*
 * Defines what is recorded for a mod folder installed for a server, and a store that validates
 * manifests and finds, saves, lists and removes those records. List and Remove have default
 * bodies, so implementations may omit them.
 */
using BelneDor.Core.Distribution;

namespace BelneDor.Services.Games;

internal sealed record DayZModReceipt(
    Guid ServerId,
    string Folder,
    Guid ArtifactId,
    string Version,
    int ManifestRevision,
    int ContentFileCount,
    long ContentSizeBytes,
    string ContentSha256,
    DateTimeOffset InstalledAt,
    DayZModReceiptTrustMode TrustMode = DayZModReceiptTrustMode.Verified,
    string? OwnedInstallRoot = null,
    string? SourceFingerprint = null,
    string? ArchiveIdentity = null,
    IReadOnlyList<DayZModFileProof>? VerifiedFiles = null,
    string? VerifiedInstallRoot = null);

/// <summary>
/// Holds one file's relative path, length and last write time in UTC ticks.
/// </summary>
internal sealed record DayZModFileProof(string RelativePath, long Length, long LastWriteUtcTicks);

internal interface IDayZModReceiptStore
{
    void ValidateAndRecordManifest(VerifiedServerModSet manifest);
    DayZModReceipt? Find(Guid serverId, string folder);
    void Save(DayZModReceipt receipt);
    IReadOnlyList<DayZModReceipt> List() => Array.Empty<DayZModReceipt>();
    void Remove(Guid serverId, string folder) { }
}
