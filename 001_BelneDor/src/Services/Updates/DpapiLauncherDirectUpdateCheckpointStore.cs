/*
 * Stores the direct-update checkpoint as JSON, protected with DpapiCurrentUserProtector, in a
 * single file. Load returns a read result whose second argument marks a file that exists but could
 * not be checked, read, sized, unprotected, parsed or validated. A missing file gives no
 * checkpoint and no flag. Save validates first, writes the ciphertext to a uniquely named
 * temporary file beside the target, then moves it over the target. Both paths use Validate, so a
 * checkpoint is returned or written only if it passes the same rules.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using BelneDor.Core.Distribution;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Updates;

public sealed class DpapiLauncherDirectUpdateCheckpointStore : ILauncherDirectUpdateCheckpointStore
{
    /// <summary>
    /// Size limit for the file Load reads: 64 * 1024 = 65,536 bytes. An empty file or a larger one
    /// is treated as unusable before any unprotect call.
    /// </summary>
    private const int MaximumProtectedBytes = 64 * 1024;
    private readonly string _path;

    public DpapiLauncherDirectUpdateCheckpointStore(string? path = null)
    {
        // With no path given, the file goes under the user's local application data folder. A
        // relative path supplied by the caller is rejected below, so _path is always fully
        // qualified.
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BriroBex", "PSPlay", "Update", "direct-policy.bin");
        if (!Path.IsPathFullyQualified(_path))
        {
            throw new ArgumentException("Direct update policy path must be absolute.", nameof(path));
        }
    }

    public DirectLauncherUpdateCheckpointRead Load()
    {
        // A missing file is the first-run case: no checkpoint, and false means the file is not
        // treated as damaged.
        if (!File.Exists(_path))
        {
            return new DirectLauncherUpdateCheckpointRead(null, false);
        }

        try
        {
            // Rejects a reparse point before reading. An exception here, as from every later step,
            // is caught below and reported as unreadable.
            LibraryPathPolicy.RejectExistingReparsePoints(_path);
            var protectedBytes = File.ReadAllBytes(_path);
            if (protectedBytes.Length is < 1 or > MaximumProtectedBytes)
            {
                throw new InvalidDataException();
            }

            var bytes = DpapiCurrentUserProtector.Unprotect(protectedBytes);
            try
            {
                // Deserialize can return null for a JSON null, and Validate rejects that together
                // with any schema or field failure.
                var checkpoint = JsonSerializer.Deserialize<DirectLauncherUpdateCheckpoint>(bytes);
                Validate(checkpoint);
                return new DirectLauncherUpdateCheckpointRead(checkpoint, false);
            }
            finally
            {
                // Wiping both buffers in finally clears the plaintext and the ciphertext whether
                // validation passed or threw.
                CryptographicOperations.ZeroMemory(bytes);
                CryptographicOperations.ZeroMemory(protectedBytes);
            }
        }
        catch
        {
            // Every failure, including I/O and unprotect errors, becomes (null, true). Callers
            // learn only that a file existed but was unusable, not the cause.
            return new DirectLauncherUpdateCheckpointRead(null, true);
        }
    }

    public void Save(DirectLauncherUpdateCheckpoint checkpoint)
    {
        // Validation happens before anything touches disk, so an invalid checkpoint throws
        // InvalidDataException and leaves the existing file as it was.
        Validate(checkpoint);
        var directory = Path.GetDirectoryName(_path)!;
        Directory.CreateDirectory(directory);
        // The directory is checked after CreateDirectory so that it exists. The target file is
        // checked only if it already exists.
        LibraryPathPolicy.RejectExistingReparsePoints(directory);
        if (File.Exists(_path))
        {
            LibraryPathPolicy.RejectExistingReparsePoints(_path);
        }

        var bytes = JsonSerializer.SerializeToUtf8Bytes(checkpoint);
        var ciphertext = DpapiCurrentUserProtector.Protect(bytes, "PS Play direct update policy v1");
        // A new GUID in "N" format (32 hex digits) makes the temporary name unique.
        // FileMode.CreateNew throws rather than reuse an existing file.
        var temporaryPath = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var output = new FileStream(
                       temporaryPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       bufferSize: 16 * 1024,
                       FileOptions.WriteThrough))
            {
                output.Write(ciphertext);
                // WriteThrough together with Flush(flushToDisk: true) pushes the bytes to storage
                // before the move. The using block closes the handle so File.Move can replace the
                // target.
                output.Flush(flushToDisk: true);
            }

            File.Move(temporaryPath, _path, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
            CryptographicOperations.ZeroMemory(ciphertext);
            // After a successful move the temporary file is gone, so this only removes a leftover
            // when writing or moving threw.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private static void Validate(DirectLauncherUpdateCheckpoint? checkpoint)
    {
        // A checkpoint must be non-null, schema 1, with a non-empty ReleaseId and valid versions.
        // ForcedThroughVersion may be null, because && binds tighter than ||. The installer URL
        // must be absolute and accepted by DirectCommunityUpdateUriPolicy. The size must be 1 to
        // 4,294,967,296 bytes (4 GiB), and PublishedAt must not be default.
        if (checkpoint is null ||
            checkpoint.Schema != 1 ||
            checkpoint.ReleaseId == Guid.Empty ||
            !SemanticVersionComparer.IsValid(checkpoint.HighestVersion) ||
            !SemanticVersionComparer.IsValid(checkpoint.MinimumSupportedVersion) ||
            checkpoint.ForcedThroughVersion is not null &&
            !SemanticVersionComparer.IsValid(checkpoint.ForcedThroughVersion) ||
            !Uri.TryCreate(checkpoint.InstallerUrl, UriKind.Absolute, out var installerUri) ||
            !DirectCommunityUpdateUriPolicy.IsAllowed(installerUri) ||
            checkpoint.InstallerSizeBytes is < 1 or > 4_294_967_296L ||
            checkpoint.PublishedAt == default)
        {
            throw new InvalidDataException("direct_update_policy_store_invalid");
        }
    }
}
