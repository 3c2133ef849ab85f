/*
 * Downloads operator-listed zip packages and installs them either as a whole game under a library
 * root or as an add-on inside an existing game directory. The deployment service checks package
 * kind and launcher compatibility, downloads through the downloader into a cache root, and then
 * passes the downloaded archive to the setup-based installer or to OperatorTrustedZipInstaller.
 * The installer checks the archive's size and the free disk space, then extracts into a fresh
 * staging folder under the target root. It moves the result into place with a directory move and
 * sets any previous directory aside as a rollback copy. A staging folder left behind by a failure
 * is deleted before the exception propagates.
 */
using BelneDor.Services.Games;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelneDor.Services.Downloads;

/// <summary>
/// Result of a game install. RollbackPath is null when no earlier install directory was replaced.
/// InstallGameAsync never sets ExternalInstallation, so it stays false on that path.
/// </summary>
public sealed record OperatorTrustedZipInstallResult(
    OperatorTrustedZipPackage Package,
    string LibraryRoot,
    string InstallPath,
    string? RollbackPath,
    string ExecutableRelativePath,
    bool ExternalInstallation = false);

/// <summary>
/// Result of an add-on install, built by OperatorTrustedAddonOverlay.ActivateAsync rather than in
/// this file.
/// </summary>
public sealed record OperatorTrustedZipAddonInstallResult(
    OperatorTrustedZipPackage Package,
    string GameInstallPath,
    string AddonPath,
    string? RollbackPath,
    string AddonTargetRelativePath);

