/*
 * Runs a launcher self-update as a transaction saved to a state store, with a way to roll back.
 * PrepareAndLaunchAsync checks the downloaded release and reverifies the installed build's own
 * installer as the rollback artifact. It then stages the target installer and saves a Prepared
 * transaction, and starts a guardian before it launches the installer. RunGuardianAsync polls the
 * shared state until RunHealthHandshakeAsync, run by the newly started build, records success, or
 * until the deadline passes; it then launches the prior installer once. InspectStartupAsync sorts
 * each launcher start into a handshake, cleanup, waiting or a recovery-required result. Every
 * change after the first save goes through Mutate, a compare-and-save loop keyed by a generation
 * counter, so concurrent writers cannot overwrite each other.
 */
using System.IO;
using System.Text.Json;
using BelneDor.Core.Distribution;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Updates;

/// <summary>
/// Outcome of a startup inspection: how the launcher should continue, plus a string code naming the
/// reason.
/// </summary>
internal sealed record LauncherRecoveryStartupResult(LauncherRecoveryStartupDisposition Disposition, string Code);

/// <summary>
/// IsReadyAsync fulfils the readiness interface; the internal methods are the entry points for
/// preparing, confirming health, guarding and inspecting startup.
/// </summary>
public sealed class LauncherUpdateRecoveryManager : ILauncherForcedUpdateReadiness
{
    /// <summary>
    /// Time the target build has to confirm health before the guardian rolls back; a rollback gets
    /// a fresh window of the same length.
    /// </summary>
    internal static readonly TimeSpan DefaultHealthTimeout = TimeSpan.FromMinutes(8);
    /// <summary>
    /// Upper bound on each guardian sleep between state reads.
    /// </summary>
    internal static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(2);

    private readonly LauncherBuildInfo _build;
    private readonly ILauncherUpdateRecoveryStateStore _store;
    private readonly ILauncherUpdateTrust _trust;
    private readonly ILauncherUpdateRecoveryPlatform _platform;
    private readonly TimeSpan _healthTimeout;
    private readonly TimeSpan _pollInterval;

    internal LauncherUpdateRecoveryManager(
        LauncherBuildInfo build,
        ILauncherUpdateRecoveryStateStore store,
        ILauncherUpdateTrust trust,
        ILauncherUpdateRecoveryPlatform platform,
        TimeSpan? healthTimeout = null,
        TimeSpan? pollInterval = null)
    {
        _build = build;
        _store = store;
        _trust = trust;
        _platform = platform;
        _healthTimeout = healthTimeout ?? DefaultHealthTimeout;
        _pollInterval = pollInterval ?? DefaultPollInterval;
        // The timeout must lie between 10 s and 1 h, and the interval must be above zero and no
        // longer than the timeout. The 8 min / 2 s defaults pass, but a 30 s interval with a 20 s
        // timeout throws. The exception names healthTimeout even when the interval is the bad
        // value.
        if (_healthTimeout < TimeSpan.FromSeconds(10) || _healthTimeout > TimeSpan.FromHours(1) ||
            _pollInterval <= TimeSpan.Zero || _pollInterval > _healthTimeout)
        {
            throw new ArgumentOutOfRangeException(nameof(healthTimeout));
        }
    }

    /// <summary>
    /// Wires the Windows implementations with default timings; the Authenticode verifier is handed
    /// to the trust component.
    /// </summary>
    public static LauncherUpdateRecoveryManager CreateProduction(LauncherBuildInfo build)
    {
        var verifier = new WindowsAuthenticodeInstallerVerifier();
        return new LauncherUpdateRecoveryManager(
            build, new DpapiLauncherUpdateRecoveryStateStore(), new WindowsLauncherUpdateTrust(verifier), new WindowsLauncherUpdateRecoveryPlatform());
    }

    /// <summary>
    /// Checks the running executable against this build's own version; it returns nothing, so a
    /// failure can only surface as an exception.
    /// </summary>
    internal void VerifyRuntimeTrust()
        => _trust.VerifyRunningBinary(_build, _trust.CurrentExecutablePath, _build.Version);

