/*
 * Immutable records summarizing a launcher download's identity, access and trust state, and a
 * network access entitlement.
 */
using BelneDor.Core.Distribution;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Api;

/// <summary>
/// ArtifactKind defaults to GamePackage and OperatorTrustedPackage to null, so callers may omit
/// both.
/// </summary>
public sealed record LauncherDownloadSummary(
    Guid ArtifactId,
    string GameSlug,
    string DisplayNameFa,
    string DisplayNameEn,
    string Channel,
    string Version,
    LauncherDownloadAccess Access,
    LauncherDownloadTrustState TrustState,
    string? ErrorCode,
    VerifiedDownloadManifest? VerifiedManifest,
    LauncherDownloadArtifactKind ArtifactKind = LauncherDownloadArtifactKind.GamePackage,
    OperatorTrustedZipPackage? OperatorTrustedPackage = null);

/// <summary>
/// Nothing here links the four flags to each other.
/// </summary>
public sealed record LauncherNetworkAccessSummary(
    bool Known,
    bool Entitled,
    bool Usable,
    bool PurchaseRequired,
    string Reason);
