/*
 * Holds file safety helpers for package handling. One checks whether an existing file matches a
 * manifest entry, first by size and then by SHA-256. One checks free disk space against the
 * required bytes plus a reserve. Others delete files or directory trees while refusing reparse
 * points and paths outside an allowed root. Each failure is raised as DownloadEngineException with
 * a code string and a false flag.
 */
using System.IO;
using System.Security.Cryptography;

namespace BelneDor.Services.Downloads;

internal static class PackageFileSafety
{
    public static async Task<bool> MatchesAsync(string path, BelneDor.Core.Distribution.PackageFile file, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return false;
        LibraryPathPolicy.RejectExistingReparsePoints(path);
        var info = new FileInfo(path);
        // A size mismatch returns early, so a file that cannot match is never hashed.
        if (info.Length != file.SizeBytes) return false;
        await using var stream = new FileStream(path, new FileStreamOptions
        {
            Access = FileAccess.Read,
            Mode = FileMode.Open,
            Share = FileShare.Read,
            Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
            BufferSize = 128 * 1024
        });
        var computed = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        var expected = Convert.FromHexString(file.Sha256);
        // The comparison runs in fixed time, and both hash buffers are cleared in finally once it
        // returns. If the expected hex decodes to a different length, the result is false.
        try { return CryptographicOperations.FixedTimeEquals(computed, expected); }
        finally { Array.Clear(computed); Array.Clear(expected); }
    }

    public static void EnsureAvailableSpace(IDiskSpaceProbe diskSpace, string path, long requiredBytes, long reserveBytes)
    {
        long requirement;
        // A negative requiredBytes counts as zero: requiredBytes -5 with reserve 100 gives a
        // requirement of 100. The checked addition turns overflow into an exception instead of a
        // wrapped, too-small requirement.
        try { requirement = checked(Math.Max(0, requiredBytes) + reserveBytes); }
        catch (OverflowException exception) { throw new DownloadEngineException("disk_requirement_overflow", false, exception); }
        if (diskSpace.GetAvailableBytes(path) < requirement) throw new DownloadEngineException("insufficient_disk_space", false);
    }

    public static void DeleteRegularFile(string path)
    {
        if (!File.Exists(path)) return;
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new DownloadEngineException("reparse_point_rejected", false);
        File.Delete(path);
    }

    public static void DeleteTree(string allowedRoot, string target)
    {
        if (!Directory.Exists(target)) return;
        // Appending the separator keeps root "lib" from admitting a sibling such as "library". A
        // target equal to the root itself, once trimmed, lacks that separator and is rejected.
        var root = Path.GetFullPath(allowedRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new DownloadEngineException("delete_outside_root", false);
        DeleteTreeCore(full);
    }

    private static void DeleteTreeCore(string directory)
    {
        // A reparse-point directory is removed as an entry without enumerating it, so content
        // behind the link is left alone.
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) { Directory.Delete(directory); return; }
        foreach (var file in Directory.EnumerateFiles(directory))
        {
            var attributes = File.GetAttributes(file);
            // The read-only flag is cleared first because File.Delete fails on read-only files.
            if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
            File.Delete(file);
        }
        foreach (var child in Directory.EnumerateDirectories(directory)) DeleteTreeCore(child);
        Directory.Delete(directory);
    }
}
