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
