/*
 * Changes, restores and recovers the DNS server settings of network adapters, keeping a
 * write-ahead journal so that each change it makes can be undone exactly or recovered after an
 * interruption. Each mutating operation enters one async gate and takes a journal lease. It then
 * reads the live adapter state, plans per-family mutation commands and saves the journal before
 * handing the batch to the command runner, and it reads the state back afterwards to verify it.
 * Each journal entry holds three snapshots per adapter: the state before the first apply of the
 * transaction, the state just before the latest apply, and the state this service set. A journal
 * left in the recovery-required phase blocks apply and restore until RecoverPendingAsync resolves
 * it.
 */
using System.Net.Sockets;

namespace BelneDor.Services;

/// <summary>
/// Operations on one instance are serialized through the gate; disposal only sets a flag, which the
/// members that check it turn into an ObjectDisposedException.
/// </summary>
public sealed class WindowsDnsConfigurationService : IDisposable
{
    private readonly IDnsNetworkAdapterSource _adapterSource;
    private readonly IWindowsDnsStateReader _stateReader;
    private readonly IWindowsDnsCommandRunner _commandRunner;
    private readonly IDnsTransactionJournalStore _journalStore;
    /// <summary>
    /// Time source for journal timestamps and result times; the public constructor passes UTC now.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Single-slot semaphore, so only one restore, apply, recovery or cache flush runs at a time on
    /// this instance; it is entered through EnterGateAsync and released in each operation's finally
    /// block.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Zero while live and one after Dispose; it is written with Interlocked and read with Volatile
    /// so a flag set on another thread is seen.
    /// </summary>
    private int _disposeState;

    /// <summary>
    /// Builds the production collaborators: adapter discovery, the live state reader, an elevated
    /// broker command runner and a protected journal store, unless a discovery service or command
    /// runner is passed in.
    /// </summary>
    public WindowsDnsConfigurationService(
        NetworkAdapterDiscoveryService? adapterDiscovery = null,
        IWindowsDnsCommandRunner? commandRunner = null)
        : this(
            adapterDiscovery ?? new NetworkAdapterDiscoveryService(),
            new WindowsDnsStateReader(),
            commandRunner ?? new ElevatedDnsBrokerCommandRunner(),
            new ProtectedDnsTransactionJournalStore(),
            () => DateTimeOffset.UtcNow)
    {
    }

