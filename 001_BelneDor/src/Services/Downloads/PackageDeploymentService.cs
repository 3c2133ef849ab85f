/*
 * Deploys a verified package in two stages: the resumable downloader fills the cache, and its
 * result goes to the installer under the library root. The launcher version is checked for
 * compatibility once at construction and again against each manifest's minimum version.
 */
namespace BelneDor.Services.Downloads;

public sealed class PackageDeploymentService : IGamePackageDeployment
{
    private readonly ResumablePackageDownloader _downloader;
    private readonly SafePackageInstaller _installer;
    private readonly string _currentLauncherVersion;

    public PackageDeploymentService(
        ResumablePackageDownloader downloader,
        SafePackageInstaller installer,
        string currentLauncherVersion)
    {
        LauncherCompatibilityPolicy.EnsureCompatible(currentLauncherVersion);
        _downloader = downloader;
        _installer = installer;
        _currentLauncherVersion = currentLauncherVersion;
    }

    public async Task<PackageInstallResult> DeployAsync(
        BelneDor.Core.Distribution.VerifiedDownloadManifest manifest,
        string cacheRoot,
        string libraryRoot,
        string installRelativePath,
        IProgress<PackageTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Runs before any download, so an incompatible manifest costs no network or disk work;
        // installation starts only after the download completes.
        LauncherCompatibilityPolicy.EnsureCompatible(_currentLauncherVersion, manifest.MinimumLauncherVersion);
        var downloaded = await _downloader.DownloadAsync(manifest, cacheRoot, progress, cancellationToken).ConfigureAwait(false);
        return await _installer.InstallAsync(downloaded, libraryRoot, installRelativePath, progress, cancellationToken).ConfigureAwait(false);
    }
}
