using BelneDor.Core.Security;
using BelneDor.Services.Downloads;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace BelneDor.Services.Games;

/// <summary>Verifies the fixed DayZ 1.30 final files.</summary>
internal static class DayZ130Installation
{
    /// <summary>
    /// Second accepted steam_api64.dll. RuntimeFile picks between this and CriticalFiles[3] by file
    /// size alone, and the hash is checked afterwards.
    /// </summary>
    internal static readonly GuardProtectedFile CopiedRuntime = new(
        "steam_api64.dll",
        6_238_632L,
        "aa8c136b38c271ba6eac3c90671ebb000d006dc93f03491ce33c22a4bece4e65");
    /// <summary>
    /// Keyed by validated root, ignoring case. It holds at most 32 roots before it is emptied.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Inspection> Inspections =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Built once from the embedded manifest, keeping only client files. A missing resource raises
    /// InvalidDataException, which callers turn into false.
    /// </summary>
    private static readonly Lazy<GuardProtectedFile[]> Targets = new(() =>
    {
        using Stream stream = typeof(DayZ130Installation).Assembly.GetManifestResourceStream(
            "BelneDor.DayZ.Update130Manifest.json") ?? throw new InvalidDataException("dayz_update_manifest_invalid");
        using JsonDocument document = JsonDocument.Parse(stream);
        return document.RootElement.GetProperty("files").EnumerateArray()
            .Select(static file => new GuardProtectedFile(
                file.GetProperty("path").GetString()!,
                file.GetProperty("target_bytes").GetInt64(),
                file.GetProperty("target_sha256").GetString()!))
            .Where(static file => IsClientFile(file.Path))
            .ToArray();
    });