    /// <summary>
    /// Takes every collaborator explicitly so they can be substituted; a null clock falls back to
    /// UTC now.
    /// </summary>
    internal WindowsDnsConfigurationService(
        IDnsNetworkAdapterSource adapterSource,
        IWindowsDnsStateReader stateReader,
        IWindowsDnsCommandRunner commandRunner,
        IDnsTransactionJournalStore journalStore,
        Func<DateTimeOffset>? clock = null)
    {
        _adapterSource = adapterSource;
        _stateReader = stateReader;
        _commandRunner = commandRunner;
        _journalStore = journalStore;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Result of the most recent RecoverPendingAsync call, set on both the no-journal path and the
    /// attempted-recovery path; null until that method has returned once.
    /// </summary>
    public DnsRecoveryResult? LastRecoveryResult { get; private set; }

    public IReadOnlyList<DnsNetworkAdapter> GetAdapters()
    {
        ThrowIfDisposed();
        return _adapterSource.GetAdapters();
    }

    /// <summary>
    /// Returns false when the index matches no adapter, when no journal exists, or when the journal
    /// is not in the active phase.
    /// </summary>
    public bool HasPreviousConfiguration(int interfaceIndex)
    {
        ThrowIfDisposed();
        var adapter = _adapterSource.GetAdapters().FirstOrDefault(candidate => candidate.InterfaceIndex == interfaceIndex);
        if (adapter is null)
        {
            return false;
        }

        // The lease covers only the load and inspection; this method does not enter the gate.
        using var _ = _journalStore.AcquireLease();
        var journal = _journalStore.Load();
        // Journal entries are matched by interface identity, compared case-insensitively, not by
        // index.
        return journal is { Phase: DnsJournalPhase.Active } &&
               journal.Adapters.Any(entry => string.Equals(entry.Original.InterfaceId, adapter.InterfaceId, StringComparison.OrdinalIgnoreCase));
    }

    public Task<DnsConfigurationResult> ApplyAsync(
        DnsProvider provider,
        int interfaceIndex,
        CancellationToken cancellationToken = default)
        => ApplyAsync(provider, [interfaceIndex], flushCache: true, cancellationToken);

    /// <summary>
    /// Null interface indexes mean every active, configurable adapter, as chosen by ResolveTargets.
    /// </summary>
    public Task<DnsConfigurationResult> ApplyAsync(
        DnsProvider provider,
        IEnumerable<int>? interfaceIndexes = null,
        bool flushCache = true,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(provider);
        return ApplyValidatedAsync(provider.Servers, interfaceIndexes, flushCache, cancellationToken);
    }

    public Task<DnsConfigurationResult> ApplyCustomAsync(
        IEnumerable<string> serverAddresses,
        IEnumerable<int>? interfaceIndexes = null,
        bool flushCache = true,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(serverAddresses);

        DnsServerAddress[] servers;
        try
        {
            // Distinct drops addresses whose parsed values are equal, so the one-to-four limit
            // below counts unique servers.
            servers = serverAddresses.Select(DnsServerAddress.Parse).Distinct().ToArray();
        }
        catch (ArgumentException exception)
        {
            // Parse failures arrive as ArgumentException and are rewrapped with the
            // invalid_dns_address code, keeping the original as the inner exception.
            throw new DnsConfigurationException(
                "invalid_dns_address",
                "A DNS server address is invalid.",
                exception);
        }

        // For example, five distinct addresses or an empty list are rejected here, before the gate
        // is entered.
        if (servers.Length is < 1 or > 4)
        {
            throw new DnsConfigurationException(
                "invalid_dns_address",
                "Between one and four DNS server addresses are required.");
        }

        return ApplyValidatedAsync(servers, interfaceIndexes, flushCache, cancellationToken);
    }

    public Task<DnsConfigurationResult> RestorePreviousAsync(
        int interfaceIndex,
        CancellationToken cancellationToken = default)
        => RestorePreviousAsync([interfaceIndex], cancellationToken);

    /// <summary>
    /// Moves each target adapter back one step, from the state this service last set to the state
    /// recorded just before it, and only while the live state still matches what this service set.
    /// For example, an entry holding original O, previous A and owned B is set back to A and
    /// becomes O, O, A, so a second call can return the adapter to O.
    /// </summary>
    public async Task<DnsConfigurationResult> RestorePreviousAsync(
        IEnumerable<int> interfaceIndexes,
        CancellationToken cancellationToken = default)
    {
        await EnterGateAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The lease is held for the whole operation, covering the journal load, the
            // recovery-phase write and the final commit.
            using var _ = _journalStore.AcquireLease();
            var targets = ResolveTargets(interfaceIndexes);
            // Without a journal there is no recorded prior state, so the call fails rather than
            // guessing one.
            var journal = _journalStore.Load()
                ?? throw new DnsConfigurationException("dns_previous_unavailable", "No exact DNS snapshot is available.");
            // A recovery-required journal means an earlier mutation was neither verified nor
            // rolled back, so stepping back from it is refused.
            if (journal.Phase != DnsJournalPhase.Active)
            {
                throw new DnsConfigurationException(
                    "dns_recovery_required",
                    "Pending DNS recovery must be resolved before restoring a previous state.");
            }

            // Every target needs its own journal entry; if one of three requested adapters has
            // none, the counts differ and the restore is refused before anything changes.
            var identities = targets.Select(target => target.InterfaceId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var entries = journal.Adapters.Where(entry => identities.Contains(entry.Original.InterfaceId)).ToArray();
            if (entries.Length != targets.Count)
            {
                throw new DnsConfigurationException("dns_previous_unavailable", "No exact DNS snapshot is available for an adapter.");
            }

            // Fewer snapshots than entries means one of the adapters disappeared between discovery
            // and the read.
            var current = await _stateReader.ReadAsync(targets, cancellationToken).ConfigureAwait(false);
            if (current.Count != entries.Length)
            {
                throw new DnsConfigurationException("dns_adapter_stale", "A snapshotted network adapter is no longer present.");
            }

            var mutations = new List<DnsMutationCommand>();
            foreach (var entry in entries)
            {
                // Single expects exactly one snapshot per interface identity and throws on a
                // missing or duplicated one.
                var actual = current.Single(snapshot => string.Equals(
                    snapshot.InterfaceId,
                    entry.Original.InterfaceId,
                    StringComparison.OrdinalIgnoreCase));
                var commands = new List<DnsMutationCommand>();
                // Each family that differs from the previous state must still hold the owned
                // state, or a leading part of its static list; otherwise the whole restore is
                // refused with no command sent.
                if (!TryPlanConditionalRestore(actual, entry.Previous, entry.Owned, allowOriginalTransition: false, commands))
                {
                    throw new DnsConfigurationException("dns_restore_conflict", "DNS changed outside PS Play; the previous state was not overwritten.");
                }

                mutations.AddRange(commands);
            }

            // With no commands planned, every adapter already matches its previous state, so the
            // read used for planning serves as the verified read.
            var verified = current;
            if (mutations.Count > 0)
            {
                // The journal is marked as needing recovery before any command runs, so an
                // interruption during the batch leaves a journal that blocks further apply and
                // restore until recovery.
                _journalStore.Save(journal with
                {
                    Phase = DnsJournalPhase.RecoveryRequired,
                    UpdatedAt = _clock(),
                });
                try
                {
                    await _commandRunner.RunAsync(
                        new DnsMutationBatch(Guid.NewGuid(), mutations, FlushCache: true),
                        cancellationToken).ConfigureAwait(false);

                    // The read-back is done by identity and must hold a snapshot equal to the
                    // previous state for each entry; a missing adapter or any mismatch counts as a
                    // failure and enters the rollback path.
                    verified = await ReadByIdentityAsync(identities, cancellationToken).ConfigureAwait(false);
                    if (verified.Count != entries.Length || entries.Any(entry => !verified.Any(actual => actual.ConfigurationEquals(entry.Previous))))
                    {
                        throw new DnsConfigurationException("dns_readback_failed", "Windows DNS read-back did not match the exact previous state.");
                    }
                }
                catch (Exception exception)
                {
                    // Rollback tries to put each adapter back to the state this service set,
                    // accepting only families that now show the previous state or a leading part
                    // of its static list.
                    var rolledBack = await TryRestoreOperationOwnedAsync(entries).ConfigureAwait(false);
                    if (rolledBack)
                    {
                        // After a successful rollback the journal is saved unchanged, which
                        // returns it to the active phase it had on entry.
                        _journalStore.Save(journal);
                    }

                    // If rollback fails, the recovery-required journal stays on disk and the
                    // original error is wrapped; after a successful rollback the original error is
                    // rethrown as is.
                    if (!rolledBack)
                    {
                        throw new DnsConfigurationException(
                            "dns_restore_rollback_failed",
                            "Exact DNS restore failed and recovery is still required.",
                            exception);
                    }

                    throw;
                }
            }

            // Commits the journal and yields whether any restored adapter still has an entry to
            // step back to.
            var recovered = CommitRestoredPrevious(journal, entries, verified);
            // Reported adapters are looked up again by identity, so one that vanished after the
            // read-back is left out of the result.
            var existing = ResolveExistingByIdentity(identities);
            return new DnsConfigurationResult(
                DnsConfigurationAction.RestorePrevious,
                existing,
                [],
                FlushCacheRequested: mutations.Count > 0,
                OccurredAt: _clock(),
                TransactionId: journal.TransactionId,
                RecoveryRetained: recovered);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Tries to return every journalled adapter to its original state, whatever phase the journal
    /// is in. Restored adapters leave the journal; stale and conflicting ones stay, and the journal
    /// is then kept in the recovery-required phase.
    /// </summary>
    public async Task<DnsRecoveryResult> RecoverPendingAsync(CancellationToken cancellationToken = default)
    {
        await EnterGateAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var _ = _journalStore.AcquireLease();
            var journal = _journalStore.Load();
            if (journal is null)
            {
                return LastRecoveryResult = new DnsRecoveryResult(
                    DnsRecoveryStatus.NoPendingTransaction,
                    0,
                    0,
                    Array.Empty<string>(),
                    Array.Empty<string>(),
                    _clock());
            }

            // Stale means the adapter is no longer listed by the adapter source; a conflict means
            // its live DNS matches none of the accepted recorded states.
            var attempt = await RestoreEntriesToOriginalAsync(
                journal,
                journal.Adapters,
                cancellationToken).ConfigureAwait(false);
            var restored = attempt.Restored.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Runs whatever the outcome: restored entries are dropped and any left over are saved
            // in the recovery-required phase, even when none of them conflicted.
            PersistRemainingOrDelete(journal, restored);
            // For example, three entries with one restored, one conflicting and one stale give two
            // remaining and PartiallyRestored; one conflicting and one stale with none restored
            // give Conflict.
            var remaining = journal.Adapters.Length - restored.Count;
            // Failed wins over everything. Restored means the journal is gone.
            // NoPendingTransaction is also reported when nothing was restored and nothing
            // conflicted, for example when every adapter is stale.
            var status = !attempt.Succeeded
                ? DnsRecoveryStatus.Failed
                : remaining == 0
                    ? DnsRecoveryStatus.Restored
                    : restored.Count > 0
                        ? DnsRecoveryStatus.PartiallyRestored
                        : attempt.Conflicts.Count > 0
                            ? DnsRecoveryStatus.Conflict
                            : DnsRecoveryStatus.NoPendingTransaction;
            return LastRecoveryResult = new DnsRecoveryResult(
                status,
                restored.Count,
                remaining,
                attempt.Conflicts,
                attempt.Stale,
                _clock());
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Sends a batch with no commands and only the flush flag; no lease is taken and the journal is
    /// not touched.
    /// </summary>
    public async Task<DnsConfigurationResult> FlushCacheAsync(CancellationToken cancellationToken = default)
    {
        await EnterGateAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _commandRunner.RunAsync(
                new DnsMutationBatch(Guid.NewGuid(), [], FlushCache: true),
                cancellationToken).ConfigureAwait(false);
            return new DnsConfigurationResult(
                DnsConfigurationAction.FlushCache,
                [],
                [],
                FlushCacheRequested: true,
                OccurredAt: _clock());
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Common path for provider and custom applies. It records an entry for every target and saves
    /// the journal in the active phase before sending commands, then verifies the read-back against
    /// the owned state. On failure it either restores the journal as it was, when no commands were
    /// sent, or tries to roll the adapters back to the state they had just before this call.
    /// </summary>
    private async Task<DnsConfigurationResult> ApplyValidatedAsync(
        IReadOnlyList<DnsServerAddress> servers,
        IEnumerable<int>? interfaceIndexes,
        bool flushCache,
        CancellationToken cancellationToken)
    {
        // The list is checked again even for provider servers: each address must round-trip
        // through TryParse to an equal value, and there must be one to four of them.
        if (servers.Count is < 1 or > 4 ||
            servers.Any(server => !DnsServerAddress.TryParse(server.Value, out var parsed) || parsed != server))
        {
            throw new DnsConfigurationException("invalid_dns_address", "DNS server addresses failed validation.");
        }

        await EnterGateAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var _ = _journalStore.AcquireLease();
            var targets = ResolveTargets(interfaceIndexes);
            var current = await _stateReader.ReadAsync(targets, cancellationToken).ConfigureAwait(false);
            // The journal is loaded after the live read but inside the same lease; a journal in
            // any phase other than active blocks the apply.
            var loadedJournal = _journalStore.Load();
            if (loadedJournal is not null && loadedJournal.Phase != DnsJournalPhase.Active)
            {
                throw new DnsConfigurationException(
                    "dns_recovery_required",
                    "Pending DNS recovery must be resolved before applying another provider.");
            }

            // Existing entries are keyed by original interface identity, so a repeated apply on
            // the same adapter updates its entry instead of adding a second one.
            var existingByIdentity = loadedJournal?.Adapters.ToDictionary(
                entry => entry.Original.InterfaceId,
                StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, DnsJournalAdapterEntry>(StringComparer.OrdinalIgnoreCase);
            // entries becomes the full journal content to save, including adapters not targeted
            // this time; appliedEntries holds only those changed by this call and drives command
            // building, verification and rollback.
            var entries = loadedJournal?.Adapters.ToList() ?? [];
            var appliedEntries = new List<DnsJournalAdapterEntry>();

            foreach (var actual in current)
            {
                // An adapter already in the journal keeps its original snapshot, the live state
                // becomes its previous snapshot, and the new desired state becomes owned.
                if (existingByIdentity.TryGetValue(actual.InterfaceId, out var existing))
                {
                    // Unlike restore and recovery, apply requires exact equality with the owned
                    // state; a partial static list does not pass.
                    if (!actual.ConfigurationEquals(existing.Owned))
                    {
                        throw new DnsConfigurationException(
                            "dns_restore_conflict",
                            "DNS changed outside PS Play; apply was blocked.");
                    }

                    // The old entry is replaced, and the updated one is appended at the end of the
                    // list.
                    entries.Remove(existing);
                    var desired = CreateDesired(actual, servers);
                    var updated = new DnsJournalAdapterEntry(existing.Original, actual, desired);
                    entries.Add(updated);
                    appliedEntries.Add(updated);
                    continue;
                }

                var newDesired = CreateDesired(actual, servers);
                // A first-time adapter uses the live state as both original and previous, so a
                // later restore can take it all the way back.
                var saved = new DnsJournalAdapterEntry(actual, actual, newDesired);
                entries.Add(saved);
                appliedEntries.Add(saved);
            }

            var now = _clock();
            // Transaction identity and creation time carry over from a loaded journal; a new
            // identity is made only when none existed.
            var active = new DnsTransactionJournal(
                SchemaVersion: 1,
                TransactionId: loadedJournal?.TransactionId ?? Guid.NewGuid(),
                Phase: DnsJournalPhase.Active,
                CreatedAt: loadedJournal?.CreatedAt ?? now,
                UpdatedAt: now,
                Adapters: entries.ToArray());
            // Write-ahead save, so the journal names the states to return to before any command
            // can change the adapters.
            _journalStore.Save(active);

            // Set just before the runner is called, so a failure inside RunAsync counts as
            // committed whenever the batch held commands, and rollback is then attempted.
            var mutationCommitted = false;
            try
            {
                // Commands are measured against the previous snapshot, which for entries built
                // above is the live state just read, and only families that differ get one;
                // applying only IPv4 servers yields one command per adapter.
                var commands = BuildCommands(appliedEntries, useOriginal: false, usePrevious: false);
                if (commands.Length > 0 || flushCache)
                {
                    // A flush-only batch does not count as committed, so a failure there only puts
                    // the journal back.
                    mutationCommitted = commands.Length > 0;
                    await _commandRunner.RunAsync(
                        new DnsMutationBatch(Guid.NewGuid(), commands, flushCache),
                        cancellationToken).ConfigureAwait(false);
                }

                // Verification reads by identity and needs a snapshot equal to the owned state for
                // each applied entry; a missing adapter or any mismatch throws into the catch
                // block below.
                var verified = await ReadByIdentityAsync(
                    appliedEntries.Select(entry => entry.Owned.InterfaceId),
                    cancellationToken).ConfigureAwait(false);
                if (verified.Count != appliedEntries.Count || appliedEntries.Any(entry => !verified.Any(actual => actual.ConfigurationEquals(entry.Owned))))
                {
                    throw new DnsConfigurationException(
                        "dns_readback_failed",
                        "Windows DNS read-back did not match the requested provider.");
                }

                // Second save refreshes the update time; the phase stays active.
                _journalStore.Save(active with
                {
                    Phase = DnsJournalPhase.Active,
                    UpdatedAt = _clock(),
                });

                return new DnsConfigurationResult(
                    DnsConfigurationAction.ApplyStatic,
                    targets,
                    servers.ToArray(),
                    FlushCacheRequested: flushCache,
                    OccurredAt: _clock(),
                    TransactionId: active.TransactionId,
                    RecoveryRetained: true);
            }
            catch (Exception exception)
            {
                // Nothing reached the adapters, so only the journal is put back: deleted if there
                // was none, otherwise saved as it was loaded.
                if (!mutationCommitted)
                {
                    if (loadedJournal is null)
                    {
                        _journalStore.Delete();
                    }
                    else
                    {
                        _journalStore.Save(loadedJournal);
                    }

                    throw;
                }

                // Rollback targets the state each adapter had just before this call, accepting
                // only families that still show the owned state or a leading part of it.
                var rolledBack = await TryRestoreOperationPreviousAsync(appliedEntries).ConfigureAwait(false);
                if (rolledBack)
                {
                    if (loadedJournal is null)
                    {
                        _journalStore.Delete();
                    }
                    else
                    {
                        _journalStore.Save(loadedJournal);
                    }
                }
                else
                {
                    // When rollback fails the new journal is kept but marked as needing recovery,
                    // so apply and restore are refused until RecoverPendingAsync has run.
                    _journalStore.Save(active with
                    {
                        Phase = DnsJournalPhase.RecoveryRequired,
                        UpdatedAt = _clock(),
                    });
                }

                if (!rolledBack)
                {
                    throw new DnsConfigurationException(
                        "dns_apply_rollback_failed",
                        "DNS apply failed and exact rollback requires recovery.",
                        exception);
                }

                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Rollback for apply: moves each entry to its previous state, expecting to find the owned one.
    /// </summary>
    private async Task<bool> TryRestoreOperationPreviousAsync(
        IReadOnlyList<DnsJournalAdapterEntry> entries)
        => await TryRestoreOperationStateAsync(
            entries,
            entry => entry.Previous,
            entry => entry.Owned).ConfigureAwait(false);

    /// <summary>
    /// Rollback for restore, the reverse: moves each entry back to its owned state, expecting to
    /// find the previous one.
    /// </summary>
    private async Task<bool> TryRestoreOperationOwnedAsync(
        IReadOnlyList<DnsJournalAdapterEntry> entries)
        => await TryRestoreOperationStateAsync(
            entries,
            entry => entry.Owned,
            entry => entry.Previous).ConfigureAwait(false);

    /// <summary>
    /// Rollback that reports its outcome as a boolean and does not throw. It rereads the adapters,
    /// plans a conditional per-family change toward the target snapshot, sends one flushed batch if
    /// needed and rereads again; it returns true only when every entry then matches its target.
    /// </summary>
    private async Task<bool> TryRestoreOperationStateAsync(
        IReadOnlyList<DnsJournalAdapterEntry> entries,
        Func<DnsJournalAdapterEntry, DnsAdapterSnapshot> targetSelector,
        Func<DnsJournalAdapterEntry, DnsAdapterSnapshot> expectedSelector)
    {
        try
        {
            // CancellationToken.None is passed to every call here, so the caller's token cannot
            // stop a rollback started by the caller's own failure.
            var current = await ReadByIdentityAsync(
                entries.Select(entry => entry.Original.InterfaceId),
                CancellationToken.None).ConfigureAwait(false);
            // A missing adapter means the rollback cannot be exact, so it gives up before changing
            // anything.
            if (current.Count != entries.Count)
            {
                return false;
            }

            var mutations = new List<DnsMutationCommand>();
            foreach (var entry in entries)
            {
                var actual = current.Single(snapshot => string.Equals(
                    snapshot.InterfaceId,
                    entry.Original.InterfaceId,
                    StringComparison.OrdinalIgnoreCase));
                // One conflicting family on any adapter aborts the whole rollback before any
                // command is sent.
                if (!TryPlanConditionalRestore(
                        actual,
                        targetSelector(entry),
                        expectedSelector(entry),
                        allowOriginalTransition: false,
                        mutations))
                {
                    return false;
                }
            }

            if (mutations.Count > 0)
            {
                await _commandRunner.RunAsync(
                    new DnsMutationBatch(Guid.NewGuid(), mutations, FlushCache: true),
                    CancellationToken.None).ConfigureAwait(false);
            }

            var verified = await ReadByIdentityAsync(
                entries.Select(entry => entry.Original.InterfaceId),
                CancellationToken.None).ConfigureAwait(false);
            // Success is judged on the reread state, not on the runner completing.
            return entries.All(entry => verified.Any(actual =>
                actual.ConfigurationEquals(targetSelector(entry))));
        }
        catch
        {
            // Any exception, from the reader or the runner, is reported as a failed rollback.
            return false;
        }
    }

    /// <summary>
    /// Plans and runs a return to the original snapshot for each journalled adapter that is still
    /// present. Adapters missing from the adapter source are listed as stale and left alone;
    /// adapters whose live state matches no accepted state are listed as conflicts. The attempt
    /// succeeds only when every eligible adapter reads back as its original state.
    /// </summary>
    private async Task<RecoveryAttempt> RestoreEntriesToOriginalAsync(
        DnsTransactionJournal journal,
        IReadOnlyList<DnsJournalAdapterEntry> entries,
        CancellationToken cancellationToken)
    {
        // Adapters are grouped by identity and the first of each group kept, so duplicate
        // identities from the source do not throw.
        var adapters = _adapterSource.GetAdapters();
        var byId = adapters.GroupBy(adapter => adapter.InterfaceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var stale = entries
            .Select(entry => entry.Original.InterfaceId)
            .Where(id => !byId.ContainsKey(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var present = entries.Where(entry => byId.ContainsKey(entry.Original.InterfaceId)).ToArray();
        // Live state is read only for present adapters, using the adapter objects from this
        // discovery pass.
        var current = await _stateReader.ReadAsync(present.Select(entry => byId[entry.Original.InterfaceId]).ToArray(), cancellationToken)
            .ConfigureAwait(false);
        var mutations = new List<DnsMutationCommand>();
        var conflicts = new List<string>();
        var eligible = new List<string>();

        foreach (var entry in present)
        {
            var actual = current.Single(snapshot => string.Equals(snapshot.InterfaceId, entry.Original.InterfaceId, StringComparison.OrdinalIgnoreCase));
            var entryMutations = new List<DnsMutationCommand>();
            // A live static list that is a leading part of the original's list is accepted only
            // when the journal is already in the recovery-required phase.
            if (!TryPlanRecoveryRestore(
                    actual,
                    entry,
                    allowOriginalTransition: journal.Phase == DnsJournalPhase.RecoveryRequired,
                    entryMutations))
            {
                conflicts.Add(entry.Original.InterfaceId);
                continue;
            }

            mutations.AddRange(entryMutations);
            eligible.Add(entry.Original.InterfaceId);
        }

        // With nothing eligible, no write or command happens and the attempt counts as succeeded,
        // leaving the status to the conflict and stale counts.
        if (eligible.Count == 0)
        {
            return new RecoveryAttempt(true, Array.Empty<string>(), conflicts, stale);
        }

        // The phase is set to recovery-required before the batch, so an interruption leaves the
        // journal flagged.
        _journalStore.Save(journal with
        {
            Phase = DnsJournalPhase.RecoveryRequired,
            UpdatedAt = _clock(),
        });

        try
        {
            // An eligible adapter whose families already equal the original needs no command, so
            // the batch may be skipped while the read-back still runs.
            if (mutations.Count > 0)
            {
                await _commandRunner.RunAsync(
                    new DnsMutationBatch(Guid.NewGuid(), mutations, FlushCache: true),
                    cancellationToken).ConfigureAwait(false);
            }

            // Each eligible adapter counts as restored only if some reread snapshot equals its
            // original; a partial success returns the restored subset with Succeeded false.
            var verified = await ReadByIdentityAsync(eligible, cancellationToken).ConfigureAwait(false);
            var restored = eligible
                .Where(id =>
                {
                    var entry = entries.Single(candidate => string.Equals(candidate.Original.InterfaceId, id, StringComparison.OrdinalIgnoreCase));
                    return verified.Any(actual => actual.ConfigurationEquals(entry.Original));
                })
                .ToList();
            return new RecoveryAttempt(restored.Count == eligible.Count, restored, conflicts, stale);
        }
        catch
        {
            // On any exception nothing is reported as restored, so the whole journal stays.
            return new RecoveryAttempt(false, Array.Empty<string>(), conflicts, stale);
        }
    }

    /// <summary>
    /// Outcome of one recovery pass; the three lists hold interface identities.
    /// </summary>
    private sealed record RecoveryAttempt(
        bool Succeeded,
        IReadOnlyList<string> Restored,
        IReadOnlyList<string> Conflicts,
        IReadOnlyList<string> Stale);

    /// <summary>
    /// Plans IPv4 then IPv6 for one adapter into a scratch list and copies it out only when both
    /// families pass, so an IPv6 conflict leaves no IPv4 command behind.
    /// </summary>
    private static bool TryPlanRecoveryRestore(
        DnsAdapterSnapshot actual,
        DnsJournalAdapterEntry entry,
        bool allowOriginalTransition,
        ICollection<DnsMutationCommand> mutations)
    {
        var plan = new List<DnsMutationCommand>();
        if (!TryPlanFamilyRecovery(
                actual,
                actual.Ipv4,
                entry.Original.Ipv4,
                entry.Previous.Ipv4,
                entry.Owned.Ipv4,
                allowOriginalTransition,
                plan) ||
            !TryPlanFamilyRecovery(
                actual,
                actual.Ipv6,
                entry.Original.Ipv6,
                entry.Previous.Ipv6,
                entry.Owned.Ipv6,
                allowOriginalTransition,
                plan))
        {
            return false;
        }

        foreach (var command in plan)
        {
            mutations.Add(command);
        }

        return true;
    }

    /// <summary>
    /// A family already equal to the original needs no command. Otherwise it is accepted when it
    /// equals the owned or previous state, or holds a leading part of either static list, or, when
    /// allowed, of the original's list; then a command setting the original is added.
    /// </summary>
    private static bool TryPlanFamilyRecovery(
        DnsAdapterSnapshot actualAdapter,
        DnsFamilySnapshot actual,
        DnsFamilySnapshot original,
        DnsFamilySnapshot previous,
        DnsFamilySnapshot owned,
        bool allowOriginalTransition,
        ICollection<DnsMutationCommand> mutations)
    {
        if (actual.ConfigurationEquals(original))
        {
            return true;
        }

        var acceptsApplyMutation = actual.ConfigurationEquals(owned) ||
                                   actual.ConfigurationEquals(previous) ||
                                   IsStaticPrefix(actual, owned) ||
                                   IsStaticPrefix(actual, previous) ||
                                   (allowOriginalTransition && IsStaticPrefix(actual, original));
        if (!acceptsApplyMutation)
        {
            return false;
        }

        mutations.Add(ToCommand(actualAdapter, original));
        return true;
    }

    /// <summary>
    /// Plans a per-family move to the target for one adapter, accepting a family that already
    /// equals the target or still shows the expected owned state or a leading part of it. The IPv4
    /// command is added before IPv6 is checked, so a failed result can leave entries in the list;
    /// the callers shown discard it on failure.
    /// </summary>
    private static bool TryPlanConditionalRestore(
        DnsAdapterSnapshot actual,
        DnsAdapterSnapshot target,
        DnsAdapterSnapshot owned,
        bool allowOriginalTransition,
        ICollection<DnsMutationCommand> mutations)
    {
        bool PlanFamily(DnsFamilySnapshot currentFamily, DnsFamilySnapshot desiredFamily, DnsFamilySnapshot expectedOwned)
        {
            if (currentFamily.ConfigurationEquals(desiredFamily))
            {
                return true;
            }

            var acceptsApplyMutation = currentFamily.ConfigurationEquals(expectedOwned) ||
                                       IsStaticPrefix(currentFamily, expectedOwned) ||
                                       (allowOriginalTransition && IsStaticPrefix(currentFamily, desiredFamily));
            if (!acceptsApplyMutation)
            {
                return false;
            }

            mutations.Add(ToCommand(actual, desiredFamily));
            return true;
        }

        return PlanFamily(actual.Ipv4, target.Ipv4, owned.Ipv4) &&
               PlanFamily(actual.Ipv6, target.Ipv6, owned.Ipv6);
    }

    private static bool IsStaticPrefix(DnsFamilySnapshot actual, DnsFamilySnapshot expected)
    {
        var current = actual.Validate();
        var target = expected.Validate();
        return current.Source == DnsConfigurationSource.Static &&
               target.Source == DnsConfigurationSource.Static &&
               current.AddressFamily == target.AddressFamily &&
               current.ServerAddresses.Length > 0 &&
               current.ServerAddresses.Length < target.ServerAddresses.Length &&
               current.ServerAddresses.SequenceEqual(
                   target.ServerAddresses.Take(current.ServerAddresses.Length),
                   StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The command carries both the identity and the index of the given adapter snapshot, plus the
    /// desired family after Validate.
    /// </summary>
    private static DnsMutationCommand ToCommand(DnsAdapterSnapshot currentAdapter, DnsFamilySnapshot desired)
        => new(currentAdapter.InterfaceId, currentAdapter.InterfaceIndex, desired.Validate());

    /// <summary>
    /// Emits one command per family whose desired state differs from the entry's previous snapshot;
    /// the flags pick the original, previous or owned snapshot as desired, with original taking
    /// precedence.
    /// </summary>
    private static DnsMutationCommand[] BuildCommands(
        IReadOnlyList<DnsJournalAdapterEntry> entries,
        bool useOriginal,
        bool usePrevious)
    {
        var commands = new List<DnsMutationCommand>();
        foreach (var entry in entries)
        {
            // Commands are measured against the previous snapshot, which also supplies the adapter
            // identity and index.
            var currentState = entry.Previous;
            var desired = useOriginal
                ? entry.Original
                : usePrevious
                    ? entry.Previous
                    : entry.Owned;
            if (!currentState.Ipv4.ConfigurationEquals(desired.Ipv4))
            {
                commands.Add(ToCommand(currentState, desired.Ipv4));
            }

            if (!currentState.Ipv6.ConfigurationEquals(desired.Ipv6))
            {
                commands.Add(ToCommand(currentState, desired.Ipv6));
            }
        }

        return commands.ToArray();
    }

    private static DnsAdapterSnapshot CreateDesired(DnsAdapterSnapshot current, IReadOnlyList<DnsServerAddress> servers)
    {
        var ipv4 = servers.Where(server => server.AddressFamily == AddressFamily.InterNetwork).Select(server => server.Value).ToArray();
        var ipv6 = servers.Where(server => server.AddressFamily == AddressFamily.InterNetworkV6).Select(server => server.Value).ToArray();
        return current with
        {
            Ipv4 = ipv4.Length == 0
                ? current.Ipv4
                : new DnsFamilySnapshot(AddressFamily.InterNetwork, DnsConfigurationSource.Static, ipv4),
            Ipv6 = ipv6.Length == 0
                ? current.Ipv6
                : new DnsFamilySnapshot(AddressFamily.InterNetworkV6, DnsConfigurationSource.Static, ipv6),
        };
    }

    /// <summary>
    /// Without indexes it takes all active configurable adapters and fails if there are none. With
    /// indexes, the distinct set must number one to thirty-two, all positive, and each must match a
    /// configurable adapter; for example [7, 7, 12] becomes [7, 12] and fails if 12 cannot be
    /// configured.
    /// </summary>
    private IReadOnlyList<DnsNetworkAdapter> ResolveTargets(IEnumerable<int>? requestedIndexes)
    {
        var available = _adapterSource.GetAdapters();
        if (requestedIndexes is null)
        {
            var defaults = available.Where(adapter => adapter.IsActive && adapter.CanConfigure).ToArray();
            if (defaults.Length == 0)
            {
                throw new DnsConfigurationException(
                    "no_active_adapter",
                    "No active configurable network adapter was found.");
            }

            return defaults;
        }

        var indexes = requestedIndexes.Distinct().ToArray();
        if (indexes.Length is < 1 or > 32 || indexes.Any(index => index <= 0))
        {
            throw new DnsConfigurationException(
                "invalid_adapter",
                "The selected network interface index is invalid.");
        }

        // Duplicate indexes from the adapter source collapse to the first adapter, so building the
        // lookup does not throw.
        var byIndex = available
            .Where(adapter => adapter.CanConfigure)
            .GroupBy(adapter => adapter.InterfaceIndex)
            .ToDictionary(group => group.Key, group => group.First());
        if (indexes.Any(index => !byIndex.ContainsKey(index)))
        {
            throw new DnsConfigurationException(
                "invalid_adapter",
                "A selected network adapter is no longer available.");
        }

        return indexes.Select(index => byIndex[index]).ToArray();
    }

    /// <summary>
    /// Rediscovers adapters and reads only those whose identity is in the set, so callers compare
    /// the result count with their own to detect an adapter that has gone away.
    /// </summary>
    private async Task<IReadOnlyList<DnsAdapterSnapshot>> ReadByIdentityAsync(
        IEnumerable<string> interfaceIds,
        CancellationToken cancellationToken)
    {
        var identities = interfaceIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var targets = _adapterSource.GetAdapters().Where(adapter => identities.Contains(adapter.InterfaceId)).ToArray();
        return await _stateReader.ReadAsync(targets, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same identity filter as ReadByIdentityAsync, but returns adapter descriptions without
    /// reading DNS state.
    /// </summary>
    private IReadOnlyList<DnsNetworkAdapter> ResolveExistingByIdentity(IEnumerable<string> interfaceIds)
    {
        var identities = interfaceIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return _adapterSource.GetAdapters()
            .Where(adapter => identities.Contains(adapter.InterfaceId))
            .ToArray();
    }

    /// <summary>
    /// Deletes the journal when no entries remain; otherwise saves the rest in the
    /// recovery-required phase with a new update time.
    /// </summary>
    private void PersistRemainingOrDelete(DnsTransactionJournal journal, ISet<string> restored)
    {
        var remaining = journal.Adapters
            .Where(entry => !restored.Contains(entry.Original.InterfaceId))
            .ToArray();
        if (remaining.Length == 0)
        {
            _journalStore.Delete();
            return;
        }

        _journalStore.Save(journal with
        {
            Phase = DnsJournalPhase.RecoveryRequired,
            UpdatedAt = _clock(),
            Adapters = remaining,
        });
    }

    /// <summary>
    /// Commits a verified restore and returns whether any restored adapter keeps an entry. Restored
    /// entries are removed; one whose previous state differed from its original is re-added as
    /// original, original and the verified live state, so the adapter can step back once more.
    /// </summary>
    private bool CommitRestoredPrevious(
        DnsTransactionJournal journal,
        IReadOnlyList<DnsJournalAdapterEntry> restoredEntries,
        IReadOnlyList<DnsAdapterSnapshot> verified)
    {
        var restoredIds = restoredEntries.Select(entry => entry.Original.InterfaceId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var remaining = journal.Adapters.Where(entry => !restoredIds.Contains(entry.Original.InterfaceId)).ToList();
        // Example: an entry O, A, B just restored to A becomes O, O and the read-back A; an entry
        // O, O, A just restored to O is dropped.
        foreach (var entry in restoredEntries)
        {
            if (!entry.Previous.ConfigurationEquals(entry.Original))
            {
                var actual = verified.Single(actual => string.Equals(actual.InterfaceId, entry.Original.InterfaceId, StringComparison.OrdinalIgnoreCase));
                remaining.Add(new DnsJournalAdapterEntry(entry.Original, entry.Original, actual));
            }
        }

        // An empty journal is deleted and nothing is retained.
        if (remaining.Count == 0)
        {
            _journalStore.Delete();
            return false;
        }

        // Remaining entries return to the active phase, since every restored adapter was verified.
        _journalStore.Save(journal with
        {
            Phase = DnsJournalPhase.Active,
            UpdatedAt = _clock(),
            Adapters = remaining.ToArray(),
        });
        return remaining.Any(entry => restoredIds.Contains(entry.Original.InterfaceId));
    }

    /// <summary>
    /// Checks disposal before and after waiting; if the instance was disposed during the wait, the
    /// slot is released before throwing so it is not left held.
    /// </summary>
    private async Task EnterGateAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
        }
        catch
        {
            _gate.Release();
            throw;
        }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposeState) != 0, this);

    /// <summary>
    /// Only sets the flag; the semaphore is not disposed, and an operation already inside the gate
    /// does not check the flag again.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _disposeState, 1);
}
