using BelneDor.Core.Distribution;
using BelneDor.Core.Games;
using BelneDor.Services.Api;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Games;

public sealed partial class DayZModManager
{
    /// <summary>
    /// Installs the mods that are not ready, or every mod with repairAll, while the install is held
    /// against launches and other changes and the game is stopped. Each archive is extracted into
    /// staging, its content checked against the signed digest, then swapped in and recorded;
    /// managed mods the server no longer lists are removed. Returns a fresh inspection.
    /// </summary>
    public async Task<DayZModManagerSnapshot> InstallAsync(
        Guid serverId,
        ManagedGameLaunchDescriptor descriptor,
        IReadOnlyList<LauncherDownloadSummary> downloads,
        bool repairAll,
        IProgress<DayZModOperationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var installation = RequireInstallation();
        var catalog = await LoadCatalogAsync(serverId, descriptor, downloads, progress, cancellationToken).ConfigureAwait(false);
        using var mutation = DayZModMutationCoordinator.AcquireMutation(installation.InstallPath!);
        await _guard.ActivateAsync(serverId, installation.InstallPath!, cancellationToken).ConfigureAwait(false);
        if (_queue is null)
            return await InstallCatalogAsync(catalog, installation, downloads, repairAll, progress, cancellationToken).ConfigureAwait(false);
        return await _queue.ExecuteAsync(serverId, "DayZ · Online setup", new DownloadRequestOptions(DownloadPriority.Normal),
            async (context, token) =>
            {
                using var batch = context.BeginBatchPresentation();
                return await InstallCatalogAsync(catalog, installation, downloads, repairAll,
                    new DayZBatchQueueProgress(context, progress), token).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
    }

    private async Task<DayZModManagerSnapshot> InstallCatalogAsync(ModCatalog catalog,
        GameServerInstallationInspection installation, IReadOnlyList<LauncherDownloadSummary> downloads, bool repairAll,
        IProgress<DayZModOperationProgress>? progress, CancellationToken token)
    {
        var root = installation.InstallPath!;
        var before = await InspectCatalogAsync(catalog, installation, progress, token).ConfigureAwait(false);
        if (before.BuildErrorCode is { } buildError) throw new DayZModManagerException(buildError);
        RemoveRetired(catalog, root);
        var targets = before.Mods.Where(mod => repairAll || !mod.IsReady).ToArray();
        var totalBytes = targets.Sum(static mod => Math.Max(0, mod.Mod.ArchiveSizeBytes));
        long doneBytes = 0;
        for (var index = 0; index < targets.Length; index++)
        {
            token.ThrowIfCancellationRequested();
            var mod = targets[index].Mod;
            catalog.Packages.TryGetValue(mod.ArtifactId, out var package);
            var completed = index;
            var offset = doneBytes;
            var fileProgress = new Progress(value => progress?.Report(new DayZModOperationProgress(
                DayZModOperationStage.Downloading, mod.Slug, completed, targets.Length,
                offset + value.TotalBytesTransferred, totalBytes,
                totalBytes == 0 ? 0 : 100.0 * (offset + value.TotalBytesTransferred) / totalBytes)));
            if (!repairAll && package is not null && _identity is not null && targets[index].Health == DayZModHealth.Ready)
            {
                // Only the identity files are missing: they are written in place and nothing is
                // downloaded.
                progress?.Report(new DayZModOperationProgress(DayZModOperationStage.Installing, mod.Slug, completed,
                    targets.Length, offset, totalBytes, 0));
                _guard.EnsureGameStopped(root);
                var modRoot = DayZResourceLayout.ResolveModReadOnly(root, mod.Folder);
                await _identity.RepairAsync(package, root, modRoot, catalog.Descriptor.Mods, token).ConfigureAwait(false);
                Record(catalog, root, mod, await _hasher.ComputeAsync(modRoot, OperatorMaximumFiles,
                    OperatorMaximumBytes, token).ConfigureAwait(false));
            }
            else
            {
                await InstallModAsync(catalog, root, mod, package, downloads, fileProgress, progress, completed,
                    targets.Length, token).ConfigureAwait(false);
            }
            doneBytes += Math.Max(0, mod.ArchiveSizeBytes);
        }
        progress?.Report(new DayZModOperationProgress(DayZModOperationStage.Completed, null, targets.Length,
            targets.Length, doneBytes, totalBytes, 100));
        return await InspectCatalogAsync(catalog, installation, null, token).ConfigureAwait(false);
    }

    private async Task InstallModAsync(ModCatalog catalog, string root, ServerModEntry mod,
        OperatorTrustedZipPackage? package, IReadOnlyList<LauncherDownloadSummary> downloads,
        IProgress<PackageTransferProgress> fileProgress, IProgress<DayZModOperationProgress>? progress,
        int completed, int total, CancellationToken token)
    {
        void Stage(DayZModOperationStage stage) => progress?.Report(new DayZModOperationProgress(stage, mod.Slug,
            completed, total, 0, 0, total == 0 ? 0 : 100.0 * completed / total));
        var cacheRoot = DayZInstallationCleanup.CacheRoot(root);
        var archive = package is null
            ? await DownloadVerifiedAsync(mod, downloads, cacheRoot, fileProgress, token).ConfigureAwait(false)
            : (await (_operatorDownloader ?? throw new DayZModManagerException("mod_artifact_unavailable"))
                .DownloadAsync(package, cacheRoot, fileProgress, token).ConfigureAwait(false)).ArchivePath;
        Stage(DayZModOperationStage.Verifying);
        var extractor = new SafeZipExtractor(_options, validateLocalTrustMark: package is not null,
            sharedArchiveFileAccess: package is not null);
        PackageFileSafety.EnsureAvailableSpace(new DriveDiskSpaceProbe(), root, extractor.Inspect(archive), _options.DiskReserveBytes);
        var staging = LibraryPathPolicy.ResolveWithinRoot(root,
            $".psplay-mod-staging/{catalog.ServerId:N}/{mod.Slug}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(staging);
        try
        {
            Stage(DayZModOperationStage.Installing);
            await extractor.ExtractAsync(archive, staging, ".", new StagingPathClaims(disallowReservedNames: true), token)
                .ConfigureAwait(false);
            // The archive holds exactly the mod folder itself, for example "@CF/addons/cf.pbo".
            var entries = Directory.GetFileSystemEntries(staging);
            if (entries.Length != 1 || !Directory.Exists(entries[0]) ||
                !string.Equals(Path.GetFileName(entries[0]), mod.Folder, StringComparison.OrdinalIgnoreCase))
                throw new DayZModManagerException("mod_archive_shape_invalid");
            Stage(DayZModOperationStage.Verifying);
            var digest = package is null
                ? await _hasher.ComputeAsync(entries[0], mod.ContentFileCount, mod.ContentSizeBytes, token).ConfigureAwait(false)
                : await _hasher.ComputeAsync(entries[0], OperatorMaximumFiles, OperatorMaximumBytes, token).ConfigureAwait(false);
            if (package is null && !Matches(digest, mod)) throw new DayZModManagerException("mod_artifact_contract_mismatch");
            Stage(DayZModOperationStage.Activating);
            token.ThrowIfCancellationRequested();
            _guard.EnsureGameStopped(root);
            _activator.Activate(root, entries[0], catalog.ServerId, mod);
            var target = DayZResourceLayout.ResolveModReadOnly(root, mod.Folder);
            if (package is not null && _identity is not null)
            {
                // Identity files join the folder after the swap, so the recorded stamps are taken
                // from the finished folder.
                await _identity.RepairAsync(package, root, target, catalog.Descriptor.Mods, token).ConfigureAwait(false);
                digest = await _hasher.ComputeAsync(target, OperatorMaximumFiles, OperatorMaximumBytes, token).ConfigureAwait(false);
            }
            Record(catalog, root, mod, digest);
            DayZInstallationCleanup.CompletedMod(root, catalog.ServerId, mod.Slug);
        }
        finally
        {
            if (Directory.Exists(staging)) PackageFileSafety.DeleteTree(root, staging);
        }
    }

    private void Record(ModCatalog catalog, string root, ServerModEntry mod, DayZModContentDigest digest)
    {
        _receipts.Save(new DayZModReceipt(catalog.ServerId, mod.Folder, mod.ArtifactId, mod.Version,
            catalog.Manifest?.Revision ?? 0, digest.FileCount, digest.SizeBytes, digest.Sha256, DateTimeOffset.UtcNow,
            catalog.TrustMode == DayZModTrustMode.OperatorTrusted ? DayZModReceiptTrustMode.OperatorTrusted : DayZModReceiptTrustMode.Verified,
            OwnedInstallRoot: root, VerifiedFiles: digest.Files, VerifiedInstallRoot: root));
    }

    /// <summary>
    /// The archive must be the single file of a verified server-mod release whose artifact,
    /// version, channel, size and SHA-256 are the ones the signed mod set names.
    /// </summary>
    private async Task<string> DownloadVerifiedAsync(ServerModEntry mod, IReadOnlyList<LauncherDownloadSummary> downloads,
        string cacheRoot, IProgress<PackageTransferProgress> progress, CancellationToken token)
    {
        var download = downloads.FirstOrDefault(item => item.ArtifactKind == LauncherDownloadArtifactKind.ServerMod &&
                                                        item.ArtifactId == mod.ArtifactId);
        if (download is null || _downloader is null) throw new DayZModManagerException("mod_artifact_unavailable");
        if (download.TrustState != LauncherDownloadTrustState.Verified || download.ErrorCode is not null ||
            download.VerifiedManifest is not { } manifest)
            throw new DayZModManagerException("mod_artifact_untrusted");
        if (manifest.ArtifactId != mod.ArtifactId || manifest.ArtifactKind != PackageArtifactKind.ServerMod ||
            manifest.Version != mod.ArtifactVersion || manifest.Channel != mod.ArtifactChannel ||
            manifest.Files is not [var file] || file.SizeBytes != mod.ArchiveSizeBytes ||
            !string.Equals(file.Sha256, mod.ArchiveSha256, StringComparison.OrdinalIgnoreCase))
            throw new DayZModManagerException("mod_artifact_contract_mismatch");
        var downloaded = await _downloader.DownloadAsync(manifest, cacheRoot, progress, token).ConfigureAwait(false);
        return downloaded.Files[file.Name];
    }

    /// <summary>
    /// Managed mods of this server that its current set no longer lists are deleted from the
    /// install that owns them, and their receipts dropped.
    /// </summary>
    private void RemoveRetired(ModCatalog catalog, string root)
    {
        var folders = catalog.Mods.Select(static mod => mod.Folder).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var receipt in _receipts.List().Where(receipt =>
                     receipt.ServerId == catalog.ServerId && !folders.Contains(receipt.Folder)).ToArray())
        {
            if (string.Equals(receipt.OwnedInstallRoot, root, StringComparison.OrdinalIgnoreCase))
            {
                _guard.EnsureGameStopped(root);
                var path = DayZResourceLayout.ResolveModReadOnly(root, receipt.Folder);
                if (Directory.Exists(path)) PackageFileSafety.DeleteTree(root, path);
            }
            _receipts.Remove(receipt.ServerId, receipt.Folder);
        }
    }

    private sealed class Progress(Action<PackageTransferProgress> report) : IProgress<PackageTransferProgress>
    {
        public void Report(PackageTransferProgress value) => report(value);
    }
}
