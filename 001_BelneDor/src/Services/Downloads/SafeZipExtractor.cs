using System.IO.Compression;
using System.Security.Cryptography;

namespace BelneDor.Services.Downloads;

/// <summary>
/// Extracts a ZIP archive into a staging tree within the engine's entry, size and expansion
/// limits. Every entry must stay inside its target folder, and no entry may take a path already
/// claimed in the tree.
/// </summary>
internal sealed class SafeZipExtractor
{
    private readonly DownloadEngineOptions _options;
    private readonly bool _validateLocalTrustMark;
    private readonly bool _sharedArchiveFileAccess;

    /// <summary>
    /// validateLocalTrustMark requires the download's completion record ("{archive}.resume.json")
    /// beside the archive, naming its exact size and SHA-256. sharedArchiveFileAccess lets other
    /// readers open the archive while it is extracted; otherwise the extractor holds it alone.
    /// </summary>
    public SafeZipExtractor(DownloadEngineOptions options, bool validateLocalTrustMark = false, bool sharedArchiveFileAccess = false)
    {
        _options = options;
        _validateLocalTrustMark = validateLocalTrustMark;
        _sharedArchiveFileAccess = sharedArchiveFileAccess;
    }

    /// <summary>
    /// Checks every entry and returns the total uncompressed size, without writing anything.
    /// </summary>
    public long Inspect(string archivePath)
    {
        using var stream = OpenArchive(archivePath);
        ValidateTrustMark(archivePath, stream);
        using var archive = OpenZip(stream);
        return CheckEntries(archive, ".", new StagingPathClaims(disallowReservedNames: true));
    }

    /// <summary>
    /// Writes every entry under destinationRoot/targetRelativePath ("." is the root itself).
    /// Files are created new, never overwritten; progress receives (bytes written, total bytes).
    /// </summary>
    public async Task ExtractAsync(
        string archivePath, string destinationRoot, string targetRelativePath, StagingPathClaims claims,
        CancellationToken cancellationToken, Action<long, long>? progress = null)
    {
        await using var stream = OpenArchive(archivePath);
        ValidateTrustMark(archivePath, stream);
        using var archive = OpenZip(stream);
        var total = CheckEntries(archive, targetRelativePath, claims);
        var root = LibraryPathPolicy.ValidateRoot(destinationRoot);
        var buffer = new byte[128 * 1024];
        long done = 0;
        try
        {
            foreach (var entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var path = LibraryPathPolicy.ResolveWithinRoot(root, Combine(targetRelativePath, entry.FullName.TrimEnd('/')));
                if (entry.FullName.EndsWith('/'))
                {
                    Directory.CreateDirectory(path);
                    LibraryPathPolicy.RejectExistingReparsePoints(path);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                LibraryPathPolicy.RejectExistingReparsePoints(Path.GetDirectoryName(path)!);
                await using var input = entry.Open();
                await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous);
                long written = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    // The declared size is a bound: an entry that inflates past it is refused
                    // before the extra bytes are written.
                    if (written > entry.Length - read) throw new DownloadEngineException("zip_entry_size_mismatch");
                    try { await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false); }
                    catch (IOException error) when (DownloadIoError.IsDiskFull(error))
                    { throw new DownloadEngineException("download_disk_full", false, error); }
                    written += read;
                    done += read;
                    progress?.Invoke(done, total);
                }
                if (written != entry.Length) throw new DownloadEngineException("zip_entry_size_mismatch");
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (InvalidDataException error)
        {
            // A CRC or deflate error surfaces while reading.
            throw new DownloadEngineException("zip_archive_invalid", false, error);
        }
        finally { Array.Clear(buffer); }
    }

    private long CheckEntries(ZipArchive archive, string targetRelativePath, StagingPathClaims claims)
    {
        if (archive.Entries.Count > _options.MaximumZipEntries) throw new DownloadEngineException("zip_entry_limit_exceeded");
        long total = 0;
        foreach (var entry in archive.Entries)
        {
            if (entry.IsEncrypted) throw new DownloadEngineException("zip_entry_encrypted");
            var directory = entry.FullName.EndsWith('/');
            var path = Combine(targetRelativePath, directory ? entry.FullName[..^1] : entry.FullName);
            if (directory) claims.ClaimDirectory(path);
            else claims.ClaimFile(path);
            // For example, a 1 GiB entry stored in 1 MiB is refused at the default ratio of 200.
            if (entry.Length < 0 || entry.CompressedLength < 0 ||
                entry.Length > 0 && (entry.CompressedLength == 0 || entry.Length / entry.CompressedLength > _options.MaximumZipExpansionRatio))
                throw new DownloadEngineException("zip_expansion_ratio_exceeded");
            total += entry.Length;
            if (total > _options.MaximumExpandedBytes) throw new DownloadEngineException("zip_expanded_size_exceeded");
        }
        return total;
    }

    private static string Combine(string target, string entry) => target == "." ? entry : target + "/" + entry;

    private FileStream OpenArchive(string archivePath)
    {
        LibraryPathPolicy.RejectExistingReparsePoints(archivePath);
        return new FileStream(archivePath, FileMode.Open, FileAccess.Read,
            _sharedArchiveFileAccess ? FileShare.Read : FileShare.None, 128 * 1024, FileOptions.Asynchronous);
    }

    private static ZipArchive OpenZip(Stream stream)
    {
        try { return new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true); }
        catch (InvalidDataException error) { throw new DownloadEngineException("zip_archive_invalid", false, error); }
    }

    /// <summary>
    /// The completion record must describe one finished file of exactly this length whose SHA-256
    /// equals the archive's, so an archive changed in the cache after its download is refused.
    /// </summary>
    private void ValidateTrustMark(string archivePath, FileStream stream)
    {
        if (!_validateLocalTrustMark) return;
        var mark = archivePath + ".resume.json";
        DownloadCheckpoint? checkpoint = null;
        try
        {
            LibraryPathPolicy.RejectExistingReparsePoints(mark);
            if (File.Exists(mark) && new FileInfo(mark).Length <= 256 * 1024)
                checkpoint = System.Text.Json.JsonSerializer.Deserialize<DownloadCheckpoint>(File.ReadAllBytes(mark),
                    new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
        }
        catch (System.Text.Json.JsonException) { }
        if (checkpoint is not { Schema: 3, Segments.Count: 1 } || checkpoint.SizeBytes != stream.Length ||
            !checkpoint.Segments[0].IsComplete || checkpoint.Segments[0].Length != stream.Length)
            throw new DownloadEngineException("zip_trust_mark_invalid");
        stream.Position = 0;
        var hash = Convert.ToHexStringLower(SHA256.HashData(stream));
        stream.Position = 0;
        if (!string.Equals(hash, checkpoint.FileSha256, StringComparison.Ordinal)) throw new DownloadEngineException("zip_trust_mark_invalid");
    }
}
