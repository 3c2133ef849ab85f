/*
 * Enums for download access, artifact kind, trust state and remote sync state; each uses its own
 * JSON converter rather than the default enum handling.
 */
using System.Text.Json.Serialization;
using BelneDor.Core.Distribution;

namespace BelneDor.Services.Api;

[JsonConverter(typeof(LauncherDownloadAccessJsonConverter))]
public enum LauncherDownloadAccess
{
    Public,
    MemberOrEntitled
}

/// <summary>
/// Numeric values are GamePackage 0, ServerMod 1 and GameAddon 2; BaseInstallation shares 0, so it
/// cannot be told apart from GamePackage once stored as a number.
/// </summary>
[JsonConverter(typeof(LauncherDownloadArtifactKindJsonConverter))]
public enum LauncherDownloadArtifactKind
{
    GamePackage,
    ServerMod,
    GameAddon,
    /// <summary>Same value as GamePackage.</summary>
    BaseInstallation = GamePackage
}

[JsonConverter(typeof(LauncherDownloadTrustStateJsonConverter))]
public enum LauncherDownloadTrustState
{
    Verified,
    OperatorTrusted,
    TrustAnchorUnavailable,
    InvalidManifest,
    Available,
    LocalFallback,
    NotRequired
}

/// <summary>
/// SignedOut is 0, so an unset LauncherRemoteState reads as SignedOut; the values follow declared
/// order up to Unavailable at 11.
/// </summary>
[JsonConverter(typeof(LauncherRemoteStateJsonConverter))]
public enum LauncherRemoteState
{
    SignedOut,
    Syncing,
    Fresh,
    ProfileRequired,
    Stale,
    Offline,
    Error,
    Ready,
    Empty,
    ActionRequired,
    Failed,
    Unavailable
}
