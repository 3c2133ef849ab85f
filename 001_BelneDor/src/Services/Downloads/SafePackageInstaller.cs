using System.Text.Json;
using BelneDor.Core.Distribution;

namespace BelneDor.Services.Downloads;

/// <summary>
/// Installs a downloaded, verified package: its install steps run into a fresh staging folder
/// under the library, a receipt is written, and the staging folder then replaces the install
/// folder, the old one moved aside for rollback.
/// </summary>
public sealed class SafePackageInstaller
{
    private const string ReceiptFileName = ".psplay-install.json";
    private readonly IDiskSpaceProbe _diskSpace;
    private readonly DownloadEngineOptions _options;
    private readonly SafeZipExtractor _extractor;

    public SafePackageInstaller(IDiskSpaceProbe? diskSpace = null, DownloadEngineOptions? options = null)
    {
        _diskSpace = diskSpace ?? new DriveDiskSpaceProbe();
        _options = options ?? new DownloadEngineOptions();
        _options.Validate();
        _extractor = new SafeZipExtractor(_options);
    }

    public async Task<PackageInstallResult> InstallAsync(
        DownloadedPackage package, string libraryRoot, string installRelativePath,
        IProgress<PackageTransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(package);
        var manifest = package.Manifest;
        var root = LibraryPathPolicy.ValidateRoot(libraryRoot);
        Directory.CreateDirectory(root);
        LibraryPathPolicy.RejectExistingReparsePoints(root);
        var installPath = LibraryPathPolicy.ResolveWithinRoot(root, installRelativePath);
        if (File.Exists(installPath)) throw new DownloadEngineException("install_target_is_file");

        // Sizes come from the ZIP directories and the copied files, checked before any write.
        long required = 0;
        foreach (var step in manifest.InstallSteps)
        {
            if (step.Action == PackageInstallAction.ExtractZip) required = checked(required + _extractor.Inspect(Source(package, step)));
            else if (step.Action == PackageInstallAction.Copy) required = checked(required + new FileInfo(Source(package, step)).Length);
        }
        PackageFileSafety.EnsureAvailableSpace(_diskSpace, root, required, _options.DiskReserveBytes);

        var stagingPath = LibraryPathPolicy.ResolveWithinRoot(root, $".psplay-staging/{manifest.ArtifactId:N}/{Guid.NewGuid():N}");
        Directory.CreateDirectory(stagingPath);
        LibraryPathPolicy.RejectExistingReparsePoints(stagingPath);
        var activated = false;
        try
        {
            using var stagingLease = GamePackageStorage.AcquireStagingLease(stagingPath);
            var claims = new StagingPathClaims(disallowReservedNames: true);
            claims.ClaimFile(ReceiptFileName);
            claims.ClaimFile(".psplay-active");
            var registrations = new List<PortableRegistration>();
            long done = 0;
            foreach (var step in manifest.InstallSteps)
            {
                cancellationToken.ThrowIfCancellationRequested();
                switch (step.Action)
                {
                    case PackageInstallAction.ExtractZip:
                        var before = done;
                        await _extractor.ExtractAsync(Source(package, step), stagingPath, step.Target, claims, cancellationToken,
                            (written, _) => Report(progress, manifest, PackageTransferStage.Extracting, step.Source, done = before + written, required)).ConfigureAwait(false);
                        break;
                    case PackageInstallAction.Copy:
                        // A copy to "." keeps the file's own name at the install root.
                        var target = step.Target == "." ? step.Source.Split('/')[^1] : step.Target;
                        claims.ClaimFile(target);
                        var destination = LibraryPathPolicy.ResolveWithinRoot(stagingPath, target);
                        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                        LibraryPathPolicy.RejectExistingReparsePoints(Path.GetDirectoryName(destination)!);
                        await using (var input = new FileStream(Source(package, step), FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.Asynchronous))
                        await using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous))
                        {
                            await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
                            done += output.Length;
                        }
                        Report(progress, manifest, PackageTransferStage.Installing, step.Source, done, required);
                        break;
                    case PackageInstallAction.RegisterPortable:
                        // The executable must be one the earlier steps put into staging.
                        var executable = LibraryPathPolicy.ResolveWithinRoot(stagingPath, step.Source);
                        if (!File.Exists(executable)) throw new DownloadEngineException("game_executable_missing_after_install");
                        LibraryPathPolicy.RejectExistingReparsePoints(executable);
                        registrations.Add(new PortableRegistration(step.Source, step.Target));
                        break;
                    default:
                        throw new DownloadEngineException("unsupported_install_action");
                }
            }

            await WriteReceiptAsync(stagingPath, manifest, registrations, cancellationToken).ConfigureAwait(false);
            LibraryPathPolicy.RejectExistingReparsePoints(stagingPath);
            // The last cancellation point: once the swap starts it completes or rolls back.
            cancellationToken.ThrowIfCancellationRequested();
            stagingLease.Dispose();
            PackageFileSafety.DeleteRegularFile(Path.Combine(stagingPath, ".psplay-active"));
            Report(progress, manifest, PackageTransferStage.Activating, null, required, required);
            var rollback = OperatorTrustedZipInstaller.Activate(root, stagingPath, installPath, manifest.ArtifactId);
            activated = true;
            return new PackageInstallResult(manifest, root, installPath, rollback, registrations);
        }
        finally { if (!activated && Directory.Exists(stagingPath)) PackageFileSafety.DeleteTree(root, stagingPath); }
    }

    /// <summary>
    /// A step's source is always one of the package's downloaded, hash-checked files.
    /// </summary>
    private static string Source(DownloadedPackage package, PackageInstallStep step) =>
        package.Files.TryGetValue(step.Source, out var path) ? path : throw new DownloadEngineException("install_source_missing");

    /// <summary>
    /// The receipt ties the folder to its artifact and signed payload; GamePackageStorage reads
    /// these names when it cleans up rollback folders.
    /// </summary>
    private static async Task WriteReceiptAsync(string stagingPath, VerifiedDownloadManifest manifest,
        IReadOnlyList<PortableRegistration> registrations, CancellationToken cancellationToken)
    {
        var receiptPath = LibraryPathPolicy.ResolveWithinRoot(stagingPath, ReceiptFileName);
        await using var stream = new FileStream(receiptPath, new FileStreamOptions
        {
            Access = FileAccess.Write, Mode = FileMode.CreateNew, Share = FileShare.None,
            Options = FileOptions.Asynchronous | FileOptions.WriteThrough, BufferSize = 16 * 1024
        });
        await JsonSerializer.SerializeAsync(stream, new
        {
            receipt_schema = 1, artifact_id = manifest.ArtifactId, signed_payload_sha256 = manifest.SignedPayloadSha256,
            version = manifest.Version, installed_at = DateTimeOffset.UtcNow, portable_registrations = registrations
        }, cancellationToken: cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        stream.Flush(flushToDisk: true);
    }

    private static void Report(IProgress<PackageTransferProgress>? progress, VerifiedDownloadManifest manifest,
        PackageTransferStage stage, string? fileName, long done, long total) =>
        progress?.Report(new PackageTransferProgress(manifest.ArtifactId, stage, fileName!, done, total, done, total, 0));
}
