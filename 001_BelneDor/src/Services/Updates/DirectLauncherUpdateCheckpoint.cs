using System;
using BelneDor.Core.Distribution;

namespace BelneDor.Services.Updates;

/// <summary>
/// Local version floor for the community channel: community builds older than
/// <see cref="MinimumVersion"/> are blocked, and a server-provided minimum can only raise it.
/// </summary>
internal static class CommunityDirectReleaseFloor
{
    internal const string MinimumVersion = "2.1.0-alpha.18";

    /// <summary>
    /// Only the exact (ordinal) channel name "community" is checked, so any other channel is never
    /// blocked. For example, "2.1.0-alpha.17" on that channel is below the floor and is blocked.
    /// </summary>
    internal static bool Blocks(LauncherBuildInfo build) =>
        string.Equals(build.Channel, "community", StringComparison.Ordinal) &&
        SemanticVersionComparer.Compare(build.Version, MinimumVersion) < 0;

    /// <summary>
    /// Returns the higher of the two values, so a server minimum below the floor cannot lower it.
    /// On a tie the server string is returned.
    /// </summary>
    internal static string StrongestMinimum(string serverMinimum) =>
        SemanticVersionComparer.Compare(serverMinimum, MinimumVersion) < 0
            ? MinimumVersion
            : serverMinimum;
}

public sealed record DirectLauncherUpdateCheckpoint(
    int Schema,
    Guid ReleaseId,
    string HighestVersion,
    string MinimumSupportedVersion,
    string? ForcedThroughVersion,
    string InstallerUrl,
    long InstallerSizeBytes,
    DateTimeOffset PublishedAt)
{
    /// <summary>
    /// True when the current version is below the minimum supported version, or below the
    /// forced-through version when one is set.
    /// </summary>
    public bool Blocks(string currentVersion) =>
        SemanticVersionComparer.Compare(currentVersion, MinimumSupportedVersion) < 0 ||
        (ForcedThroughVersion is not null &&
         SemanticVersionComparer.Compare(currentVersion, ForcedThroughVersion) < 0);
}

public sealed record DirectLauncherUpdateCheckpointRead(
    DirectLauncherUpdateCheckpoint? Checkpoint,
    bool IsCorrupt);
