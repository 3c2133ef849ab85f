/*
 * Downloads a launcher update and starts its installer, choosing the path by the release's runtime
 * type. DownloadAsync sends a DirectLauncherUpdateRelease to the direct community downloader and a
 * VerifiedAppRelease to the preparation service. Both cache under the local application data
 * folder, and the result is recorded in a DownloadedLauncherUpdate. LaunchInstallerAsync reads
 * that record back. Direct releases go to the direct handoff with their expected installer size.
 * Signed releases need the prepared receipt and go through the recovery manager when one was
 * given, otherwise straight to the handoff. After Dispose, both methods throw
 * ObjectDisposedException.
 */
using BelneDor.Core.Distribution;
using BelneDor.Services.Api;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Updates;

/// <summary>
/// Bridges the verified backend download contract to the Windows installer handoff.
/// </summary>
public sealed class LauncherUpdateCoordinator : IDisposable
{
    private readonly ResumablePackageDownloader _downloader;
    private readonly DirectCommunityInstallerDownloader _directDownloader;
    private readonly AppUpdatePreparationService _preparation;
    private readonly SecureInstallerHandoff _handoff;
    private readonly LauncherUpdateRecoveryManager? _recovery;
    private bool _disposed;

    public LauncherUpdateCoordinator(
        ResumablePackageDownloader downloader,
        LauncherBuildInfo build,
        SecureInstallerHandoff handoff,
        LauncherUpdateRecoveryManager? recovery = null,
        DirectCommunityInstallerDownloader? directDownloader = null)
    {
        _downloader = downloader;
        // The preparation service shares the same downloader and receives the running build's
        // version.
        _preparation = new AppUpdatePreparationService(downloader, build.Version);
        // This endpoint policy is built even when a direct downloader is passed in, but only the
        // default downloader uses it.
        var policy = new SafeEndpointPolicy(new DnsHostAddressResolver(), new DirectCommunityUpdateHostPolicy());
        _directDownloader = directDownloader ?? new DirectCommunityInstallerDownloader(policy);
        _handoff = handoff;
        _recovery = recovery;
    }

    public async Task<DownloadedLauncherUpdate> DownloadAsync(
        ILauncherUpdateRelease release,
        IProgress<PackageTransferProgress>? progress,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var cacheRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BriroBex", "PSPlay", "Updates");
        // Direct releases are matched first. Any release type matched by neither branch ends in a
        // non-retryable error.
        if (release is DirectLauncherUpdateRelease direct)
        {
            var artifact = await _directDownloader
                .DownloadAsync(direct, cacheRoot, progress, cancellationToken)
                .ConfigureAwait(false);
            return new DownloadedLauncherUpdate(release, artifact.CacheDirectory, artifact.InstallerPath, null);
        }

        if (release is VerifiedAppRelease signed)
        {
            var prepared = await _preparation
                .PrepareAsync(signed, cacheRoot, progress, cancellationToken)
                .ConfigureAwait(false);
            // Only the signed path keeps the prepared result, which LaunchInstallerAsync later
            // requires as SignedRelease.
            return new DownloadedLauncherUpdate(release, prepared.CacheDirectory, prepared.InstallerPath, prepared);
        }

        throw new DownloadEngineException("unsupported_launcher_update_release", retryable: false);
    }

    public Task<int> LaunchInstallerAsync(
        DownloadedLauncherUpdate downloaded,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (downloaded.Release is DirectLauncherUpdateRelease direct)
        {
            return _handoff.LaunchDirectCommunityAsync(
                downloaded.InstallerPath,
                direct.InstallerSizeBytes,
                cancellationToken);
        }

        // A non-direct record built without SignedRelease fails here with a non-retryable error
        // instead of launching.
        var signed = downloaded.SignedRelease
            ?? throw new DownloadEngineException("signed_update_receipt_missing", retryable: false);
        return _recovery is null
            ? _handoff.LaunchVerifiedAsync(signed, cancellationToken)
            : _recovery.PrepareAndLaunchAsync(signed, cancellationToken);
    }

    public void Dispose()
    {
        // Repeated calls return early, so each downloader is disposed once. The handoff and the
        // recovery manager are not disposed here.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _downloader.Dispose();
        _directDownloader.Dispose();
    }
}

public sealed record DownloadedLauncherUpdate(
    ILauncherUpdateRelease Release,
    string CacheDirectory,
    string InstallerPath,
    DownloadedAppRelease? SignedRelease);
