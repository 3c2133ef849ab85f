/*
 * Records an installed game's stored metadata and the outcome of inspecting an installation, with
 * readiness taken from the health value alone.
 */
namespace BelneDor.Services.Games;
/// <summary>
/// When not given, the record is verified, does not require Steam, and has no external or managed
/// library root.
/// </summary>
public sealed record InstalledGameRecord(
    int Schema,
    string GameSlug,
    Guid ArtifactId,
    string SignedPayloadSha256,
    string Version,
    string ExecutableRelativePath,
    DateTimeOffset InstalledAt,
    GamePackageTrustState TrustState = GamePackageTrustState.Verified,
    bool RequiresSteam = false,
    string? ExternalInstallDirectory = null,
    string? ManagedLibraryRoot = null);
public sealed record GameInstallationInspection(
    GameInstallHealth Health,
    InstalledGameRecord? Record,
    string? InstallPath,
    string? ExecutablePath,
    string? ErrorCode,
    bool CleanupPending = false)
{
    /// <summary>
    /// Only Ready counts, whatever ErrorCode or CleanupPending hold.
    /// </summary>
    public bool IsReady => Health == GameInstallHealth.Ready;
}
