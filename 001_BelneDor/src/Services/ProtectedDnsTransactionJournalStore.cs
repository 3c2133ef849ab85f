using System.Text.Json;

namespace BelneDor.Services;

/// <summary>Current-user DPAPI protection for the DNS journal.</summary>
internal sealed class DpapiDnsJournalProtector : IDnsJournalProtector
{
    public byte[] Protect(byte[] plaintext) => DpapiCurrentUserProtector.Protect(plaintext, "PS Play DNS transaction journal");

    public byte[] Unprotect(byte[] protectedBytes) => DpapiCurrentUserProtector.Unprotect(protectedBytes);
}

/// <summary>
/// Keeps the pending DNS transaction in one protected file under the product data directory. A
/// lock file opened without sharing is the cross-process lease.
/// </summary>
internal sealed class ProtectedDnsTransactionJournalStore : IDnsTransactionJournalStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private const int MaximumBytes = 512 * 1024;
    private readonly string _path;
    private readonly string _lockPath;
    private readonly IDnsJournalProtector _protector;

    public ProtectedDnsTransactionJournalStore(string? path = null, IDnsJournalProtector? protector = null)
    {
        _path = Path.GetFullPath(path ?? Path.Combine(ProductPaths.DataDirectory, "Dns", "dns-transaction.bin"));
        _lockPath = _path + ".lock";
        _protector = protector ?? new DpapiDnsJournalProtector();
    }

    /// <summary>
    /// Waits up to 30 seconds for another process to release the lease.
    /// </summary>
    public IDisposable AcquireLease()
    {
        EnsureDirectory();
        var deadline = DateTimeOffset.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                var lease = new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.WriteThrough);
                CurrentUserAcl.ApplyToFile(_lockPath);
                return lease;
            }
            catch (IOException) when (DateTimeOffset.UtcNow < deadline)
            {
                Thread.Sleep(75);
            }
            catch (IOException exception)
            {
                throw new DnsConfigurationException("dns_journal_busy", "The DNS journal is in use by another process.", exception);
            }
        }
    }

    /// <summary>
    /// An unreadable journal throws rather than reading as absent, so a pending recovery is never
    /// silently dropped.
    /// </summary>
    public DnsTransactionJournal? Load()
    {
        if (!File.Exists(_path))
        {
            return null;
        }

        var protectedBytes = File.ReadAllBytes(_path);
        byte[]? plaintext = null;
        try
        {
            if (protectedBytes.Length is < 1 or > MaximumBytes)
            {
                throw Corrupt(null);
            }

            plaintext = _protector.Unprotect(protectedBytes);
            var journal = JsonSerializer.Deserialize<DnsTransactionJournal>(plaintext, JsonOptions);
            if (journal is not { SchemaVersion: 1, Adapters.Length: > 0 } || journal.TransactionId == Guid.Empty)
            {
                throw Corrupt(null);
            }

            return journal with
            {
                Adapters = journal.Adapters
                    .Select(entry => new DnsJournalAdapterEntry(entry.Original.Validate(), entry.Previous.Validate(), entry.Owned.Validate()))
                    .ToArray(),
            };
        }
        catch (Exception exception) when (exception is not DnsConfigurationException { Code: "dns_journal_corrupt" })
        {
            // Failed decryption, malformed JSON and snapshots that fail validation all count as
            // corrupt.
            throw Corrupt(exception);
        }
        finally
        {
            Array.Clear(protectedBytes);
            if (plaintext is not null)
            {
                Array.Clear(plaintext);
            }
        }
    }

    /// <summary>
    /// Written to a temporary file and moved over the journal, so readers see the old or the new
    /// journal, never a part of one.
    /// </summary>
    public void Save(DnsTransactionJournal journal)
    {
        EnsureDirectory();
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(journal, JsonOptions);
        var protectedBytes = _protector.Protect(plaintext);
        var temporaryPath = _path + "." + Guid.NewGuid().ToString("N") + ".new";
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 16 * 1024, FileOptions.WriteThrough))
            {
                stream.Write(protectedBytes);
                stream.Flush(flushToDisk: true);
            }

            CurrentUserAcl.ApplyToFile(temporaryPath);
            File.Move(temporaryPath, _path, overwrite: true);
        }
        finally
        {
            Array.Clear(plaintext);
            Array.Clear(protectedBytes);
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    public void Delete()
    {
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }
    }

    private void EnsureDirectory()
    {
        var directory = Path.GetDirectoryName(_path)!;
        Directory.CreateDirectory(directory);
        CurrentUserAcl.ApplyToDirectory(directory);
    }

    private static DnsConfigurationException Corrupt(Exception? innerException)
        => innerException is null
            ? new("dns_journal_corrupt", "The DNS transaction journal is unreadable.")
            : new("dns_journal_corrupt", "The DNS transaction journal is unreadable.", innerException);
}
