/*
 * Keeps the installed-game list as one JSON document and validates every record both when reading
 * and before writing. Instances created for the same full path share one lock object from a static
 * table, so Load and Save on that file never interleave within the process. Loading treats a
 * missing file as an empty library but throws on anything malformed. Saving sorts the records and
 * writes a uniquely named temporary file beside the target with write-through. It then renames
 * that file over the registry, so the file on disk is replaced whole.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using BelneDor.Core.Distribution;

namespace BelneDor.Services.Games;

/// <summary>
/// Durable local game registry. Commits are serialized on the canonical file so separate engine
/// host instances cannot clobber an install recorded beside them.
/// </summary>
internal sealed partial class JsonGameLibraryRecordStore : IGameLibraryRecordStore
{
    /// <summary>
    /// Ceiling of 2 MiB (2 × 1024 × 1024 bytes) on the registry file that LoadCore reads.
    /// </summary>
    private const int MaximumBytes = 2097152;

    /// <summary>
    /// Process-wide lock objects keyed by full path and compared without case, so two stores for
    /// the same file serialize against each other.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> FileGates =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly string _path;
    private readonly object _fileGate;

    /// <summary>Creates a registry and the shared coordination object for its canonical file.</summary>
    /// <param name="path">Absolute registry document path.</param>
    public JsonGameLibraryRecordStore(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A game library registry path is required.", nameof(path));
        }
        // Normalizing first makes relative and absolute spellings of one file resolve to the same
        // gate.
        _path = Path.GetFullPath(path);
        _fileGate = FileGates.GetOrAdd(_path, static _ => new object());
    }

    /// <inheritdoc />
    public IReadOnlyList<InstalledGameRecord> Load()
    {
        lock (_fileGate)
        {
            return LoadCore();
        }
    }

    /// <inheritdoc />
    public void Save(IEnumerable<InstalledGameRecord> records)
    {
        lock (_fileGate)
        {
            SaveCore(records);
        }
    }

    /// <summary>
    /// A missing registry is an empty library. An oversized, unreadable or invalid one fails as
    /// corrupt rather than being taken as empty, so installed games are never silently dropped.
    /// </summary>
    private IReadOnlyList<InstalledGameRecord> LoadCore()
    {
        if (!File.Exists(_path))
        {
            return Array.Empty<InstalledGameRecord>();
        }
        RegistryDocument? document;
        try
        {
            using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The handlers below do not catch this exception, so an oversized file surfaces as
            // corrupt rather than as a read failure.
            if (stream.Length > MaximumBytes)
            {
                throw new GameLibraryException("game_registry_corrupt");
            }
            // A file containing only the JSON literal null deserializes to null, which the shape
            // check below then rejects.
            document = JsonSerializer.Deserialize<RegistryDocument>(stream);
        }
        catch (JsonException exception)
        {
            throw new GameLibraryException("game_registry_corrupt", exception);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new GameLibraryException("game_registry_read_failed", exception);
        }
        // Null records are rejected before any slug is read, so the duplicate check cannot
        // dereference null. The list may hold at most 2000 entries, and slugs must be unique under
        // ordinal comparison.
        if (document is not { Schema: 1, Games: not null } ||
            document.Games.Count > 2000 ||
            document.Games.Any(static record => record is null) ||
            document.Games.Select(static record => record.GameSlug).Distinct(StringComparer.Ordinal).Count() != document.Games.Count)
        {
            throw new GameLibraryException("game_registry_corrupt");
        }
        foreach (var record in document.Games)
        {
            Validate(record);
        }
        return document.Games.AsReadOnly();
    }

    private void SaveCore(IEnumerable<InstalledGameRecord> records)
    {
        // Sorting by slug gives a stable file order and enumerates the input only once. The count
        // and uniqueness limits match LoadCore, so every saved file can be loaded again. A breach
        // here is reported as invalid input rather than as corruption.
        var normalized = records.OrderBy(static record => record.GameSlug, StringComparer.Ordinal).ToList();
        if (normalized.Count > 2000 || normalized.Select(static record => record.GameSlug).Distinct(StringComparer.Ordinal).Count() != normalized.Count)
        {
            throw new GameLibraryException("game_registry_invalid");
        }
        foreach (var record in normalized)
        {
            Validate(record);
        }
        // GetDirectoryName returns null for a bare root path, which is refused rather than
        // written.
        Directory.CreateDirectory(Path.GetDirectoryName(_path) ?? throw new GameLibraryException("game_registry_path_invalid"));
        // A fresh name in the same directory keeps concurrent or leftover temporary files apart
        // and keeps the later move on one volume.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".new";
        var payload = JsonSerializer.SerializeToUtf8Bytes(new RegistryDocument(1, normalized));
        try
        {
            using (var stream = new FileStream(temporary, new FileStreamOptions
            {
                Access = FileAccess.Write,
                Mode = FileMode.Create,
                Share = FileShare.None,
                Options = FileOptions.WriteThrough,
                BufferSize = 16 * 1024,
            }))
            {
                stream.Write(payload);
                // The bytes are forced to disk before the rename, so the registry is never
                // replaced by a file whose content is still only buffered.
                stream.Flush(flushToDisk: true);
            }
            // Replacing the target in one move means readers see either the previous document or
            // the new one, whole.
            File.Move(temporary, _path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new GameLibraryException("game_registry_write_failed", exception);
        }
        finally
        {
            // Clears the serialized buffer, then removes the temporary file if the move did not
            // consume it. Cleanup errors are swallowed so they cannot hide the exception that got
            // here.
            Array.Clear(payload);
            try
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private static void Validate(InstalledGameRecord record)
    {
        // A managed library root and an external install directory are mutually exclusive. When
        // the root is present, it must be fully qualified and at most 2048 characters long.
        var externalDirectory = record.ManagedLibraryRoot;
        if (externalDirectory is not null &&
            (externalDirectory.Length > 2048 || !Path.IsPathFullyQualified(externalDirectory) || record.ExternalInstallDirectory is not null))
        {
            throw new GameLibraryException("game_registry_corrupt");
        }
        // Verified records need a 64-character lowercase hex SHA-256 digest, and operator-trusted
        // records must carry an empty one. Any of the following marks the whole registry corrupt:
        // another trust state, a schema other than 1, an empty artifact id, an invalid version or
        // a default install time.
        if (record.Schema != 1 || !GameLibraryService.IsSafeSlug(record.GameSlug)
            || record.ArtifactId == Guid.Empty
            || record.TrustState is not (GamePackageTrustState.Verified or GamePackageTrustState.OperatorTrusted)
            || (record.TrustState == GamePackageTrustState.Verified
                && (record.SignedPayloadSha256.Length != 64
                    || record.SignedPayloadSha256.Any(character => character is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))))
            || (record.TrustState == GamePackageTrustState.OperatorTrusted && record.SignedPayloadSha256.Length != 0)
            || !SemanticVersionComparer.IsValid(record.Version)
            || record.InstalledAt == default)
        {
            throw new GameLibraryException("game_registry_corrupt");
        }
        try
        {
            // External installs are allowed only for operator-trusted records whose slug and
            // executable exactly match the installer policy table.
            if (record.ExternalInstallDirectory is not null
                && (record.TrustState != GamePackageTrustState.OperatorTrusted
                    || record.ExternalInstallDirectory.Length > 2048
                    || !Path.IsPathFullyQualified(record.ExternalInstallDirectory)
                    || !InstallerGamePolicy.IsSupported(record.GameSlug, record.ExecutableRelativePath)))
            {
                throw new GameLibraryException("game_registry_corrupt");
            }
            // The executable path must pass the portable relative-path check and end in .exe. A
            // DownloadManifestException from any check in this block is rewrapped as registry
            // corruption.
            if (!PortableRelativePath.Validate(record.ExecutableRelativePath, "game_executable", false).EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                throw new GameLibraryException("game_registry_corrupt");
            }
        }
        catch (DownloadManifestException exception)
        {
            throw new GameLibraryException("game_registry_corrupt", exception);
        }
    }

    /// <summary>
    /// Serialized shape of the file: the schema number, which SaveCore always writes as 1, and the
    /// game records.
    /// </summary>
    private sealed record RegistryDocument(int Schema, List<InstalledGameRecord> Games);
}
