/*
 * Saves download checkpoints as web-style JSON and checks them before a resume. Save writes the
 * record to a sibling ".new" file with write-through, flushes it, then moves it over the target,
 * so the target is replaced only by a fully written file. Delete removes both names.
 * HashRegionAsync digests a byte range of the partial file, and IsValid accepts a loaded
 * checkpoint only if it matches the expected artifact and its segments cover the file exactly.
 * Serialized bytes, read buffers and digests are zeroed after use.
 */
using System.Buffers;
namespace BelneDor.Services.Downloads;

internal sealed partial class DownloadCheckpointStore
{
    /// <summary>
    /// Save throws download_checkpoint_too_large above this size before touching any file, so an
    /// oversized record never replaces the current one.
    /// </summary>
    private const int MaximumCheckpointBytes = 256 * 1024;
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web);

    public void Save(string path, DownloadCheckpoint checkpoint)
    {
        var temporary = path + ".new";
        var payload = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(checkpoint, JsonOptions);
        if (payload.Length > MaximumCheckpointBytes)
        {
            throw new DownloadEngineException("download_checkpoint_too_large");
        }

        try
        {
            using (var stream = new FileStream(
                temporary,
                new FileStreamOptions
                {
                    Access = FileAccess.Write,
                    Mode = FileMode.Create,
                    Share = FileShare.None,
                    Options = FileOptions.WriteThrough,
                    BufferSize = 16 * 1024
                }))
            {
                stream.Write(payload);
                // Forces the bytes to the device before the move, so the rename does not expose
                // data still in OS buffers.
                stream.Flush(flushToDisk: true);
            }

            // Replaces the previous checkpoint in one step; if anything earlier throws, the
            // previous file is left as it was.
            File.Move(temporary, path, overwrite: true);
        }
        catch (IOException exception) when (DownloadIoError.IsDiskFull(exception))
        {
            throw new DownloadEngineException("download_disk_full", innerException: exception);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);
            // After a successful move the temporary no longer exists, so this does nothing; after
            // a failure it removes the leftover.
            TryDeleteTemporary(temporary);
        }
    }

    /// <summary>
    /// A failure deleting the checkpoint itself reaches the caller, while a leftover temporary is
    /// removed only on a best-effort basis.
    /// </summary>
    public void Delete(string path)
    {
        if (File.Exists(path))
        {
            PackageFileSafety.DeleteRegularFile(path);
        }

        TryDeleteTemporary(path + ".new");
    }

    /// <summary>
    /// Returns the lowercase hex SHA-256 of count bytes from start. For example, a count of 150,000
    /// requests 65,536, 65,536, then 18,928 bytes. A count of zero or less hashes nothing.
    /// </summary>
    public static async Task<string> HashRegionAsync(
        string path,
        long start,
        long count,
        CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            path,
            new FileStreamOptions
            {
                Access = FileAccess.Read,
                Mode = FileMode.Open,
                Share = FileShare.ReadWrite,
                Options = FileOptions.Asynchronous | FileOptions.RandomAccess,
                BufferSize = 64 * 1024
            });
        // Seeking past the verified region avoids rereading the entire file independently
        // in every part during resume startup. The same stream owns the sequential reads,
        // so no concurrent seek/read race is introduced.
        stream.Position = start;
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);

        var buffer = new byte[64 * 1024];
        try
        {
            var remaining = count;
            while (remaining > 0)
            {
                var requested = (int)Math.Min(buffer.Length, remaining);
                var read = await stream.ReadAsync(buffer.AsMemory(0, requested), cancellationToken).ConfigureAwait(false);
                // End of file before count bytes were read means the partial file is shorter than
                // the checkpoint claims.
                if (read == 0)
                {
                    throw new DownloadEngineException("download_checkpoint_data_missing");
                }
                hash.AppendData(buffer, 0, read);
                remaining -= read;
            }

            var digest = hash.GetHashAndReset();
            try
            {
                return Convert.ToHexString(digest).ToLowerInvariant();
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(digest);
            }
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(buffer);
        }
    }

    /// <summary>
    /// Requires schema 3, one to eight segments, ordinal matches on every expected identity value
    /// and a passing HasValidValidator before it checks the segment layout.
    /// </summary>
    private static bool IsValid(
        DownloadCheckpoint? checkpoint,
        Guid artifactId,
        string signedPayloadSha256,
        string fileName,
        string fileSha256,
        long sizeBytes)
    {
        if (checkpoint?.Schema is not 3 ||
            checkpoint.Segments is not { Count: >= 1 and <= 8 } ||
            checkpoint.ArtifactId != artifactId ||
            checkpoint.SizeBytes != sizeBytes ||
            !string.Equals(checkpoint.SignedPayloadSha256, signedPayloadSha256, StringComparison.Ordinal) ||
            !string.Equals(checkpoint.FileName, fileName, StringComparison.Ordinal) ||
            !string.Equals(checkpoint.FileSha256, fileSha256, StringComparison.Ordinal) ||
            !HasValidValidator(checkpoint))
        {
            return false;
        }

        long expected = 0;
        foreach (var segment in checkpoint.Segments)
        {
            // Each segment must start where the previous one ended, stay inside the file, have
            // completed bytes between zero and its length, and carry a 64-character hex hash in
            // either case. For example, with sizeBytes 100, ranges 0–49 and 50–99 pass, but 0–49
            // and 51–99 fail at the second start.
            if (segment.Start != expected ||
                segment.End < segment.Start ||
                segment.End >= sizeBytes ||
                segment.Completed < 0 ||
                segment.Completed > segment.Length ||
                segment.ChunkSha256.Length is not 64 ||
                !segment.ChunkSha256.All(Uri.IsHexDigit))
            {
                return false;
            }
            // End is inclusive, so the next segment must begin one byte later.
            expected = segment.End + 1;
        }
        // The last End must be sizeBytes - 1, and several segments are allowed only in Segmented
        // mode. A zero-byte file never validates, since no segment can satisfy End < 0.
        return expected == sizeBytes &&
            (checkpoint.Mode is DownloadCheckpointMode.Segmented || checkpoint.Segments.Count == 1);
    }

    /// <summary>
    /// Errors are swallowed so that, when called from Save's finally block, a cleanup failure
    /// cannot replace an exception already propagating or fail a save that has already been moved
    /// into place.
    /// </summary>
    private static void TryDeleteTemporary(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                PackageFileSafety.DeleteRegularFile(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or DownloadEngineException)
        {
            // Original checkpoint remains authoritative; temporary canonicalization can retry later.
        }
    }
}
