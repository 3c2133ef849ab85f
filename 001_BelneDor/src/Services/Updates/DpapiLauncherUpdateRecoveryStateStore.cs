/*
 * Stores the launcher's update recovery state as one encrypted file, guarded by a sibling .lock
 * file that Load and Save each hold open exclusively while they work. Save validates the new
 * state, checks its generation against the file on disk, serializes it to JSON, protects it
 * through the injected protector, and swaps it in via a temp file. Load never throws: any failure
 * comes back as the empty state flagged as corrupt.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

using BelneDor.Services.Downloads;

namespace BelneDor.Services.Updates;

/// <summary>DPAPI-protected update recovery state.</summary>
internal sealed class DpapiLauncherUpdateRecoveryStateStore : ILauncherUpdateRecoveryStateStore
{
    /// <summary>
    /// Size limit of 256 KiB for the protected blob, checked before writing and before unprotecting
    /// on read; an empty blob is rejected too.
    /// </summary>
    private const int MaximumProtectedBytes = 256 * 1024;
    private readonly string _path;
    private readonly string _lockPath;
    private readonly ILauncherUpdateStateProtector _protector;

    /// <summary>
    /// The path defaults to atomic-recovery.bin in an Update folder under the product data
    /// directory, and the lock file is that path plus .lock.
    /// </summary>
    public DpapiLauncherUpdateRecoveryStateStore(string? path = null, ILauncherUpdateStateProtector? protector = null)
    {
        _path = Path.GetFullPath(path
            ?? Path.Combine(ProductPaths.DataDirectory, "Update", "atomic-recovery.bin"));
        if (!Path.IsPathFullyQualified(_path))
        {
            throw new ArgumentException("Update recovery state path must be absolute.", nameof(path));
        }
        _lockPath = _path + ".lock";
        _protector = protector ?? new DpapiLauncherUpdateStateProtector();
    }

    public LauncherUpdateRecoveryStateRead Load()
    {
        // Any failure, including another process already holding the lock file, is reported as a
        // corrupt empty read rather than an exception.
        try
        {
            using FileStream lease = AcquireLease();
            return LoadUnsafe();
        }
        catch
        {
            return new(LauncherUpdateRecoveryState.Empty, true);
        }
    }

    public void Save(LauncherUpdateRecoveryState state, long expectedGeneration)
    {
        LauncherUpdateRecoveryStateValidator.Validate(state);
        // Optimistic concurrency: a caller that read generation 4 must submit generation 5, and
        // checked arithmetic makes long.MaxValue throw instead of wrapping.
        if (state.Generation != checked(expectedGeneration + 1))
        {
            throw new InvalidDataException("update_recovery_generation_invalid");
        }
        using FileStream lease = AcquireLease();
        LauncherUpdateRecoveryStateRead current = LoadUnsafe();
        // Reading again under the lease makes the call fail if another writer already moved the
        // file to 5; a corrupt file also blocks saving.
        if (current.IsCorrupt || current.State.Generation != expectedGeneration)
        {
            throw new InvalidDataException("update_recovery_generation_conflict");
        }
        string directory = Path.GetDirectoryName(_path)!;
        Directory.CreateDirectory(directory);
        LibraryPathPolicy.RejectExistingReparsePoints(directory);
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(state);
        byte[] protectedBytes = _protector.Protect(json);
        if (protectedBytes.Length is < 1 or > MaximumProtectedBytes)
        {
            throw new InvalidDataException("update_recovery_state_too_large");
        }
        string temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(
                temp,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                32 * 1024,
                FileOptions.WriteThrough))
            {
                stream.Write(protectedBytes);
                // Flush(true) pushes the bytes to disk before the rename, so the file that is
                // swapped in already holds its full content.
                stream.Flush(true);
            }
            // File.Replace needs an existing destination, so the first save uses Move.
            if (File.Exists(_path))
            {
                LibraryPathPolicy.RejectExistingReparsePoints(_path);
                File.Replace(temp, _path, null, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(temp, _path);
            }
        }
        finally
        {
            // Plaintext and ciphertext buffers are wiped, and the temp file is deleted if the swap
            // did not consume it.
            CryptographicOperations.ZeroMemory(json);
            CryptographicOperations.ZeroMemory(protectedBytes);
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Opening with FileShare.None makes a second opener get an IOException instead of waiting. The
    /// returned stream is the lease and must stay open until the guarded read or write ends.
    /// </summary>
    private FileStream AcquireLease()
    {
        string directory = Path.GetDirectoryName(_path)!;
        Directory.CreateDirectory(directory);
        LibraryPathPolicy.RejectExistingReparsePoints(directory);
        if (File.Exists(_lockPath))
        {
            LibraryPathPolicy.RejectExistingReparsePoints(_lockPath);
        }
        return new FileStream(
            _lockPath,
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None,
            bufferSize: 1,
            FileOptions.WriteThrough);
    }

    /// <summary>
    /// Takes no lease, so callers must already hold it. A missing file is a normal empty state; a
    /// failure in reading, size, unprotecting, deserializing or validation returns the empty state
    /// flagged as corrupt.
    /// </summary>
    private LauncherUpdateRecoveryStateRead LoadUnsafe()
    {
        if (!File.Exists(_path))
        {
            return new(LauncherUpdateRecoveryState.Empty, false);
        }
        try
        {
            LibraryPathPolicy.RejectExistingReparsePoints(_path);
            byte[] protectedBytes = File.ReadAllBytes(_path);
            if (protectedBytes.Length is < 1 or > MaximumProtectedBytes)
            {
                throw new InvalidDataException();
            }
            byte[] json = _protector.Unprotect(protectedBytes);
            try
            {
                var state = JsonSerializer.Deserialize<LauncherUpdateRecoveryState>(json)!;
                LauncherUpdateRecoveryStateValidator.Validate(state);
                return new(state, false);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(json);
                CryptographicOperations.ZeroMemory(protectedBytes);
            }
        }
        catch
        {
            return new(LauncherUpdateRecoveryState.Empty, true);
        }
    }
}
