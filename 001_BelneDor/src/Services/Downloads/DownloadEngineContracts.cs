/*
 * Holds the download engine's tunable limits with their range check, the default disk-space probe
 * and retry back-off, the result types handed back after a download or install, and the cache and
 * staging cleanup that runs after a game package has been committed. GamePackageStorage resolves
 * the library root and its cache folder, then deletes completed archives, partial downloads, stale
 * staging folders and rollback copies, totalling the bytes it frees. Cleanup is best-effort: each
 * listed I/O, access, engine or parse exception is caught and the bytes counted up to that point
 * are still returned.
 */
using BelneDor.Core.Distribution;
using BelneDor.Services.Games;

namespace BelneDor.Services.Downloads;

/// <summary>
/// Options are init-only, so a configured instance cannot change after construction; Validate must
/// run before the engine relies on any value.
/// </summary>
public sealed class DownloadEngineOptions
{
    public int MaximumAttemptsPerMirror { get; init; } = 8;
    public int MaximumRedirects { get; init; } = 5;
    public int BufferSize { get; init; } = 128 * 1024;
    public long DiskReserveBytes { get; init; } = 256L * 1024 * 1024;
    public int MaximumZipEntries { get; init; } = 25_000;
    public long MaximumExpandedBytes { get; init; } = 100L * 1024 * 1024 * 1024;
    public int MaximumZipExpansionRatio { get; init; } = 200;
    public TimeSpan ResponseHeaderTimeout { get; init; } = TimeSpan.FromSeconds(90);
    public TimeSpan ReadIdleTimeout { get; init; } = TimeSpan.FromMinutes(2);
    public int MaximumConcurrentDownloads { get; init; } = 1;
    public int ConnectionsPerDownload { get; init; } = 4;
    public long MinimumSegmentSizeBytes { get; init; } = 8L * 1024 * 1024;
    public long CheckpointBatchBytes { get; init; } = 2L * 1024 * 1024;
    public TimeSpan CheckpointInterval { get; init; } = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Null means no global rate limit; a non-null value must be positive.
    /// </summary>
    public long? GlobalBytesPerSecond { get; init; }

    /// <summary>
    /// Checks every option against a fixed range in one expression and throws
    /// ArgumentOutOfRangeException naming the class, not the bad property. A null
    /// GlobalBytesPerSecond does not match the `&lt;= 0` pattern, so it passes.
    /// </summary>
    internal void Validate()
    {
        if (MaximumAttemptsPerMirror is < 1 or > 8 ||
            MaximumRedirects is < 0 or > 10 ||
            BufferSize is < 16384 or > 1048576 ||
            DiskReserveBytes < 0 ||
            MaximumZipEntries is < 1 or > 100000 ||
            MaximumExpandedBytes < 1 ||
            MaximumZipExpansionRatio is < 1 or > 1000 ||
            ResponseHeaderTimeout < TimeSpan.FromSeconds(1) || ResponseHeaderTimeout > TimeSpan.FromMinutes(10) ||
            ReadIdleTimeout < TimeSpan.FromSeconds(1) || ReadIdleTimeout > TimeSpan.FromMinutes(10) ||
            MaximumConcurrentDownloads is < 1 or > 8 || ConnectionsPerDownload is < 1 or > 8 ||
            MinimumSegmentSizeBytes is < 64L * 1024 or > 1024L * 1024 * 1024 ||
            CheckpointBatchBytes is < 64L * 1024 or > 64L * 1024 * 1024 ||
            CheckpointInterval < TimeSpan.FromMilliseconds(100) || CheckpointInterval > TimeSpan.FromMinutes(1) ||
            GlobalBytesPerSecond is <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(DownloadEngineOptions));
        }
    }
}

public sealed class DriveDiskSpaceProbe : IDiskSpaceProbe
{
    /// <summary>
    /// Reports free space for the volume that holds the path, so the path itself need not exist
    /// yet.
    /// </summary>
    public long GetAvailableBytes(string path)
    {
        // The path is made absolute first so a relative path resolves to the drive of the current
        // directory rather than yielding no root.
        string fullPath = Path.GetFullPath(path);
        string root = Path.GetPathRoot(fullPath) ??
            throw new DownloadEngineException("disk_root_unavailable");
        return new DriveInfo(root).AvailableFreeSpace;
    }
}

