using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BelneDor.Core.Models;
using BelneDor.Services;

namespace BelneDor.Services;

/// <summary>Quarantines obsolete custom-network records without treating managed tunnels as custom networks.</summary>
internal static class LegacyCustomNetworkDataMigration
{
    private const string LockFileName = ".managed-network-migration-v2.lock";
    private const string MarkerFileName = ".managed-network-migration-v2.complete";

    /// <summary>
    /// Proxy and tunnel stores are always copied to Recovery before being deleted or rewritten. If
    /// any step throws, the completion marker is not written.
    /// </summary>
    public static void Quarantine(string? dataDirectory = null)
    {
        string directory = Path.GetFullPath(dataDirectory ?? ProductPaths.DataDirectory);
        Directory.CreateDirectory(directory);
        // The data directory is checked for a reparse point before the lock file is created inside
        // it.
        RejectReparsePoint(directory);
        using FileStream migrationLock = new(Path.Combine(directory, LockFileName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, bufferSize: 1, FileOptions.WriteThrough);
        string recoveryRoot = Path.Combine(directory, "Recovery", "CustomNetwork");
        Directory.CreateDirectory(recoveryRoot);
        // Both recovery folders are checked only after CreateDirectory, so a pre-existing reparse
        // point is rejected too.
        RejectReparsePoint(Path.Combine(directory, "Recovery"));
        RejectReparsePoint(recoveryRoot);

        int archivedProxyFiles = 0;
        int removedCustomTunnels = 0;
        int preservedManagedTunnels = 0;
        foreach (string name in new[] { "profiles.bin", "profiles.bin.new" })
        {
            string path = Path.Combine(directory, name);
            if (!File.Exists(path)) continue;
            // If archiving throws, the delete below is skipped and the original stays in place.
            ArchiveEncryptedFile(path, recoveryRoot, name);
            File.Delete(path);
            archivedProxyFiles++;
        }

        string tunnelPath = Path.Combine(directory, "tunnels.bin");
        if (File.Exists(tunnelPath))
        {
            DpapiTunnelProfileStore store = new(tunnelPath);
            IReadOnlyList<TunnelProfile> all;
            try { all = store.LoadAllForMigration(); }
            catch
            {
                // An unreadable store is archived whole and removed. -1 records in the marker that
                // the number of custom tunnels is unknown.
                ArchiveEncryptedFile(tunnelPath, recoveryRoot, "tunnels-unreadable.bin");
                File.Delete(tunnelPath);
                all = [];
                removedCustomTunnels = -1;
            }
            if (all.Count > 0)
            {
            TunnelProfile[] custom = all.Where(profile => !profile.IsManaged).ToArray();
            TunnelProfile[] managed = all.Where(profile => profile.IsManaged).ToArray();
            preservedManagedTunnels = managed.Length;
            // A store holding only managed tunnels is left untouched. A mixed store is archived
            // before it is rewritten with managed entries only, or deleted when none remain.
            if (custom.Length > 0)
            {
                ArchiveEncryptedFile(tunnelPath, recoveryRoot, "tunnels-mixed.bin");
                removedCustomTunnels = custom.Length;
                if (managed.Length == 0) File.Delete(tunnelPath);
                else store.Save(managed);
            }
            }
        }

        string pendingTunnels = tunnelPath + ".new";
        // A leftover pending tunnel write is archived whatever its content.
        if (File.Exists(pendingTunnels))
        {
            ArchiveEncryptedFile(pendingTunnels, recoveryRoot, "tunnels-pending.bin");
            File.Delete(pendingTunnels);
        }

        WriteMarker(Path.Combine(directory, MarkerFileName), archivedProxyFiles, removedCustomTunnels, preservedManagedTunnels);
    }

    /// <summary>
    /// Sources must be 1 byte to 8 MiB, otherwise this throws and the source stays. The timestamp
    /// plus GUID keeps repeated runs from colliding. Path.GetFileName strips any directory part
    /// from the label.
    /// </summary>
    private static void ArchiveEncryptedFile(string source, string recoveryRoot, string label)
    {
        RejectReparsePoint(source);
        string safeLabel = Path.GetFileName(label);
        string final = Path.Combine(recoveryRoot, $"{DateTimeOffset.UtcNow:yyyyMMddTHHmmssfffZ}-{Guid.NewGuid():N}-{safeLabel}.dpapi-recovery");
        string temporary = final + ".new";
        try
        {
            using FileStream input = new(source, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan);
            long expectedLength = input.Length;
            // An empty or oversized store throws here, before anything is written.
            if (expectedLength is < 1 or > 8L * 1024 * 1024) throw new InvalidDataException("Legacy encrypted network store is invalid.");
            using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.WriteThrough))
            {
                // The copy goes to a ".new" file and is renamed only after a full, flushed write.
                // A partial archive therefore never carries the final name, and finally removes
                // any leftover.
                input.CopyTo(output);
                output.Flush(flushToDisk: true);
                // A length mismatch means the source changed during the copy.
                if (output.Length != expectedLength) throw new IOException("Legacy encrypted network store changed while being archived.");
            }
            File.Move(temporary, final);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static void WriteMarker(string path, int archivedProxyFiles, int archivedCustomTunnels, int preservedManagedTunnels)
    {
        // The marker is written to a pending file and then moved over the target, so it is either
        // complete or absent.
        string pending = path + ".new";
        byte[] content = Encoding.UTF8.GetBytes(
            $"schema=2{Environment.NewLine}completed_at={DateTimeOffset.UtcNow:O}{Environment.NewLine}" +
            $"archived_proxy_files={archivedProxyFiles}{Environment.NewLine}archived_custom_tunnels={archivedCustomTunnels}{Environment.NewLine}" +
            $"preserved_managed_tunnels={preservedManagedTunnels}{Environment.NewLine}rollback=restore a DPAPI recovery file only when deliberately downgrading to the legacy launcher{Environment.NewLine}");
        try
        {
            using (FileStream output = new(pending, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                output.Write(content);
                output.Flush(flushToDisk: true);
            }
            File.Move(pending, path, overwrite: true);
        }
        finally
        {
            Array.Clear(content);
            if (File.Exists(pending)) File.Delete(pending);
        }
    }


    private static void RejectReparsePoint(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("A reparse point is not allowed in the network-data migration path.");
    }
}
