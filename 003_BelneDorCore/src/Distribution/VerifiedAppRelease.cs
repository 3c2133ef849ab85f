namespace BelneDor.Core.Distribution;

/// <summary>Verified native launcher release. Mirrors are unable to alter its hash or signer.</summary>
public sealed class VerifiedAppRelease : IVerifiedDownloadSet, ILauncherUpdateRelease
{
    /// <summary>
    /// The constructor is internal, so releases are built only inside this assembly.
    /// </summary>
    internal VerifiedAppRelease(string schema, Guid id, string platform, string channel,
        string version, string minimumSupportedVersion, bool forceUpdate, int rolloutPercentage,
        string signingKeyId, PackageFile installer, string releaseNotesFa, string releaseNotesEn,
        DateTimeOffset publishedAt, string signedPayloadSha256)
    {
        Schema = schema; Id = id; Platform = platform; Channel = channel; Version = version;
        MinimumSupportedVersion = minimumSupportedVersion; ForceUpdate = forceUpdate;
        RolloutPercentage = rolloutPercentage; SigningKeyId = signingKeyId; Installer = installer;
        ReleaseNotesFa = releaseNotesFa; ReleaseNotesEn = releaseNotesEn;
        PublishedAt = publishedAt; SignedPayloadSha256 = signedPayloadSha256;
        // Files always holds exactly one entry, the installer.
        Files = new[] { installer };
    }

    public string Schema { get; }
    public Guid Id { get; }
    /// <summary>
    /// DistributionId, MinimumLauncherVersion and Mandatory are aliases that expose the same values
    /// through the implemented interfaces.
    /// </summary>
    public Guid DistributionId => Id;
    public string Platform { get; }
    public string Channel { get; }
    public string Version { get; }
    public string MinimumSupportedVersion { get; }
    public bool ForceUpdate { get; }
    public int RolloutPercentage { get; }
    public string SigningKeyId { get; }
    public string MinimumLauncherVersion => MinimumSupportedVersion;
    public bool Mandatory => ForceUpdate;
    public PackageFile Installer { get; }
    /// <summary>
    /// The first mirror is reported as the installer URI, so an installer needs at least one
    /// mirror.
    /// </summary>
    public Uri InstallerUri => Installer.Mirrors[0];
    public long InstallerSizeBytes => Installer.SizeBytes;
    public string ReleaseNotesFa { get; }
    public string ReleaseNotesEn { get; }
    public DateTimeOffset PublishedAt { get; }
    public string SignedPayloadSha256 { get; }
    /// <summary>Official manifest flows never treat direct/community releases as supported.</summary>
    public bool IsDirectCommunityRelease => false;
    /// <summary>Convenience view over the one installer-specific artifact.</summary>
    public IReadOnlyList<PackageFile> Files { get; }
}

/// <summary>UI-facing result; separates "already current" from a signed newer release.</summary>
public sealed record AppReleaseCheckResult(bool UpdateAvailable, VerifiedAppRelease Release);

/// <summary>Explicit-production-release errors; upstream core/api responses do not cross the UI boundary.</summary>
public sealed class AppReleaseManifestException(string code, string message) : Exception(message)
{ public string Code { get; } = code; }
