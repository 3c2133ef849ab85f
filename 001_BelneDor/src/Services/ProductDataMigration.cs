/*
 * Copies a legacy data directory into the current data directory once and leaves the source in
 * place. A lock file opened without sharing keeps concurrent runs apart, and a completion marker
 * written after the whole tree is copied stops later runs. Each file goes to a uniquely named
 * temporary file and is moved into place without overwriting, so existing destination files are
 * kept and an interrupted run can be repeated.
 */
namespace BelneDor.Services;

internal static class ProductDataMigration
{
    private const string CompletionMarkerName = ".belnedor-migration-v1.complete";
    private const string LockFileName = ".belnedor-migration-v1.lock";

    public static void MigrateLegacyData(
        string? sourceDirectory = null,
        string? destinationDirectory = null)
    {
        var source = Path.GetFullPath(sourceDirectory ?? ProductPaths.LegacyDataDirectory);
        var destination = Path.GetFullPath(destinationDirectory ?? ProductPaths.DataDirectory);

        // Nothing to do when both paths resolve to the same directory (compared
        // case-insensitively) or when there is no legacy directory.
        if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase)
            || !Directory.Exists(source))
        {
            return;
        }

        Directory.CreateDirectory(destination);
        var markerPath = Path.Combine(destination, CompletionMarkerName);
        if (File.Exists(markerPath))
        {
            return;
        }

        // FileShare.None makes another process's attempt to open this lock fail while this handle
        // is held, which is until the method returns.
        using var migrationLock = new FileStream(
            Path.Combine(destination, LockFileName),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None,
            bufferSize: 1,
            FileOptions.WriteThrough);

        // Checked again under the lock because another run may have finished between the first
        // check and taking the lock.
        if (File.Exists(markerPath))
        {
            return;
        }

        // The marker is written only after every entry is copied. A failure mid-copy leaves no
        // marker, so the next run copies again and skips files that already exist.
        CopyDirectory(source, destination);
        WriteCompletionMarker(markerPath);
    }

    private static void CopyDirectory(string source, string destination)
    {
        // Recurses through the legacy tree, skipping this migration's own marker, lock and
        // temporary files so they are not carried into the destination.
        foreach (var entry in Directory.EnumerateFileSystemEntries(source))
        {
            var name = Path.GetFileName(entry);
            if (ShouldSkip(name))
            {
                continue;
            }

            // Never traverse directory links out of the legacy tree.
            // Ordinary files and directories are copied without deleting
            // or rewriting the original source tree.
            var attributes = File.GetAttributes(entry);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                continue;
            }

            var target = Path.Combine(destination, name);
            if ((attributes & FileAttributes.Directory) != 0)
            {
                Directory.CreateDirectory(target);
                CopyDirectory(entry, target);
                continue;
            }

            CopyFileAtomically(entry, target);
        }
    }

    private static void CopyFileAtomically(string source, string destination)
    {
        // An existing destination file always wins, whether it predates the migration or came from
        // an earlier partial run.
        if (File.Exists(destination))
        {
            return;
        }

        var parent = Path.GetDirectoryName(destination);
        if (string.IsNullOrWhiteSpace(parent))
        {
            throw new InvalidOperationException(
                "The migration destination has no parent directory.");
        }

        Directory.CreateDirectory(parent);
        // The temporary file sits beside the target, so the final move stays in one directory, and
        // the GUID keeps concurrent copies from sharing a name.
        var temporaryPath = destination
            + ".psplay-migration-"
            + Guid.NewGuid().ToString("N")
            + ".tmp";

        try
        {
            using var input = new FileStream(
                source,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 128 * 1024,
                FileOptions.SequentialScan);
            var expectedLength = input.Length;

            using var output = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 128 * 1024,
                FileOptions.WriteThrough);
            input.CopyTo(output);
            output.Flush(flushToDisk: true);

            // Comparing both lengths after the copy detects a source file that grew or shrank
            // during the copy.
            if (output.Length != expectedLength || input.Length != expectedLength)
            {
                throw new IOException(
                    "A legacy data file changed while it was being migrated.");
            }
            output.Close();

            try
            {
                // Do not overwrite if another process imported first.
                File.Move(temporaryPath, destination, overwrite: false);
            }
            catch (IOException) when (File.Exists(destination))
            {
                // Retain the current destination file rather than replacing it.
            }
        }
        finally
        {
            // Runs after success too, when the move has already removed the temporary file. After
            // a failure or a lost race, it discards the copy.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    private static void WriteCompletionMarker(string markerPath)
    {
        // The marker is written to a .new file, flushed to disk and then moved into place, so the
        // marker path does not hold a partly written file.
        var temporaryPath = markerPath + ".new";
        var markerBytes = System.Text.Encoding.UTF8.GetBytes(
            $"PS Play data migration completed at {DateTimeOffset.UtcNow:O}."
            + Environment.NewLine
            + "The legacy BelneDor directory was retained for recovery."
            + Environment.NewLine);

        try
        {
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4_096,
                FileOptions.WriteThrough))
            {
                stream.Write(markerBytes);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporaryPath, markerPath, overwrite: true);
        }
        finally
        {
            Array.Clear(markerBytes);
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Any name ending in .new or containing the temporary-file tag is skipped, which also leaves
    /// out legacy files that happen to have such names.
    /// </summary>
    private static bool ShouldSkip(string name)
        => string.Equals(name, CompletionMarkerName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, LockFileName, StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".new", StringComparison.OrdinalIgnoreCase)
            || name.Contains(".psplay-migration-", StringComparison.OrdinalIgnoreCase);
}