    /// <summary>
    /// The runtime entry is swapped into both lists, so whichever accepted runtime is present gets
    /// checked against its own size and hash.
    /// </summary>
    internal static bool IsCurrent(string root)
    {
        try
        {
            GuardProtectedFile runtime = RuntimeFile(root);
            return IsCurrent(
                root,
                WithRuntime(Targets.Value, runtime),
                WithRuntime(DayZ130PatchService.CriticalFiles, runtime),
                cache: true);
        }
        catch (Exception error) when (error is DownloadEngineException or IOException
            or InvalidDataException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// If the size matches neither runtime, CriticalFiles[3] is returned and the later size check
    /// fails.
    /// </summary>
    private static GuardProtectedFile RuntimeFile(string root)
    {
        string path = LibraryPathPolicy.ResolveWithinRoot(root, CopiedRuntime.Path,
            allowReparsePoint: false);
        LibraryPathPolicy.RejectExistingReparsePoints(path);
        // Relies on CriticalFiles[3] being the steam_api64.dll entry.
        return new FileInfo(path).Length == CopiedRuntime.SizeBytes
            ? CopiedRuntime
            : DayZ130PatchService.CriticalFiles[3];
    }

    /// <summary>
    /// Replaces every entry whose path equals the runtime path, ignoring case. All other entries
    /// keep their order.
    /// </summary>
    private static GuardProtectedFile[] WithRuntime(
        IReadOnlyList<GuardProtectedFile> files,
        GuardProtectedFile runtime) => files.Select(file =>
            file.Path.Equals(CopiedRuntime.Path, StringComparison.OrdinalIgnoreCase) ? runtime : file).ToArray();

    /// <summary>Runs the final-file inspection, optionally cached by file stamps.</summary>
    internal static bool IsCurrent(
        string root,
        IReadOnlyList<GuardProtectedFile> targets,
        IReadOnlyList<GuardProtectedFile> criticalFiles,
        bool cache = false)
    {
        try
        {
            string normalized = LibraryPathPolicy.ValidateRoot(root);
            LibraryPathPolicy.RejectExistingReparsePoints(normalized);
            // Throws when any target is missing, has the wrong size or is a directory, device or
            // reparse point. The catch below then returns false.
            FileStamp[] before = ReadStamps(normalized, targets);
            // A cache hit needs every target's path, size and last-write ticks to be equal. A
            // touched file forces a rehash.
            if (cache && Inspections.TryGetValue(normalized, out Inspection? cached) &&
                cached.Files.AsSpan().SequenceEqual(before))
                return cached.Ready;
            // Only the critical files are hashed here; the other targets are checked by size and
            // stamp only.
            bool ready = criticalFiles.All(file => DayZ130PatchService.Matches(normalized, file));
            if (cache)
            {
                // A simple bound: once 32 roots are cached, all entries are dropped rather than
                // one.
                if (Inspections.Count >= 32)
                    Inspections.Clear();
                // Stores the stamps read before hashing, so a file changed during hashing misses
                // the cache on the next call.
                Inspections[normalized] = new Inspection(before, ready);
            }
            return ready;
        }
        catch (Exception error) when (error is DownloadEngineException or IOException
            or InvalidDataException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or System.Security.SecurityException)
        {
            // Failures are never cached.
            return false;
        }
    }

    /// <summary>Full hash proof of the final files, cancellable between reads.</summary>
    internal static Task<bool> VerifyFullAsync(string root, CancellationToken token)
    {
        // Thrown before the try, so cancellation reaches the caller instead of becoming false.
        token.ThrowIfCancellationRequested();
        try
        {
            return VerifyFullAsync(root, WithRuntime(Targets.Value, RuntimeFile(root)), token);
        }
        catch (Exception error) when (error is DownloadEngineException or IOException
            or InvalidDataException or UnauthorizedAccessException or ArgumentException)
        {
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Runs on the thread pool. A token that is already cancelled yields a cancelled task.
    /// </summary>
    internal static Task<bool> VerifyFullAsync(
        string root,
        IReadOnlyList<GuardProtectedFile> targets,
        CancellationToken token) => Task.Run(() =>
    {
        token.ThrowIfCancellationRequested();
        try
        {
            string normalized = LibraryPathPolicy.ValidateRoot(root);
            // The result is discarded. This is a cheap existence and size pass that fails before
            // any file is hashed.
            ReadStamps(normalized, targets);
            foreach (GuardProtectedFile file in targets)
            {
                token.ThrowIfCancellationRequested();
                string path = LibraryPathPolicy.ResolveWithinRoot(
                    normalized, file.Path, allowReparsePoint: false);
                LibraryPathPolicy.RejectExistingReparsePoints(path);
                using FileStream stream = new(path, FileMode.Open,
                    FileAccess.Read, FileShare.Read);
                using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // With a 1 MiB buffer, a 25 MB executable is read in about 25 chunks, and
                // cancellation is checked after each one.
                byte[] buffer = new byte[1024 * 1024];
                int count;
                while ((count = stream.Read(buffer)) != 0)
                {
                    token.ThrowIfCancellationRequested();
                    hash.AppendData(buffer, 0, count);
                }
                // The first mismatch ends the scan and the remaining files are not read.
                if (!Convert.ToHexStringLower(hash.GetHashAndReset())
                    .Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) return false;
            }
            token.ThrowIfCancellationRequested();
            return true;
        }
        catch (Exception error) when (error is DownloadEngineException or IOException
            or InvalidDataException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or System.Security.SecurityException)
        {
            return false;
        }
    }, token);

    /// <summary>
    /// Paths use forward slashes. Anything under DeluxeEdition/ and the listed launcher, diagnostic
    /// and uninstaller files are skipped.
    /// </summary>
    internal static bool IsClientFile(string path) =>
        !path.StartsWith("DeluxeEdition/", StringComparison.OrdinalIgnoreCase) &&
        !new[] { "DayZDiag_x64.exe", "DayZLauncher.exe", "DayZLauncher.exe.config",
            "DayZUninstaller.exe", "steam_appid.txt" }.Contains(path, StringComparer.OrdinalIgnoreCase);

    private static FileStamp[] ReadStamps(
        string root,
        IReadOnlyList<GuardProtectedFile> targets)
    {
        // An empty list would otherwise pass trivially.
        if (targets.Count == 0) throw new InvalidDataException("dayz_update_manifest_invalid");
        FileStamp[] stamps = new FileStamp[targets.Count];
        for (int index = 0; index < targets.Count; index++)
        {
            GuardProtectedFile file = targets[index];
            string path = LibraryPathPolicy.ResolveWithinRoot(root, file.Path,
                allowReparsePoint: false);
            LibraryPathPolicy.RejectExistingReparsePoints(path);
            FileInfo info = new(path);
            if (!info.Exists || info.Length != file.SizeBytes ||
                (info.Attributes & (FileAttributes.Directory | FileAttributes.Device |
                    FileAttributes.ReparsePoint)) != 0)
                throw new InvalidDataException("dayz_update_verification_failed");
            // The size stored is the one already checked against the manifest.
            stamps[index] = new FileStamp(file.Path, info.Length, info.LastWriteTimeUtc.Ticks);
        }
        return stamps;
    }

    private sealed record FileStamp(string Path, long Bytes, long ModifiedUtcTicks);

    private sealed record Inspection(FileStamp[] Files, bool Ready);
}
