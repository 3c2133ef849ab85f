namespace BelneDor.Services;

/// <summary>
/// Numeric values follow declaration order, so reordering phases changes any stored number.
/// </summary>
internal enum DnsJournalPhase {
    Prepared,
    Active,
    RecoveryRequired
}

/// <summary>Protects and unprotects journal bytes.</summary>
internal interface IDnsJournalProtector {
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] protectedBytes);
}

/// <summary>Persistence for the pending DNS transaction journal.</summary>
internal interface IDnsTransactionJournalStore {
    /// <summary>
    /// The lease lasts until the returned object is disposed.
    /// </summary>
    IDisposable AcquireLease();
    DnsTransactionJournal? Load();
    void Save(DnsTransactionJournal journal);
    void Delete();
}

/// <summary>
/// Original is the state before the first change, Previous the state before the latest change and
/// Owned the state this service last wrote.
/// </summary>
internal sealed record DnsJournalAdapterEntry(
    DnsAdapterSnapshot Original,
    DnsAdapterSnapshot Previous,
    DnsAdapterSnapshot Owned);

/// <summary>The pending DNS transaction, one entry per changed adapter.</summary>
internal sealed record DnsTransactionJournal(
    int SchemaVersion,
    Guid TransactionId,
    DnsJournalPhase Phase,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    DnsJournalAdapterEntry[] Adapters);
