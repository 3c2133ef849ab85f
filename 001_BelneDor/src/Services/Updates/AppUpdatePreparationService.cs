using BelneDor.Core.Distribution;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Updates;

/// <summary>
/// Downloads and verifies a signed launcher release that is newer than the running version.
/// </summary>
public sealed class AppUpdatePreparationService(ResumablePackageDownloader downloader, string currentVersion)
{
    public Task<DownloadedAppRelease> PrepareAsync(
        VerifiedAppRelease release,
        string cacheRoot,
        IProgress<PackageTransferProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(release);
        // The current version is the floor: the running build or an older one is never prepared.
        if (SemanticVersionComparer.Compare(release.Version, currentVersion) <= 0)
        {
            throw new DownloadEngineException("update_release_not_newer");
        }

        return downloader.DownloadAppReleaseAsync(release, cacheRoot, progress, cancellationToken);
    }
}
