using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Games;

/// <summary>
/// Content of one installed mod folder: file count, total bytes, the tree digest and each file's
/// stamp, so a later quick check can tell whether anything was touched since.
/// </summary>
internal sealed record DayZModContentDigest(
    int FileCount,
    long SizeBytes,
    string Sha256,
    IReadOnlyList<DayZModFileProof> Files);

/// <summary>
/// The "sha256-tree" digest of a mod folder: every regular file, by its path relative to the mod
/// root with '/' separators in ordinal order, contributes the line "path\nlength\nsha256\n"; the
/// digest is the lowercase SHA-256 of all lines in UTF-8. Links and over-limit trees are refused.
/// </summary>
internal sealed class DayZModContentHasher : IDayZModContentHasher
{
    internal const string Algorithm = "sha256-tree";

    public Task<DayZModContentDigest> ComputeAsync(string modRoot, int maximumFiles, long maximumBytes,
        CancellationToken cancellationToken) => Task.Run(() => Compute(modRoot, maximumFiles, maximumBytes, cancellationToken),
            cancellationToken);

    private static DayZModContentDigest Compute(string modRoot, int maximumFiles, long maximumBytes,
        CancellationToken token)
    {
        var root = LibraryPathPolicy.ValidateRoot(modRoot);
        if (!Directory.Exists(root)) throw new DayZModManagerException("game_server_mod_missing");
        LibraryPathPolicy.RejectExistingReparsePoints(root);
        var files = new List<string>();
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            {
                token.ThrowIfCancellationRequested();
                var attributes = File.GetAttributes(entry);
                if ((attributes & (FileAttributes.ReparsePoint | FileAttributes.Device)) != 0)
                    throw new DayZModManagerException("dayz_mod_unsafe");
                if ((attributes & FileAttributes.Directory) != 0) pending.Push(entry);
                else if (files.Count >= maximumFiles) throw new DayZModManagerException("dayz_mod_entry_limit_exceeded");
                else files.Add(Path.GetRelativePath(root, entry).Replace('\\', '/'));
            }
        }
        files.Sort(StringComparer.Ordinal);
        using var tree = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var proofs = new List<DayZModFileProof>(files.Count);
        var buffer = new byte[128 * 1024];
        long total = 0;
        foreach (var relative in files)
        {
            var path = LibraryPathPolicy.ResolveWithinRoot(root, relative);
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            total += stream.Length;
            if (total > maximumBytes) throw new DayZModManagerException("dayz_mod_entry_limit_exceeded");
            using var file = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long read = 0;
            int count;
            while ((count = stream.Read(buffer)) != 0)
            {
                token.ThrowIfCancellationRequested();
                read += count;
                file.AppendData(buffer, 0, count);
            }
            // A file that grew or shrank while it was read is not content anyone can vouch for.
            if (read != stream.Length) throw new DayZModManagerException("dayz_mod_unsafe");
            tree.AppendData(Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture,
                $"{relative}\n{read}\n{Convert.ToHexStringLower(file.GetHashAndReset())}\n")));
            proofs.Add(new DayZModFileProof(relative, read, File.GetLastWriteTimeUtc(path).Ticks));
        }
        return new DayZModContentDigest(files.Count, total, Convert.ToHexStringLower(tree.GetHashAndReset()),
            proofs.AsReadOnly());
    }

    /// <summary>
    /// The extended-length form of a full path for the Windows file API, so long game paths open
    /// the same file the checks ran on: "C:\x" becomes "\\?\C:\x" and "\\server\share" becomes
    /// "\\?\UNC\server\share". A path already in that form is kept.
    /// </summary>
    internal static string NativeReadPath(string path)
    {
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal)) return path;
        var full = Path.GetFullPath(path);
        return full.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + full[2..] : @"\\?\" + full;
    }
}