    /// <summary>
    /// True only when the release is on this channel and the state is readable with no active
    /// transaction. The recorded installer must also match the running version, so a rollback is
    /// possible, and the release must not be the target that last failed. Any exception during
    /// reverification yields false instead of propagating.
    /// </summary>
    public async Task<bool> IsReadyAsync(VerifiedAppRelease release, CancellationToken cancellationToken)
    {
        if (!string.Equals(release.Channel, _build.Channel, StringComparison.Ordinal))
        {
            return false;
        }

        var read = _store.Load();
        // The failed-target block holds only while ConsecutiveTargetFailures is above zero; a
        // confirmed update resets it to zero in the handshake.
        if (read.IsCorrupt || read.State.ActiveTransaction is not null ||
            read.State.CurrentInstaller is not { } artifact ||
            !string.Equals(artifact.Version, _build.Version, StringComparison.Ordinal) ||
            (read.State.ConsecutiveTargetFailures > 0 &&
             string.Equals(read.State.LastFailedTargetVersion, release.Version, StringComparison.Ordinal)))
        {
            return false;
        }

        try
        {
            _trust.VerifyRunningBinary(_build, _trust.CurrentExecutablePath, _build.Version);
            return await _trust.ReverifyArtifactAsync(artifact, _build.RequiresAuthenticode, cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the process id of the launched installer; on success the transaction is left active
    /// for the guardian and the handshake.
    /// </summary>
    internal async Task<int> PrepareAndLaunchAsync(DownloadedAppRelease downloaded, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(downloaded);
        var release = downloaded.Release;
        // Only strictly newer versions on the same channel are accepted; with build 2.3.0 and
        // release 2.3.0 the compare gives 0 and the call throws.
        if (!string.Equals(release.Channel, _build.Channel, StringComparison.Ordinal) ||
            SemanticVersionComparer.Compare(release.Version, _build.Version) <= 0)
        {
            throw new DownloadEngineException("update_recovery_release_mismatch");
        }

        // The downloaded file is checked against the release metadata again just before use,
        // because it may have changed after download.
        if (!await PackageFileSafety.MatchesAsync(downloaded.InstallerPath, release.Installer, cancellationToken)
            .ConfigureAwait(false))
        {
            throw new DownloadEngineException("installer_changed_after_download");
        }

        // The running binary is verified before anything is saved, so a failed check leaves the
        // state untouched.
        _trust.VerifyRunningBinary(_build, _trust.CurrentExecutablePath, _build.Version);
        var initial = ReadRequired();
        if (initial.State.ActiveTransaction is not null)
        {
            throw new DownloadEngineException("update_recovery_already_active");
        }

        // Loop guard: a version whose last attempt failed is refused while the failure counter is
        // above zero.
        if (string.Equals(initial.State.LastFailedTargetVersion, release.Version, StringComparison.Ordinal) &&
            initial.State.ConsecutiveTargetFailures > 0)
        {
            throw new DownloadEngineException("update_recovery_loop_blocked");
        }

        // The prior installer is the only way back. It must exist, match the running version and
        // pass reverification before the update can start.
        var prior = initial.State.CurrentInstaller ?? throw new DownloadEngineException("update_recovery_prior_artifact_unavailable");
        if (!string.Equals(prior.Version, _build.Version, StringComparison.Ordinal) ||
            !await _trust.ReverifyArtifactAsync(prior, _build.RequiresAuthenticode, cancellationToken).ConfigureAwait(false))
        {
            throw new DownloadEngineException("update_recovery_prior_artifact_untrusted");
        }

        // One id ties together the staged installer, the guardian snapshot, the RunOnce entry and
        // both launches.
        var transactionId = Guid.NewGuid();
        var target = await _trust.StageInstallerAsync(
            downloaded.InstallerPath, release.Version, transactionId, release.Id, release.SignedPayloadSha256,
            _build, _build.RequiresAuthenticode, cancellationToken).ConfigureAwait(false);
        // The staged copy must match the release's declared size and hash exactly; ordinal
        // comparison makes the hash text case-sensitive.
        if (target.SizeBytes != release.Installer.SizeBytes ||
            !string.Equals(target.Sha256, release.Installer.Sha256, StringComparison.Ordinal))
        {
            throw new DownloadEngineException("update_recovery_target_artifact_untrusted");
        }

        // The guardian runs from a snapshot path from the platform; the path is stored in the
        // transaction so later starts can relaunch or delete it.
        var expected = _trust.CurrentExecutablePath;
        var guardianPath = _platform.CreateGuardianSnapshot(transactionId, expected);
        var now = _platform.UtcNow;
        // AttemptSequence is one more than the last, and checked arithmetic throws on overflow.
        // The deadline is start time plus the health timeout, e.g. t + 8 minutes with the
        // defaults.
        var transaction = new LauncherUpdateTransaction(
            transactionId, checked(initial.State.LastAttemptSequence + 1), release.Id,
            _build.Version, release.Version, release.Channel, expected, guardianPath, target, prior,
            LauncherUpdateRecoveryPhase.Prepared, null, null, now, now.Add(_healthTimeout), false, null);
        // A single save with no retry: if another writer changed the state after ReadRequired, the
        // store's generation conflict propagates to the caller.
        SaveFrom(initial, initial.State with
        {
            LastAttemptSequence = transaction.AttemptSequence,
            ActiveTransaction = transaction
        });

        // Once the installer has started, the transaction belongs to the guardian, so later
        // failures skip the cleanup below.
        var installerLaunched = false;
        try
        {
            // RunOnce and the guardian are set up before the installer starts, so a watcher exists
            // before the launcher files can be replaced.
            _platform.RegisterRunOnce(guardianPath, transactionId);
            var guardianPid = _platform.LaunchGuardian(guardianPath, transactionId);
            // The guardian pid is saved so startup inspection can tell whether the guardian is
            // still alive.
            MutateActive(transactionId, active => active with { GuardianProcessId = guardianPid });
            var installerPid = _platform.LaunchInstaller(target.Path, transactionId);
            installerLaunched = true;
            MutateActive(transactionId, active => active with
            {
                Phase = LauncherUpdateRecoveryPhase.InstallerLaunched,
                InstallerProcessId = installerPid
            });
            return installerPid;
        }
        catch
        {
            // Before launch, a failure marks the transaction Cancelled, removes RunOnce and
            // deletes the guardian snapshot, then rethrows. After launch, the record keeps its
            // phase and the guardian deals with the deadline.
            if (!installerLaunched)
            {
                TryMarkCancelled(transactionId, "update_installer_handoff_failed");
                _platform.RemoveRunOnce(transactionId);
                _platform.CleanupGuardian(guardianPath);
            }
            throw;
        }
    }

    /// <summary>
    /// Returns 0 when the running build's health is recorded or was already recorded, 20 for an
    /// empty id and 21 for any failure. The saved phase decides whether this confirms the target or
    /// the rollback.
    /// </summary>
    internal async Task<int> RunHealthHandshakeAsync(Guid transactionId, CancellationToken cancellationToken)
    {
        if (transactionId == Guid.Empty)
        {
            return 20;
        }

        try
        {
            var read = ReadRequired();
            var transaction = RequireTransaction(read.State, transactionId);
            // Rollback mode means RollbackLaunched, or RecoveryRequired after a rollback was
            // attempted; && binds tighter than || here.
            var rollback = transaction.Phase is LauncherUpdateRecoveryPhase.RollbackLaunched ||
                           transaction.Phase is LauncherUpdateRecoveryPhase.RecoveryRequired &&
                           transaction.RollbackAttempted;
            // A terminal phase that already matches the running version returns success again, so
            // a repeated handshake is harmless.
            if (transaction.Phase == LauncherUpdateRecoveryPhase.TargetHealthy &&
                string.Equals(_build.Version, transaction.TargetVersion, StringComparison.Ordinal))
            {
                return 0;
            }

            if (transaction.Phase == LauncherUpdateRecoveryPhase.RolledBack
                && string.Equals(_build.Version, transaction.FromVersion, StringComparison.Ordinal))
            {
                return 0;
            }

            // The running build must be the version this mode expects; a rollback from 1.5.0 to
            // 1.4.0 expects 1.4.0 on the transaction's channel.
            var expectedVersion = rollback ? transaction.FromVersion : transaction.TargetVersion;
            if (!string.Equals(_build.Channel, transaction.Channel, StringComparison.Ordinal) ||
                !string.Equals(_build.Version, expectedVersion, StringComparison.Ordinal))
            {
                throw new DownloadEngineException("update_health_version_mismatch");
            }

            if (rollback)
            {
                // Confirming a rollback reverifies the prior artifact and the running binary at
                // the recorded path as FromVersion before anything is written.
                var prior = transaction.PriorInstaller ?? throw new DownloadEngineException("update_recovery_prior_artifact_unavailable");
                if (!await _trust.ReverifyArtifactAsync(prior, RequiresAuthenticode(transaction.Channel), cancellationToken)
                    .ConfigureAwait(false))
                {
                    throw new DownloadEngineException("update_recovery_prior_artifact_untrusted");
                }

                _trust.VerifyRunningBinary(_build, transaction.ExpectedExecutablePath, transaction.FromVersion);
                // Records RolledBack, makes the prior installer current again and marks the target
                // as failed. The counter is capped at 8: a count of 8 stays 8.
                MutateActive(transactionId, active => active with
                {
                    Phase = LauncherUpdateRecoveryPhase.RolledBack,
                    FailureCode = "update_target_health_failed"
                }, state => state with
                {
                    CurrentInstaller = prior,
                    LastFailedTargetVersion = transaction.TargetVersion,
                    ConsecutiveTargetFailures = Math.Min(8, state.ConsecutiveTargetFailures + 1),
                    LastCommittedVersion = transaction.FromVersion
                });
            }
            else
            {
                // The target path refuses any transaction that went through rollback or was
                // cancelled, so such a handoff can never be confirmed as healthy later.
                if (transaction.RollbackAttempted ||
                    transaction.Phase is LauncherUpdateRecoveryPhase.RolledBack
                        or LauncherUpdateRecoveryPhase.Cancelled)
                {
                    throw new DownloadEngineException("update_health_phase_invalid");
                }

                if (!await _trust.ReverifyArtifactAsync(transaction.TargetInstaller, RequiresAuthenticode(transaction.Channel),
                    cancellationToken).ConfigureAwait(false))
                {
                    throw new DownloadEngineException("update_recovery_target_artifact_untrusted");
                }

                _trust.VerifyRunningBinary(_build, transaction.ExpectedExecutablePath, transaction.TargetVersion);
                // Success clears failure tracking, and the target installer becomes the rollback
                // artifact for the next update.
                MutateActive(transactionId, active => active with
                {
                    Phase = LauncherUpdateRecoveryPhase.TargetHealthy,
                    FailureCode = null
                }, state => state with
                {
                    CurrentInstaller = transaction.TargetInstaller,
                    LastFailedTargetVersion = null,
                    ConsecutiveTargetFailures = 0,
                    LastCommittedVersion = transaction.TargetVersion
                });
            }

            // RunOnce is removed only after the state commit; the transaction stays active until
            // InspectStartupAsync clears it once the guardian has exited.
            _platform.RemoveRunOnce(transactionId);
            return 0;
        }
        catch
        {
            // All failures collapse to 21; if the failure came before MutateActive, the saved
            // state is unchanged.
            return 21;
        }
    }

    /// <summary>
    /// Return codes: 0 healthy or rolled back, 30 empty id, 31 cancelled transaction, 32 installer
    /// still running, 33 rollback timed out, 34 prior untrusted, 35 token cancelled, 36 other
    /// error.
    /// </summary>
    internal async Task<int> RunGuardianAsync(Guid transactionId, CancellationToken cancellationToken)
    {
        if (transactionId == Guid.Empty)
        {
            return 30;
        }

        try
        {
            while (true)
            {
                var read = ReadRequired();
                var transaction = RequireTransaction(read.State, transactionId);
                // State is read again on every pass, so phase changes written by the handshake
                // elsewhere are seen.
                if (transaction.Phase is LauncherUpdateRecoveryPhase.TargetHealthy or LauncherUpdateRecoveryPhase.RolledBack)
                {
                    _platform.RemoveRunOnce(transactionId);
                    return 0;
                }

                if (transaction.Phase == LauncherUpdateRecoveryPhase.Cancelled)
                {
                    _platform.RemoveRunOnce(transactionId);
                    return 31;
                }

                var now = _platform.UtcNow;
                // Sleeps the smaller of the time left and the poll interval. With 3 s left and a 2
                // s interval it sleeps 2 s, then 1 s, then reaches the deadline.
                if (now < transaction.Deadline)
                {
                    var remaining = transaction.Deadline - now;
                    await _platform.DelayAsync(remaining < _pollInterval ? remaining : _pollInterval, cancellationToken)
                        .ConfigureAwait(false);
                    continue;
                }

                // If the installer is still running at the deadline, no rollback starts. The
                // transaction becomes RecoveryRequired and the guardian is registered again for a
                // later run.
                if (transaction.InstallerProcessId is { } installerPid && _platform.IsProcessRunning(installerPid))
                {
                    MutateActive(transactionId, active => active with
                    {
                        Phase = LauncherUpdateRecoveryPhase.RecoveryRequired,
                        FailureCode = active.RollbackAttempted ? "update_rollback_installer_timeout" : "update_target_installer_timeout"
                    });
                    _platform.RegisterRunOnce(transaction.GuardianExecutablePath, transactionId);
                    return 32;
                }

                // A second expiry after a rollback ends the loop without another attempt, so each
                // transaction gets at most one rollback.
                if (transaction.RollbackAttempted)
                {
                    MutateActive(transactionId, active => active with
                    {
                        Phase = LauncherUpdateRecoveryPhase.RecoveryRequired,
                        FailureCode = "update_rollback_health_timeout"
                    });
                    _platform.RemoveRunOnce(transactionId);
                    return 33;
                }

                // The first expiry with no running installer starts a rollback, but only if the
                // prior artifact still reverifies.
                var prior = transaction.PriorInstaller ?? throw new DownloadEngineException("update_recovery_prior_artifact_unavailable");
                if (!await _trust.ReverifyArtifactAsync(prior, RequiresAuthenticode(transaction.Channel), cancellationToken)
                    .ConfigureAwait(false))
                {
                    MutateActive(transactionId, active => active with
                    {
                        Phase = LauncherUpdateRecoveryPhase.RecoveryRequired,
                        FailureCode = "update_recovery_prior_artifact_untrusted"
                    });
                    _platform.RemoveRunOnce(transactionId);
                    return 34;
                }

                // The rollback is committed before launch: RollbackAttempted is set, a fresh
                // deadline starts, and the target is recorded as failed. The old installer pid is
                // cleared so it is not checked against the new deadline.
                var rollbackStartedAt = _platform.UtcNow;
                MutateActive(transactionId, active => active with
                {
                    Phase = LauncherUpdateRecoveryPhase.RollbackLaunched,
                    RollbackAttempted = true,
                    Deadline = rollbackStartedAt.Add(_healthTimeout),
                    InstallerProcessId = null,
                    FailureCode = "update_target_health_timeout"
                }, state => state with
                {
                    LastFailedTargetVersion = transaction.TargetVersion,
                    ConsecutiveTargetFailures = Math.Min(8, state.ConsecutiveTargetFailures + 1)
                });
                // After the rollback installer starts, its pid is saved and the loop continues
                // against the new deadline.
                var rollbackPid = _platform.LaunchInstaller(prior.Path, transactionId);
                MutateActive(transactionId, active => active with { InstallerProcessId = rollbackPid });
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including during DelayAsync, returns 35 and leaves the state as it
            // was.
            return 35;
        }
        catch
        {
            return 36;
        }
    }

    /// <summary>
    /// Verifies the running binary and then sorts the active transaction. Any exception gives
    /// RecoveryRequired with the engine error code, or a generic code for other errors.
    /// </summary>
    internal async Task<LauncherRecoveryStartupResult> InspectStartupAsync(CancellationToken cancellationToken)
    {
        try
        {
            _trust.VerifyRunningBinary(_build, _trust.CurrentExecutablePath, _build.Version);
            var transaction = ReadRequired().State.ActiveTransaction;
            if (transaction is null)
            {
                return new LauncherRecoveryStartupResult(
                    LauncherRecoveryStartupDisposition.Proceed, "update_recovery_clear");
            }

            // This build is the update target and no rollback has happened, so the handshake runs
            // in this process.
            var isTarget = string.Equals(_build.Channel, transaction.Channel, StringComparison.Ordinal) &&
                           string.Equals(_build.Version, transaction.TargetVersion, StringComparison.Ordinal) &&
                           !transaction.RollbackAttempted &&
                           transaction.Phase is LauncherUpdateRecoveryPhase.Prepared
                               or LauncherUpdateRecoveryPhase.InstallerLaunched
                               or LauncherUpdateRecoveryPhase.RecoveryRequired;
            if (isTarget)
            {
                return await RunHealthHandshakeAsync(transaction.Id, cancellationToken).ConfigureAwait(false) == 0
                    ? new LauncherRecoveryStartupResult(
                        LauncherRecoveryStartupDisposition.Proceed, "update_health_confirmed")
                    : new LauncherRecoveryStartupResult(
                        LauncherRecoveryStartupDisposition.RecoveryRequired, "update_health_failed");
            }

            // This build is the prior version after a rollback was launched, so it confirms the
            // rollback.
            var isRollback = string.Equals(_build.Channel, transaction.Channel, StringComparison.Ordinal) &&
                             string.Equals(_build.Version, transaction.FromVersion, StringComparison.Ordinal) &&
                             transaction.RollbackAttempted &&
                             transaction.Phase is LauncherUpdateRecoveryPhase.RollbackLaunched
                                 or LauncherUpdateRecoveryPhase.RecoveryRequired;
            if (isRollback)
            {
                return await RunHealthHandshakeAsync(transaction.Id, cancellationToken).ConfigureAwait(false) == 0
                    ? new LauncherRecoveryStartupResult(
                        LauncherRecoveryStartupDisposition.Proceed, "update_rollback_confirmed")
                    : new LauncherRecoveryStartupResult(
                        LauncherRecoveryStartupDisposition.RecoveryRequired, "update_rollback_health_failed");
            }

            // In a terminal phase, a live guardian keeps the record so it can read it. Once the
            // guardian is gone, RunOnce and the snapshot are removed and ActiveTransaction is
            // cleared by returning null.
            if (transaction.Phase is LauncherUpdateRecoveryPhase.TargetHealthy
                or LauncherUpdateRecoveryPhase.RolledBack
                or LauncherUpdateRecoveryPhase.Cancelled)
            {
                if (transaction.GuardianProcessId is { } guardianPid && _platform.IsProcessRunning(guardianPid))
                {
                    return new LauncherRecoveryStartupResult(
                        LauncherRecoveryStartupDisposition.Proceed, "update_recovery_terminal");
                }

                _platform.RemoveRunOnce(transaction.Id);
                _platform.CleanupGuardian(transaction.GuardianExecutablePath);
                MutateActive(transaction.Id, _ => null);
                return new LauncherRecoveryStartupResult(
                    LauncherRecoveryStartupDisposition.Proceed, "update_recovery_committed");
            }

            // The old version started while the update is still pending; it reports
            // UpdateInProgress and makes sure a guardian is watching. The channel is not compared
            // here.
            var isPrior = string.Equals(_build.Version, transaction.FromVersion, StringComparison.Ordinal) &&
                          !transaction.RollbackAttempted &&
                          transaction.Phase is LauncherUpdateRecoveryPhase.Prepared
                              or LauncherUpdateRecoveryPhase.InstallerLaunched
                              or LauncherUpdateRecoveryPhase.RecoveryRequired;
            if (isPrior)
            {
                EnsureGuardianRunning(transaction);
                return new LauncherRecoveryStartupResult(
                    LauncherRecoveryStartupDisposition.UpdateInProgress, "update_recovery_in_progress");
            }

            // Any other pairing, such as a third version or another channel, falls through to
            // recovery.
            return new LauncherRecoveryStartupResult(
                LauncherRecoveryStartupDisposition.RecoveryRequired, "update_recovery_state_mismatch");
        }
        catch (Exception exception)
        {
            return new LauncherRecoveryStartupResult(
                LauncherRecoveryStartupDisposition.RecoveryRequired,
                exception is DownloadEngineException downloadException ? downloadException.Code : "update_recovery_unavailable");
        }
    }

    /// <summary>
    /// Records the running signed build's installer as the rollback artifact. Builds that need no
    /// Authenticode return 0 without writing; any failure, including an active transaction, returns
    /// 40.
    /// </summary>
    internal async Task<int> RegisterCurrentSignedInstallerAsync(string installerPath, CancellationToken cancellationToken)
    {
        if (!_build.RequiresAuthenticode)
        {
            return 0;
        }

        try
        {
            _trust.VerifyRunningBinary(_build, _trust.CurrentExecutablePath, _build.Version);
            var artifact = await _trust.StageInstallerAsync(
                installerPath, _build.Version, Guid.NewGuid(), null, null, _build,
                requireAuthenticode: true, cancellationToken).ConfigureAwait(false);
            Mutate(state =>
            {
                // The check sits inside the mutation, so each retry tests it against freshly read
                // state.
                if (state.ActiveTransaction is not null)
                {
                    throw new DownloadEngineException("update_recovery_already_active");
                }

                return state with { CurrentInstaller = artifact, LastCommittedVersion = _build.Version };
            });
            return 0;
        }
        catch
        {
            return 40;
        }
    }

    /// <summary>
    /// Starts a guardian only when the saved pid is missing or no longer running; RunOnce is
    /// registered again first.
    /// </summary>
    private void EnsureGuardianRunning(LauncherUpdateTransaction transaction)
    {
        if (transaction.GuardianProcessId is { } pid && _platform.IsProcessRunning(pid))
        {
            return;
        }

        _platform.RegisterRunOnce(transaction.GuardianExecutablePath, transaction.Id);
        var guardianPid = _platform.LaunchGuardian(transaction.GuardianExecutablePath, transaction.Id);
        MutateActive(transaction.Id, active => active with { GuardianProcessId = guardianPid });
    }

    /// <summary>
    /// A corrupt state becomes an exception, which each caller's catch turns into its own code.
    /// </summary>
    private LauncherUpdateRecoveryStateRead ReadRequired()
    {
        var read = _store.Load();
        return read.IsCorrupt
            ? throw new DownloadEngineException("update_recovery_state_corrupt")
            : read;
    }

    /// <summary>
    /// Writes one generation ahead, using the read generation as the compare base.
    /// </summary>
    private void SaveFrom(LauncherUpdateRecoveryStateRead read, LauncherUpdateRecoveryState next)
        => _store.Save(next with { Generation = checked(read.State.Generation + 1) }, read.State.Generation);

    /// <summary>
    /// Optimistic concurrency with up to six read-mutate-save attempts. Only an
    /// InvalidDataException with the exact generation-conflict message is retried; other
    /// exceptions, including those from the mutation, propagate. Six conflicts in a row throw a
    /// contention error.
    /// </summary>
    private LauncherUpdateRecoveryState Mutate(Func<LauncherUpdateRecoveryState, LauncherUpdateRecoveryState> mutation)
    {
        for (var attempt = 0; attempt < 6; attempt++)
        {
            var read = ReadRequired();
            var next = mutation(read.State) with { Generation = checked(read.State.Generation + 1) };
            try
            {
                _store.Save(next, read.State.Generation);
                return next;
            }
            catch (InvalidDataException exception) when (
                string.Equals(exception.Message, "update_recovery_generation_conflict", StringComparison.Ordinal))
            {
                // A fresh read deliberately becomes the compare base. The guard
                // is never bypassed.
            }
        }

        throw new DownloadEngineException("update_recovery_contention");
    }

    /// <summary>
    /// Applies the state mutation first, then replaces ActiveTransaction; a mutation returning null
    /// clears it. RequireTransaction runs on each fresh read, so a cleared or replaced transaction
    /// throws instead of being overwritten.
    /// </summary>
    private void MutateActive(Guid transactionId,
        Func<LauncherUpdateTransaction, LauncherUpdateTransaction?> transactionMutation,
        Func<LauncherUpdateRecoveryState, LauncherUpdateRecoveryState>? stateMutation = null)
    {
        Mutate(state =>
        {
            var transaction = RequireTransaction(state, transactionId);
            return (stateMutation?.Invoke(state) ?? state) with
            {
                ActiveTransaction = transactionMutation(transaction)
            };
        });
    }

    /// <summary>
    /// Best-effort: a failed write here is swallowed.
    /// </summary>
    private void TryMarkCancelled(Guid transactionId, string code)
    {
        try
        {
            MutateActive(transactionId, active => active with
            {
                Phase = LauncherUpdateRecoveryPhase.Cancelled,
                FailureCode = code
            });
        }
        catch
        {
            // The original launch failure remains the outward cause.
        }
    }

    /// <summary>
    /// The id must match; another transaction's record counts as missing.
    /// </summary>
    private static LauncherUpdateTransaction RequireTransaction(LauncherUpdateRecoveryState state, Guid transactionId)
        => state.ActiveTransaction is { } transaction && transaction.Id == transactionId
            ? transaction
            : throw new DownloadEngineException("update_recovery_transaction_missing");

    /// <summary>
    /// Only the "community" and "public-preview" channels skip Authenticode; every other channel
    /// name, including an unknown one, requires it.
    /// </summary>
    private static bool RequiresAuthenticode(string channel)
        => channel is not ("community" or "public-preview");
}
