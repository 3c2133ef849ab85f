/*
 * Describes a directly downloaded launcher release and the result of an update check, which
 * carries a release or is the shared None value.
 */
using BelneDor.Core.Distribution;

namespace BelneDor.Services.Api;

public sealed record DirectLauncherUpdateRelease(
    Guid Id,
    string Platform,
    string Channel,
    string Version,
    string MinimumSupportedVersion,
    bool ForceUpdate,
    Uri InstallerUri,
    long InstallerSizeBytes,
    string ReleaseNotesFa,
    string ReleaseNotesEn,
    DateTimeOffset PublishedAt) : ILauncherUpdateRelease
{
    /// <summary>
    /// Every release of this type reports itself as a direct community release.
    /// </summary>
    public bool IsDirectCommunityRelease => true;
}

public sealed record DirectLauncherUpdateCheckResult(
    bool UpdateAvailable,
    DirectLauncherUpdateRelease? Release)
{
    public static DirectLauncherUpdateCheckResult None { get; } = new(false, null);
}