public sealed class ExponentialDownloadRetryDelay : IDownloadRetryDelay
{
    /// <summary>
    /// The back-off doubles from 250 ms and stops growing at the sixth attempt: attempt 1 waits 250
    /// ms, attempt 3 waits 1000 ms, and attempt 6 or higher waits 250 × 32 = 8000 ms. Attempts
    /// below 1 are clamped to 1, and cancellation ends the wait early.
    /// </summary>
    public Task DelayAsync(int attempt, CancellationToken cancellationToken)
    {
        int bounded = Math.Clamp(attempt, 1, 6);
        return Task.Delay(TimeSpan.FromMilliseconds(250 * (1 << (bounded - 1))), cancellationToken);
    }
}

/// <summary>
/// Internal constructors on these result types mean only this assembly can create them.
/// </summary>
public sealed class DownloadedPackage
{
    internal DownloadedPackage(
        VerifiedDownloadManifest manifest,
        string cacheDirectory,
        IReadOnlyDictionary<string, string> files)
    {
        Manifest = manifest;
        CacheDirectory = cacheDirectory;
        Files = files;
    }

    public VerifiedDownloadManifest Manifest { get; }
    public string CacheDirectory { get; }
    public IReadOnlyDictionary<string, string> Files { get; }
}

public sealed class DownloadedAppRelease
{
    internal DownloadedAppRelease(
        VerifiedAppRelease release,
        string cacheDirectory,
        string installerPath)
    {
        Release = release;
        CacheDirectory = cacheDirectory;
        InstallerPath = installerPath;
    }

    public VerifiedAppRelease Release { get; }
    public string CacheDirectory { get; }
    public string InstallerPath { get; }
}

public sealed record PortableRegistration(string Source, string Target);

public sealed class PackageInstallResult
{
    internal PackageInstallResult(
        VerifiedDownloadManifest manifest,
        string libraryRoot,
        string installPath,
        string? rollbackPath,
        IReadOnlyList<PortableRegistration> registrations)
    {
        Manifest = manifest;
        LibraryRoot = libraryRoot;
        InstallPath = installPath;
        RollbackPath = rollbackPath;
        Registrations = registrations;
    }

    public VerifiedDownloadManifest Manifest { get; }
    public string LibraryRoot { get; }
    public string InstallPath { get; }
    public string? RollbackPath { get; }
    public IReadOnlyList<PortableRegistration> Registrations { get; }
}

