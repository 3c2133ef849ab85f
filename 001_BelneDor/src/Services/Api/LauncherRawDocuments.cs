/*
 * Holds one cached launcher snapshot as raw byte documents, plus schema, fetch time and whether it
 * belongs to a signed-in user. Validate rejects the snapshot if required documents are empty or
 * the combined size exceeds a cap, throwing on failure and returning the same instance on success.
 */
namespace BelneDor.Services.Api;

internal sealed record LauncherRawDocuments(
    int Schema,
    DateTimeOffset FetchedAt,
    bool Authenticated,
    string? UserPublicId,
    byte[] Capabilities,
    byte[] Dns,
    byte[] Games,
    byte[] GameServers,
    byte[] PublicDownloads,
    byte[] News,
    byte[] Community,
    byte[]? Me,
    byte[]? Sync,
    byte[]? AuthorizedDownloads,
    byte[]? Notifications,
    byte[]? FeatureFlags)
{
    /// <summary>
    /// 32 MiB (32 × 1024 × 1024), applied to the combined size of all documents.
    /// </summary>
    private const long MaximumSnapshotBytes = 33554432L;

    public LauncherRawDocuments Validate()
    {
        // Sync and AuthorizedDownloads are never required, even when authenticated.
        if (Schema != 1 ||
            FetchedAt == default ||
            Capabilities is not { Length: > 0 } ||
            Dns is not { Length: > 0 } ||
            Games is not { Length: > 0 } ||
            GameServers is not { Length: > 0 } ||
            PublicDownloads is not { Length: > 0 } ||
            News is not { Length: > 0 } ||
            Community is not { Length: > 0 } ||
            (Authenticated && (string.IsNullOrWhiteSpace(UserPublicId) ||
                Me is not { Length: > 0 } ||
                Notifications is not { Length: > 0 } ||
                FeatureFlags is not { Length: > 0 })))
            throw new LauncherApiException("bootstrap_cache_corrupt");
        // Lengths are widened to long before summing; e.g. two 20 MiB documents total 40 MiB and
        // fail.
        if (EnumerateDocuments().Sum(document => (long)document.Length) >
            MaximumSnapshotBytes)
            throw new LauncherApiException("bootstrap_cache_corrupt");
        return this;
    }

    /// <summary>
    /// Null optional documents are skipped, so only present ones count toward the size total.
    /// </summary>
    private IEnumerable<byte[]> EnumerateDocuments()
    {
        yield return Capabilities;
        yield return Dns;
        yield return Games;
        yield return GameServers;
        yield return PublicDownloads;
        yield return News;
        yield return Community;
        if (Me is not null) yield return Me;
        if (Sync is not null) yield return Sync;
        if (AuthorizedDownloads is not null) yield return AuthorizedDownloads;
        if (Notifications is not null) yield return Notifications;
        if (FeatureFlags is not null) yield return FeatureFlags;
    }
}