public interface IOperatorTrustedZipDeployment
{
    Task<OperatorTrustedZipInstallResult> DeployAsync(
        OperatorTrustedZipPackage package,
        string cacheRoot,
        string libraryRoot,
        string installRelativePath,
        IProgress<PackageTransferProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<OperatorTrustedZipAddonInstallResult> DeployAddonAsync(
        OperatorTrustedZipPackage package,
        string cacheRoot,
        string gameInstallPath,
        IProgress<PackageTransferProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Default checks only the package's own validation against the host policy. The class below
    /// supplies its own public method with this signature, which also checks the minimum launcher
    /// version, and that method takes the place of this default.
    /// </summary>
    void ValidateForInstall(OperatorTrustedZipPackage package) =>
        package.Validate(new BriroBexQuickZipHostPolicy());

    /// <summary>
    /// Default for implementers that cannot patch a game: it always fails with a fixed error code.
    /// OperatorTrustedZipDeploymentService provides a real implementation.
    /// </summary>
    Task ApplyDayZUpdateAsync(string gameRoot, string cacheRoot, IProgress<PackageTransferProgress>? progress, CancellationToken token) =>
        throw new DownloadEngineException("dayz_update_download_unavailable");
}

public sealed class OperatorTrustedZipDeploymentService : IOperatorTrustedZipDeployment
{
    private readonly OperatorTrustedZipDownloader _downloader;
    private readonly OperatorTrustedZipInstaller _installer;
    private readonly string _currentLauncherVersion;
    /// <summary>
    /// Used instead of _installer whenever a game package's InstallMode is anything other than the
    /// exact string "portable_zip".
    /// </summary>
    private readonly InstallerGameDeployment _setupInstaller;

    public OperatorTrustedZipDeploymentService(OperatorTrustedZipDownloader downloader, string currentLauncherVersion)
        : this(downloader, new OperatorTrustedZipInstaller(), currentLauncherVersion)
    {
    }

    internal OperatorTrustedZipDeploymentService(
        OperatorTrustedZipDownloader downloader,
        OperatorTrustedZipInstaller installer,
        string currentLauncherVersion,
        InstallerGameDeployment? setupInstaller = null)
    {
        _downloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
        _installer = installer ?? throw new ArgumentNullException(nameof(installer));
        // The running launcher version is checked here, so a failing check stops construction and
        // an incompatible service is never created.
        LauncherCompatibilityPolicy.EnsureCompatible(currentLauncherVersion);
        _currentLauncherVersion = currentLauncherVersion;
        _setupInstaller = setupInstaller ?? new InstallerGameDeployment();
    }

    public async Task<OperatorTrustedZipInstallResult> DeployAsync(
        OperatorTrustedZipPackage package,
        string cacheRoot,
        string libraryRoot,
        string installRelativePath,
        IProgress<PackageTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Calls this class's ValidateForInstall, which runs the package validation and also
        // compares the package's minimum launcher version with the running one.
        ValidateForInstall(package);
        if (package.Kind != OperatorTrustedZipKind.Game)
        {
            throw new DownloadEngineException("operator_zip_game_required");
        }

        var downloaded = await _downloader.DownloadAsync(package, cacheRoot, progress, cancellationToken).ConfigureAwait(false);
        // The comparison is ordinal, so "Portable_Zip" or a null InstallMode both go to the setup
        // installer rather than the zip extractor.
        if (!string.Equals(package.InstallMode, "portable_zip", StringComparison.Ordinal))
        {
            return await _setupInstaller.InstallAsync(downloaded, libraryRoot, progress, cancellationToken).ConfigureAwait(false);
        }

        return await _installer.InstallGameAsync(
            downloaded,
            libraryRoot,
            installRelativePath,
            progress,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task ApplyDayZUpdateAsync(string gameRoot, string cacheRoot, IProgress<PackageTransferProgress>? progress, CancellationToken token)
    {
        // The mutation handle is held until the method returns, whether the patch succeeds or
        // throws. The using declaration releases it only after the catch block has run.
        using var mutation = DayZModMutationCoordinator.AcquireMutation(gameRoot);
        try
        {
            await new DayZ130PatchService(_downloader, cacheRoot).ApplyAsync(gameRoot, progress, token).ConfigureAwait(false);
        }
        catch (DayZModManagerException exception)
        {
            // Keeps the original error code but rethrows it as the download engine's exception
            // type, so callers of this service handle a single exception type.
            throw new DownloadEngineException(exception.Code, innerException: exception);
        }
    }

    public void ValidateForInstall(OperatorTrustedZipPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        package.Validate(new BriroBexQuickZipHostPolicy());
        LauncherCompatibilityPolicy.EnsureCompatible(
            _currentLauncherVersion,
            package.MinimumLauncherVersion);
    }

    public async Task<OperatorTrustedZipAddonInstallResult> DeployAddonAsync(
        OperatorTrustedZipPackage package,
        string cacheRoot,
        string gameInstallPath,
        IProgress<PackageTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Unlike DeployAsync, this path does not call package.Validate. It checks only the kind
        // and the launcher version before downloading.
        ArgumentNullException.ThrowIfNull(package);
        if (package.Kind != OperatorTrustedZipKind.GameAddon)
        {
            throw new DownloadEngineException("operator_zip_addon_required");
        }

        LauncherCompatibilityPolicy.EnsureCompatible(
            _currentLauncherVersion,
            package.MinimumLauncherVersion);
        var downloaded = await _downloader.DownloadAsync(package, cacheRoot, progress, cancellationToken).ConfigureAwait(false);
        return await _installer.InstallAddonAsync(downloaded, gameInstallPath, progress, cancellationToken)
            .ConfigureAwait(false);
    }
}

internal sealed class OperatorTrustedZipInstaller
{
    /// <summary>
    /// Written into the staging folder before activation, so it travels with the folder when it is
    /// moved into place.
    /// </summary>
    private const string ReceiptFileName = ".psplay-install.json";
    internal const string AddonReceiptFileName = ".psplay-addon.json";
    private readonly IDiskSpaceProbe _diskSpace;
    private readonly DownloadEngineOptions _options;
    private readonly SafeZipExtractor _extractor;
    public OperatorTrustedZipInstaller(IDiskSpaceProbe? diskSpace = null, DownloadEngineOptions? options = null)
    {
        _diskSpace = diskSpace ?? new DriveDiskSpaceProbe();
        _options = options ?? new DownloadEngineOptions();
        _options.Validate();
        // Options are validated before the extractor is built, so invalid options fail in the
        // constructor rather than during the first extraction.
        _extractor = new SafeZipExtractor(
            _options,
            validateLocalTrustMark: true,
            sharedArchiveFileAccess: true);
    }

    public async Task<OperatorTrustedZipInstallResult> InstallGameAsync(DownloadedOperatorTrustedZip downloaded, string libraryRoot,
        string installRelativePath, IProgress<PackageTransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(downloaded);
        var package = downloaded.Package;
        // Both the kind and a usable executable path are required up front, because the install is
        // rejected later if that executable is missing from the extracted tree.
        if (package.Kind != OperatorTrustedZipKind.Game || !QuickZipRelativePath.IsExecutable(package.ExecutableRelativePath))
        {
            throw new DownloadEngineException("operator_zip_game_required");
        }

        var root = LibraryPathPolicy.ValidateRoot(libraryRoot);
        Directory.CreateDirectory(root);
        LibraryPathPolicy.RejectExistingReparsePoints(root);
        // A plain file at the target path cannot be swapped aside by a directory move, so it is
        // rejected before any extraction work is done.
        var installPath = LibraryPathPolicy.ResolveWithinRoot(root, installRelativePath);
        if (File.Exists(installPath)) throw new DownloadEngineException("install_target_is_file");
        var archivePath = ValidateArchive(downloaded);
        var extractedBytes = _extractor.Inspect(archivePath);
        // Free space is compared with the uncompressed size the extractor reports plus the
        // configured reserve, before any staging folder exists.
        PackageFileSafety.EnsureAvailableSpace(_diskSpace, root, extractedBytes, _options.DiskReserveBytes);

        // The "N" format gives 32 hex digits without hyphens, for example
        // .psplay-staging/<artifact>/<attempt>. A new Guid per call keeps concurrent or repeated
        // attempts for the same artifact in separate folders.
        var stagingRelativePath = $".psplay-staging/{package.ArtifactId:N}/{Guid.NewGuid():N}";
        var stagingPath = LibraryPathPolicy.ResolveWithinRoot(root, stagingRelativePath);
        Directory.CreateDirectory(stagingPath);
        LibraryPathPolicy.RejectExistingReparsePoints(stagingPath);
        // Set only after Activate succeeds. At that point the staging folder has become the
        // install folder and must not be deleted.
        var activated = false;
        try
        {
            using var stagingLease = GamePackageStorage.AcquireStagingLease(stagingPath);
            // Sends an initial zero-progress report sized to the extracted total, so listeners see
            // the total before the first chunk arrives.
            progress?.Report(new PackageTransferProgress(package.ArtifactId, PackageTransferStage.Extracting,
                "payload.zip", 0, extractedBytes, 0, extractedBytes, 0));
            var claims = new StagingPathClaims(disallowReservedNames: true);
            // These names are claimed before extraction. The receipt is later created with
            // FileMode.CreateNew, which would throw if an archive entry had already produced a
            // file of that name.
            claims.ClaimFile(ReceiptFileName);
            claims.ClaimFile(".psplay-active");
            await _extractor.ExtractAsync(archivePath, stagingPath, ".", claims, cancellationToken,
                (done, total) => progress?.Report(new PackageTransferProgress(package.ArtifactId,
                    PackageTransferStage.Extracting, "payload.zip", done, total, done, total, 0))).ConfigureAwait(false);
            var executableRelativePath = package.ExecutableRelativePath;
            var executablePath = LibraryPathPolicy.ResolveWithinRoot(stagingPath, executableRelativePath);
            // The executable path from the package is resolved inside the staging tree, not the
            // final location, so a missing file fails before anything existing is touched.
            if (!File.Exists(executablePath)) throw new DownloadEngineException("game_executable_missing_after_install");
            LibraryPathPolicy.RejectExistingReparsePoints(executablePath);
            var executable = new FileInfo(executablePath);
            if ((executable.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new DownloadEngineException("reparse_point_rejected");
            await WriteReceiptAsync(stagingPath, package, executableRelativePath, cancellationToken).ConfigureAwait(false);
            LibraryPathPolicy.RejectExistingReparsePoints(stagingPath);
            // This is the last cancellation point. Once the lease is released and the move starts,
            // the install runs to completion or fails without being cancelled.
            cancellationToken.ThrowIfCancellationRequested();
            // Released explicitly, ahead of the using scope's end, so the lease no longer holds
            // the staging folder when its marker file is deleted and the folder is moved. The
            // later implicit dispose runs again on the same lease.
            stagingLease.Dispose();
            PackageFileSafety.DeleteRegularFile(Path.Combine(stagingPath, ".psplay-active"));
            Report(progress, package, PackageTransferStage.Activating, downloaded.SizeBytes);
            // Activate returns the path where the previous install was moved, or null. That folder
            // is handed to the caller and is not deleted here.
            var rollback = Activate(root, stagingPath, installPath, package.ArtifactId);
            activated = true;
            Report(progress, package, PackageTransferStage.Completed, downloaded.SizeBytes);
            return new OperatorTrustedZipInstallResult(package, root, installPath, rollback,
                executableRelativePath);
        }
        finally { if (!activated && Directory.Exists(stagingPath)) PackageFileSafety.DeleteTree(root, stagingPath); }
    }

    public async Task<OperatorTrustedZipAddonInstallResult> InstallAddonAsync(
        DownloadedOperatorTrustedZip downloaded, string gameInstallPath,
        IProgress<PackageTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(downloaded);
        var package = downloaded.Package;
        if (package.Kind != OperatorTrustedZipKind.GameAddon ||
            !QuickZipRelativePath.IsDirectory(package.AddonTargetRelativePath!))
        {
            throw new DownloadEngineException("operator_zip_addon_required");
        }
        var gameRoot = LibraryPathPolicy.ValidateRoot(gameInstallPath);
        if (!Directory.Exists(gameRoot)) throw new DownloadEngineException("game_install_missing");
        LibraryPathPolicy.RejectExistingReparsePoints(gameRoot);
        var archivePath = ValidateArchive(downloaded);
        var extractedBytes = _extractor.Inspect(archivePath);
        PackageFileSafety.EnsureAvailableSpace(_diskSpace, gameRoot, extractedBytes, _options.DiskReserveBytes);
        // Add-on staging lives under the game root rather than a library root, with the same
        // artifact-then-attempt folder layout as game staging.
        var stagingRelativePath = $".psplay-addon-staging/{package.ArtifactId:N}/{Guid.NewGuid():N}";
        var stagingPath = LibraryPathPolicy.ResolveWithinRoot(gameRoot, stagingRelativePath);
        Directory.CreateDirectory(stagingPath);
        LibraryPathPolicy.RejectExistingReparsePoints(stagingPath);
        try
        {
            progress?.Report(new PackageTransferProgress(package.ArtifactId, PackageTransferStage.Extracting,
                "payload.zip", 0, extractedBytes, 0, extractedBytes, 0));
            var claims = new StagingPathClaims(disallowReservedNames: true);
            await _extractor.ExtractAsync(archivePath, stagingPath, ".", claims, cancellationToken,
                (done, total) => progress?.Report(new PackageTransferProgress(package.ArtifactId,
                    PackageTransferStage.Extracting, "payload.zip", done, total, done, total, 0))).ConfigureAwait(false);
            // Only the last segment of the target path is expected in the archive. For
            // "mods/Example", the archive must unpack to a single top-level "Example" directory.
            var targetParts = package.AddonTargetRelativePath!.Split('/');
            var targetName = targetParts[^1];
            var addonPath = LibraryPathPolicy.ResolveWithinRoot(stagingPath, targetName);
            // The staged add-on must not already contain the add-on receipt name, which keeps that
            // name free for the overlay step.
            if (!Directory.Exists(addonPath) || File.Exists(Path.Combine(addonPath, AddonReceiptFileName)))
            {
                throw new DownloadEngineException("game_addon_root_missing");
            }
            // Counts every top-level file or folder in staging. An archive holding "Example/" plus
            // "readme.txt" yields two roots and is rejected as the wrong shape.
            var extractedRoots = Directory.EnumerateFileSystemEntries(stagingPath)
                .Select(Path.GetFileName)
                .OfType<string>()
                .Where(name => name.Length > 0)
                .ToArray();
            // The name match ignores case, so "example" satisfies a target of "Example". The
            // extracted folder name is used as it stands.
            if (extractedRoots.Length != 1 ||
                !string.Equals(extractedRoots[0], targetName, StringComparison.OrdinalIgnoreCase))
            {
                throw new DownloadEngineException("game_addon_archive_shape_invalid");
            }
            LibraryPathPolicy.RejectExistingReparsePoints(addonPath);
            return await OperatorTrustedAddonOverlay.ActivateAsync(gameRoot, addonPath, package, _diskSpace, _options,
                progress, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Always runs, on success too. Whatever ActivateAsync leaves under the staging folder
            // is removed once the overlay has finished or failed.
            if (Directory.Exists(stagingPath)) PackageFileSafety.DeleteTree(gameRoot, stagingPath);
        }
    }

    /// <summary>
    /// Returns the archive's full path only when the file exists at a fully qualified path, is not
    /// a reparse point, is at least one byte long, and matches the downloaded size. When the
    /// package also declares an expected size, it must match that too. With SizeBytes 1000, a
    /// 1000-byte file and an expected size of 999, the call fails with a size mismatch.
    /// </summary>
    private static string ValidateArchive(DownloadedOperatorTrustedZip downloaded)
    {
        if (downloaded.SizeBytes < 1 || string.IsNullOrWhiteSpace(downloaded.ArchivePath) ||
            !Path.IsPathFullyQualified(downloaded.ArchivePath) || !File.Exists(downloaded.ArchivePath))
        {
            throw new DownloadEngineException("operator_zip_archive_missing");
        }
        LibraryPathPolicy.RejectExistingReparsePoints(downloaded.ArchivePath);
        var archive = new FileInfo(downloaded.ArchivePath);
        if ((archive.Attributes & FileAttributes.ReparsePoint) != 0 || archive.Length != downloaded.SizeBytes ||
            (downloaded.Package.ExpectedSizeBytes is { } expectedSize && archive.Length != expectedSize))
            throw new DownloadEngineException("operator_zip_size_mismatch");
        return archive.FullName;
    }

    private static async Task WriteReceiptAsync(string stagingPath, OperatorTrustedZipPackage package,
        string executableRelativePath, CancellationToken cancellationToken)
    {
        var receiptPath = LibraryPathPolicy.ResolveWithinRoot(stagingPath, ReceiptFileName);
        // CreateNew with no sharing fails if the receipt already exists. WriteThrough, together
        // with the flushes below, is meant to get the receipt onto disk before the folder is moved
        // into place.
        await using var stream = new FileStream(receiptPath, new FileStreamOptions
        {
            Access = FileAccess.Write, Mode = FileMode.CreateNew, Share = FileShare.None,
            Options = FileOptions.Asynchronous | FileOptions.WriteThrough, BufferSize = 16 * 1024
        });
        // The anonymous type's member names become the JSON property names as written, so the
        // receipt keys use snake_case without serializer options.
        await JsonSerializer.SerializeAsync(stream, new {
            receipt_schema = 2, acquisition_channel = "operator_trusted",
            package_id = package.ArtifactId,
            version = package.Version, installed_at = DateTimeOffset.UtcNow,
            executable = executableRelativePath
        }, cancellationToken: cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Swaps a staged directory into installPath. An existing install is first moved to a unique
    /// folder under the root named with a UTC timestamp to the millisecond plus a Guid, and the
    /// staged folder is moved into its place. Both steps are renames, so the old install is kept
    /// whole for rollback.
    /// </summary>
    internal static string? Activate(string root, string stagingPath, string installPath, Guid artifactId)
    {
        var parent = Path.GetDirectoryName(installPath)!;
        Directory.CreateDirectory(parent);
        LibraryPathPolicy.RejectExistingReparsePoints(parent);
        string? rollbackPath = null;
        var movedOriginal = false;
        try
        {
            if (Directory.Exists(installPath))
            {
                LibraryPathPolicy.RejectExistingReparsePoints(installPath);
                rollbackPath = LibraryPathPolicy.ResolveWithinRoot(root, $".psplay-rollback/{artifactId:N}/" +
                    $"{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}");
                Directory.CreateDirectory(Path.GetDirectoryName(rollbackPath)!);
                LibraryPathPolicy.RejectExistingReparsePoints(Path.GetDirectoryName(rollbackPath)!);
                Directory.Move(installPath, rollbackPath);
                movedOriginal = true;
            }
            Directory.Move(stagingPath, installPath);
            return rollbackPath;
        }
        catch (Exception activationFailure)
        {
            try
            {
                // The restore runs only when the original was moved away and nothing now occupies
                // installPath. A half-finished second move therefore never overwrites the restored
                // copy.
                if (movedOriginal && rollbackPath is not null && !Directory.Exists(installPath) && Directory.Exists(rollbackPath))
                    Directory.Move(rollbackPath, installPath);
            }
            catch (Exception restoreFailure)
            {
                // When restoring also fails, both exceptions are kept in one AggregateException,
                // because the install location may now be empty.
                throw new DownloadEngineException("activation_restore_failed", innerException: new AggregateException(activationFailure, restoreFailure));
            }
            throw new DownloadEngineException("activation_failed", innerException: activationFailure);
        }
    }

    /// <summary>
    /// Same move-aside-then-rename swap as Activate, for an add-on folder. It does not create the
    /// target's parent directory, so that parent must already exist.
    /// </summary>
    internal static string? ActivateAddon(
        string gameRoot,
        string stagedAddonPath,
        string targetPath,
        Guid artifactId)
    {
        string? rollbackPath = null;
        var movedOriginal = false;
        try
        {
            if (Directory.Exists(targetPath))
            {
                LibraryPathPolicy.RejectExistingReparsePoints(targetPath);
                rollbackPath = LibraryPathPolicy.ResolveWithinRoot(
                    gameRoot,
                    $".psplay-addon-rollback/{artifactId:N}/{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}");
                Directory.CreateDirectory(Path.GetDirectoryName(rollbackPath)!);
                LibraryPathPolicy.RejectExistingReparsePoints(Path.GetDirectoryName(rollbackPath)!);
                Directory.Move(targetPath, rollbackPath);
                movedOriginal = true;
            }
            Directory.Move(stagedAddonPath, targetPath);
            return rollbackPath;
        }
        catch (Exception activationFailure)
        {
            try
            {
                // Moves the original add-on back only when it was actually moved aside and the
                // target slot is still empty.
                if (movedOriginal && rollbackPath is not null &&
                    !Directory.Exists(targetPath) && Directory.Exists(rollbackPath))
                {
                    Directory.Move(rollbackPath, targetPath);
                }
            }
            catch (Exception restoreFailure)
            {
                throw new DownloadEngineException(
                    "addon_activation_restore_failed",
                    innerException: new AggregateException(activationFailure, restoreFailure));
            }
            throw new DownloadEngineException("addon_activation_failed", innerException: activationFailure);
        }
    }

    /// <summary>
    /// Reports a stage as fully done by setting every byte count to the package size, with zero in
    /// the last field.
    /// </summary>
    private static void Report(IProgress<PackageTransferProgress>? progress,
        OperatorTrustedZipPackage package, PackageTransferStage stage, long size)
    {
        progress?.Report(new PackageTransferProgress(package.ArtifactId, stage, "payload.zip", size, size, size, size, 0));
    }
}