internal static class GamePackageStorage
{
    /// <summary>
    /// Rejects empty or relative paths. If the user picked a bare drive root such as `D:\`, it
    /// substitutes a fixed subfolder under that drive so packages never land directly in the drive
    /// root.
    /// </summary>
    internal static string NormalizeInstallRoot(string selectedPath)
    {
        if (string.IsNullOrWhiteSpace(selectedPath) ||
            !Path.IsPathFullyQualified(selectedPath))
        {
            throw new DownloadEngineException(
                "invalid_library_root");
        }

        string root = Path.GetFullPath(selectedPath);
        string drive = Path.GetPathRoot(root)!;
        // Trailing separators are trimmed from both sides so `D:\` and `D:` compare equal,
        // ignoring case.
        if (string.Equals(
            root.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar),
            drive.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase))
        {
            root = Path.Combine(drive, "PS Play");
        }
        return LibraryPathPolicy.ValidateRoot(root);
    }

    /// <summary>
    /// The cache folder is always a fixed hidden child of the validated library root.
    /// </summary>
    internal static string CacheRoot(string installationRoot)
    {
        return LibraryPathPolicy.ResolveWithinRoot(
            LibraryPathPolicy.ValidateRoot(installationRoot),
            ".psplay-downloads");
    }

    /// <summary>
    /// Returns the number of bytes freed for one committed install. It removes the record's own
    /// archive from both the current and the legacy cache, then clears stale staging for that
    /// artifact. It applies extra removals tied to particular records, and finally deletes rollback
    /// copies whose install receipt shows they belong to this record, along with the archives those
    /// receipts name.
    /// </summary>
    internal static long CleanupCommitted(
        InstalledGameRecord record,
        string libraryRoot,
        string legacyCacheRoot)
    {
        string cacheRoot = CacheRoot(libraryRoot);
        long released =
            CleanupArchive(cacheRoot, record.ArtifactId, record.SignedPayloadSha256) +
            CleanupArchive(legacyCacheRoot, record.ArtifactId, record.SignedPayloadSha256);
        CleanupStaleStaging(libraryRoot, record.ArtifactId);
        // The retired-delta cleanup only touches the legacy cache and runs for every record with
        // this slug, not just one version.
        if (record.GameSlug == "dayz")
        {
            released += CleanupRetiredDayZDelta(legacyCacheRoot);
        }
        // When the record matches the exact version, artifact and executable checked in
        // IsFullDayZ130, the archive of one specific retired artifact is also dropped from both
        // caches.
        if (IsFullDayZ130(record))
        {
            Guid retiredFull =
                new("b396f7e9-6e2f-4f1b-aaa2-9898f0aa80f6");
            released += CleanupArchive(
                cacheRoot,
                retiredFull) + CleanupArchive(
                    legacyCacheRoot,
                    retiredFull);
        }
        string rollbackRoot = LibraryPathPolicy.ResolveWithinRoot(
            libraryRoot,
            ".psplay-rollback/" + record.ArtifactId.ToString("N"));
        // The catch after this try covers the whole scan, so the first listed exception ends it
        // and returns the bytes counted so far.
        try
        {
            LibraryPathPolicy.RejectExistingReparsePoints(rollbackRoot);
            if (!Directory.Exists(rollbackRoot))
            {
                return released;
            }
            // Enumeration is capped at 4096 entries so a huge folder cannot make the scan
            // unbounded.
            foreach (string directory in Directory
                .EnumerateDirectories(rollbackRoot).Take(4096))
            {
                LibraryPathPolicy.RejectExistingReparsePoints(directory);
                string name = Path.GetFileName(directory);
                // Rollback folders must be named as 17 ASCII digits, a hyphen, then a 32-character
                // N-format GUID: 17 + 1 + 32 = 50 characters. Names that do not match, and folders
                // whose receipt does not tie them to this record, are skipped.
                if (name.Length != 50 || name[17] != '-' ||
                    !name[..17].All(char.IsAsciiDigit) ||
                    !Guid.TryParseExact(name[18..], "N", out Guid oldArtifact) ||
                    !TryReadOwnedReceipt(
                        directory,
                        record,
                        out Guid releaseArtifact,
                        out string? releaseHash))
                {
                    continue;
                }
                // Size is measured before deletion, since the tree is gone afterwards.
                released += DirectoryBytes(directory);
                PackageFileSafety.DeleteTree(libraryRoot, directory);
                // The archives for the artifact and hash read from the receipt are removed as
                // well, so the old release's cache goes with its rollback copy.
                released += CleanupArchive(
                    cacheRoot,
                    releaseArtifact,
                    releaseHash) + CleanupArchive(
                        legacyCacheRoot,
                        releaseArtifact,
                        releaseHash);
            }
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or
                DownloadEngineException or System.Text.Json.JsonException or
                InvalidOperationException or FormatException)
        {
        }
        return released;
    }

    /// <summary>
    /// Removes leftovers of one fixed retired artifact from the legacy cache only. It deletes its
    /// archive files and any folder whose name is an 8-character prefix plus a 32-character
    /// N-format GUID (8 + 32 = 40). It also removes the zip partial and resume files under the
    /// artifact's folder.
    /// </summary>
    private static long CleanupRetiredDayZDelta(string legacyCacheRoot)
    {
        Guid artifact = Guid.ParseExact(
            "b32413ee4740427fbf242201a43c1300",
            "N");
        long released = CleanupArchive(legacyCacheRoot, artifact);
        try
        {
            LibraryPathPolicy.RejectExistingReparsePoints(legacyCacheRoot);
            if (!Directory.Exists(legacyCacheRoot))
            {
                return released;
            }
            foreach (string directory in Directory.EnumerateDirectories(
                legacyCacheRoot,
                "dayz130-*").Take(4096))
            {
                string name = Path.GetFileName(directory);
                // Name length and the GUID tail are both checked, so a folder that matches the
                // wildcard but has extra or malformed text is left alone.
                if (name.Length != 40 || !Guid.TryParseExact(
                    name[8..],
                    "N",
                    out _))
                {
                    continue;
                }
                LibraryPathPolicy.RejectExistingReparsePoints(directory);
                released += DirectoryBytes(directory);
                PackageFileSafety.DeleteTree(
                    legacyCacheRoot,
                    directory);
            }
            string partialRoot = LibraryPathPolicy.ResolveWithinRoot(
                legacyCacheRoot,
                artifact.ToString("N"));
            foreach (string fixedFile in new[]
            {
                "payload.zip.partial",
                "payload.zip.resume.json"
            })
            {
                string path = LibraryPathPolicy.ResolveWithinRoot(
                    partialRoot,
                    fixedFile);
                LibraryPathPolicy.RejectExistingReparsePoints(path);
                if (File.Exists(path))
                {
                    released += new FileInfo(path).Length;
                    PackageFileSafety.DeleteRegularFile(path);
                }
            }
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or
                DownloadEngineException)
        {
        }
        return released;
    }

    /// <summary>
    /// Removes one artifact from one cache and returns the bytes freed. It always asks
    /// OperatorTrustedZipCache.RemoveCompleted first, then removes the fixed zip and exe partial
    /// and resume files. Only when a hash is given does it also remove the artifact's materialized
    /// folder for that hash. Each stage has its own catch, so a failure in one stage does not stop
    /// the next.
    /// </summary>
    internal static long CleanupArchive(
        string cacheRoot,
        Guid artifactId,
        string? signedHash = null)
    {
        long released = OperatorTrustedZipCache
            .RemoveCompleted(cacheRoot, artifactId);
        try
        {
            string archiveRoot = LibraryPathPolicy.ResolveWithinRoot(
                cacheRoot,
                artifactId.ToString("N"));
            foreach (string fixedFile in new[]
            {
                "payload.zip.partial",
                "payload.exe.partial",
                "payload.zip.resume.json",
                "payload.exe.resume.json"
            })
            {
                string path = LibraryPathPolicy.ResolveWithinRoot(
                    archiveRoot,
                    fixedFile);
                LibraryPathPolicy.RejectExistingReparsePoints(path);
                if (File.Exists(path))
                {
                    released += new FileInfo(path).Length;
                    PackageFileSafety.DeleteRegularFile(path);
                }
            }
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or
                DownloadEngineException)
        {
        }
        // The hash must be exactly 64 hex characters, the length of a hex SHA-256, before it is
        // used as a path segment. This keeps it from carrying separators or `..` into the path.
        if (string.IsNullOrWhiteSpace(signedHash) ||
            signedHash.Length != 64 || !signedHash.All(Uri.IsHexDigit))
        {
            return released;
        }
        try
        {
            string rootPath = LibraryPathPolicy.ValidateRoot(cacheRoot);
            string materializedPath = LibraryPathPolicy.ResolveWithinRoot(
                rootPath,
                $"{artifactId:N}/{signedHash}");
            LibraryPathPolicy.RejectExistingReparsePoints(materializedPath);
            if (Directory.Exists(materializedPath))
            {
                released += DirectoryBytes(materializedPath);
                PackageFileSafety.DeleteTree(rootPath, materializedPath);
            }
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or
                DownloadEngineException)
        {
        }
        return released;
    }

    /// <summary>
    /// Deletes staging folders for one artifact that are named as N-format GUIDs, were last written
    /// more than a day ago, and whose lease file is not held open.
    /// </summary>
    internal static void CleanupStaleStaging(
        string libraryRoot,
        Guid artifactId)
    {
        try
        {
            string root = LibraryPathPolicy.ResolveWithinRoot(
                libraryRoot,
                ".psplay-staging/" + artifactId.ToString("N"));
            LibraryPathPolicy.RejectExistingReparsePoints(root);
            if (!Directory.Exists(root))
            {
                return;
            }
            foreach (string directory in Directory.EnumerateDirectories(root)
                .Take(4096))
            {
                // A per-folder try lets one locked or unreadable folder be skipped without ending
                // the loop.
                try
                {
                    if (!Guid.TryParseExact(
                        Path.GetFileName(directory),
                        "N",
                        out _))
                    {
                        continue;
                    }
                    LibraryPathPolicy.RejectExistingReparsePoints(directory);
                    DateTime lastWriteUtc =
                        Directory.GetLastWriteTimeUtc(directory);
                    // Folders written within the last 24 hours are kept, as an install may still
                    // be using them.
                    if (lastWriteUtc >= DateTime.UtcNow.AddDays(-1))
                    {
                        continue;
                    }
                    string lease = Path.Combine(
                        directory,
                        ".psplay-active");
                    LibraryPathPolicy.RejectExistingReparsePoints(lease);
                    // Opening the lease with FileShare.None fails with IOException while
                    // AcquireStagingLease's handle is still open. The catch then skips the folder,
                    // so a live staging area is never deleted. The probe handle is closed before
                    // DeleteTree runs.
                    if (File.Exists(lease))
                    {
                        using FileStream probe = new(
                            lease,
                            FileMode.Open,
                            FileAccess.ReadWrite,
                            FileShare.None);
                    }
                    PackageFileSafety.DeleteTree(libraryRoot, directory);
                }
                catch (Exception ex) when (
                    ex is IOException or UnauthorizedAccessException or
                        DownloadEngineException)
                {
                }
            }
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or
                DownloadEngineException)
        {
        }
    }

    /// <summary>
    /// The caller owns the returned stream and must keep it open for as long as the staging folder
    /// is in use. CreateNew throws if a lease file already exists in that folder.
    /// </summary>
    internal static FileStream AcquireStagingLease(string stagingPath)
    {
        return new FileStream(
            Path.Combine(stagingPath, ".psplay-active"),
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.Read);
    }

    /// <summary>
    /// Decides whether a rollback folder's receipt belongs to the installed record and, if it does,
    /// returns the receipt's artifact id. The size is limited to 2 to 65536 bytes before parsing.
    /// Malformed JSON or non-string values throw, and the exception is caught by CleanupCommitted's
    /// handler.
    /// </summary>
    private static bool TryReadOwnedReceipt(
        string directory,
        InstalledGameRecord installed,
        out Guid artifact,
        out string? hash)
    {
        artifact = default;
        hash = null;
        string receipt = LibraryPathPolicy.ResolveWithinRoot(
            directory,
            ".psplay-install.json");
        LibraryPathPolicy.RejectExistingReparsePoints(receipt);
        if (!File.Exists(receipt) || new FileInfo(receipt).Length is < 2 or > 65536)
        {
            return false;
        }
        using var document = System.Text.Json.JsonDocument.Parse(
            File.ReadAllBytes(receipt));
        var root = document.RootElement;
        if (!root.TryGetProperty("artifact_id", out var rawArtifact) ||
            !Guid.TryParse(rawArtifact.GetString(), out artifact))
        {
            return false;
        }
        // Receipts with an executable path are matched on that path alone, or on the
        // retired-artifact rule, and leave hash null. Without the hash, later archive cleanup
        // skips the materialized folder.
        if (root.TryGetProperty("executable_relative_path", out var executableElement))
        {
            return string.Equals(
                executableElement.GetString(),
                installed.ExecutableRelativePath,
                StringComparison.OrdinalIgnoreCase) ||
                IsRetiredDayZReceipt(
                    installed,
                    artifact,
                    executableElement.GetString());
        }
        // Receipts without an executable path must carry a hash and a registrations array. The
        // receipt counts as owned if any registration's Source equals the installed executable,
        // ignoring case.
        if (!root.TryGetProperty("signed_payload_sha256", out var rawHash) ||
            !root.TryGetProperty(
                "portable_registrations",
                out var registrations) ||
            registrations.ValueKind !=
                System.Text.Json.JsonValueKind.Array)
        {
            return false;
        }
        hash = rawHash.GetString();
        return registrations.EnumerateArray().Any(item =>
            item.TryGetProperty("Source", out var source) &&
            string.Equals(
                source.GetString(),
                installed.ExecutableRelativePath,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Accepts a receipt from one fixed retired artifact, with any of three historical executable
    /// paths, as owned by the matching full install.
    /// </summary>
    private static bool IsRetiredDayZReceipt(
        InstalledGameRecord installed,
        Guid oldArtifact,
        string? oldExecutable)
    {
        return IsFullDayZ130(installed) && oldArtifact == new Guid(
            "b396f7e9-6e2f-4f1b-aaa2-9898f0aa80f6") &&
            (string.Equals(
                oldExecutable,
                "DayZIR129N2/DayZ_x64.exe",
                StringComparison.OrdinalIgnoreCase) ||
            string.Equals(
                oldExecutable,
                "DayZ/DayZ_x64.exe",
                StringComparison.OrdinalIgnoreCase) ||
            string.Equals(
                oldExecutable,
                "DayZ_x64.exe",
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// All four fields must match exactly for the special cleanup to apply. A different version,
    /// artifact or executable path disables it.
    /// </summary>
    private static bool IsFullDayZ130(InstalledGameRecord installed)
    {
        return installed.GameSlug == "dayz" && installed.Version == "1.30.0" &&
            installed.ArtifactId == new Guid(
                "3a5d5963-c939-46d5-8444-291aca6e7130") &&
            string.Equals(
                installed.ExecutableRelativePath,
                "DayZIR130b2/DayZ_x64.exe",
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Recursively sums file lengths under a folder, calling RejectExistingReparsePoints on each
    /// entry before it is measured or descended into. An empty folder yields 0.
    /// </summary>
    private static long DirectoryBytes(string directory)
    {
        LibraryPathPolicy.RejectExistingReparsePoints(directory);
        long total = 0;
        foreach (string entry in Directory.EnumerateFileSystemEntries(directory))
        {
            LibraryPathPolicy.RejectExistingReparsePoints(entry);
            total += Directory.Exists(entry)
                ? DirectoryBytes(entry)
                : new FileInfo(entry).Length;
        }
        return total;
    }
}
