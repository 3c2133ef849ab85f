using BelneDor.Services.Updates;

namespace BelneDor.Tests.Updates;

public sealed class LauncherUpdateRecoveryManagerTests
{
    private const string From = "2.0.0";
    private const string Target = "2.1.0";
    private static readonly string Publisher = new('c', 64);
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Running Target confirms health from any phase before commit, and running From after a
    /// rollback launch confirms the rollback. A settled phase is committed and cleared. From while
    /// the installer phase is recorded means the update is still in progress, and a third version
    /// matches neither.
    /// </summary>
    [Theory]
    [InlineData(LauncherUpdateRecoveryPhase.Prepared, Target, false, LauncherRecoveryStartupDisposition.Proceed, "update_health_confirmed", LauncherUpdateRecoveryPhase.TargetHealthy)]
    [InlineData(LauncherUpdateRecoveryPhase.InstallerLaunched, Target, false, LauncherRecoveryStartupDisposition.Proceed, "update_health_confirmed", LauncherUpdateRecoveryPhase.TargetHealthy)]
    [InlineData(LauncherUpdateRecoveryPhase.RecoveryRequired, Target, false, LauncherRecoveryStartupDisposition.Proceed, "update_health_confirmed", LauncherUpdateRecoveryPhase.TargetHealthy)]
    [InlineData(LauncherUpdateRecoveryPhase.RollbackLaunched, From, true, LauncherRecoveryStartupDisposition.Proceed, "update_rollback_confirmed", LauncherUpdateRecoveryPhase.RolledBack)]
    [InlineData(LauncherUpdateRecoveryPhase.TargetHealthy, Target, false, LauncherRecoveryStartupDisposition.Proceed, "update_recovery_committed", null)]
    [InlineData(LauncherUpdateRecoveryPhase.RolledBack, From, true, LauncherRecoveryStartupDisposition.Proceed, "update_recovery_committed", null)]
    [InlineData(LauncherUpdateRecoveryPhase.Cancelled, From, false, LauncherRecoveryStartupDisposition.Proceed, "update_recovery_committed", null)]
    [InlineData(LauncherUpdateRecoveryPhase.InstallerLaunched, From, false, LauncherRecoveryStartupDisposition.UpdateInProgress, "update_recovery_in_progress", LauncherUpdateRecoveryPhase.InstallerLaunched)]
    [InlineData(LauncherUpdateRecoveryPhase.Prepared, "2.2.0", false, LauncherRecoveryStartupDisposition.RecoveryRequired, "update_recovery_state_mismatch", LauncherUpdateRecoveryPhase.Prepared)]
    public async Task StartupDispositionFollowsTheRecordedPhase(
        LauncherUpdateRecoveryPhase phase,
        string runningVersion,
        bool rollbackAttempted,
        LauncherRecoveryStartupDisposition disposition,
        string code,
        LauncherUpdateRecoveryPhase? phaseAfter)
    {
        using var workspace = WorkspaceDirectory.Create();
        var store = new DpapiLauncherUpdateRecoveryStateStore(Path.Combine(workspace.Root, "recovery.bin"), new PlainProtector());
        var platform = new RecordingPlatform();
        var executable = Path.Combine(workspace.Root, "app", "PSPlay.exe");
        var releaseId = Guid.NewGuid();
        // The target carries the manifest release id and payload hash; the prior artifact, kept
        // for rollback, has neither.
        var target = new VerifiedLocalUpdateArtifact(Target, Path.Combine(workspace.Root, "target", "PSPlay-Setup.exe"), 10, new string('a', 64), Publisher, releaseId, new string('b', 64));
        var prior = new VerifiedLocalUpdateArtifact(From, Path.Combine(workspace.Root, "prior", "PSPlay-Setup.exe"), 10, new string('d', 64), Publisher, null, null);
        var transaction = new LauncherUpdateTransaction(Guid.NewGuid(), 1, releaseId, From, Target, "stable", executable,
            Path.Combine(workspace.Root, "agent", "app", "PSPlay.exe"), target, prior, phase, 41, 42, Now, Now.AddMinutes(8),
            rollbackAttempted, null);
        store.Save(new LauncherUpdateRecoveryState(1, 1, 1, null, 0, From, prior, transaction), 0);
        // Only the running version differs between rows; TrustingTrust accepts every binary, so
        // the outcome rests on phase and version.
        var manager = new LauncherUpdateRecoveryManager(new LauncherBuildInfo(runningVersion, "stable", true, Publisher), store,
            new TrustingTrust(executable), platform);

        var result = await manager.InspectStartupAsync(CancellationToken.None);

        Assert.Equal((disposition, code), (result.Disposition, result.Code));
        var stored = store.Load();
        Assert.False(stored.IsCorrupt);
        // A null phaseAfter means the committed transaction was cleared from the record.
        Assert.Equal(phaseAfter, stored.State.ActiveTransaction?.Phase);
        // A guardian is launched only when the update is still in progress.
        Assert.Equal(disposition == LauncherRecoveryStartupDisposition.UpdateInProgress ? 1 : 0, platform.GuardiansLaunched);
    }

    [Theory]
    [InlineData(AuthenticodeInstallerStatus.NotSigned, LauncherRecoveryStartupDisposition.Proceed, "update_recovery_clear")]
    [InlineData(AuthenticodeInstallerStatus.Invalid, LauncherRecoveryStartupDisposition.RecoveryRequired, "update_health_signature_invalid")]
    public async Task CommunityBuildStartsUnsignedButNotWithABrokenSignature(
        AuthenticodeInstallerStatus signature, LauncherRecoveryStartupDisposition disposition, string code)
    {
        using var workspace = WorkspaceDirectory.Create();
        // As the App composes it, over this build's metadata and the running (unsigned) executable;
        // only DPAPI and Windows' Authenticode verdict stand in.
        var manager = new LauncherUpdateRecoveryManager(LauncherBuildInfo.Current(),
            new DpapiLauncherUpdateRecoveryStateStore(Path.Combine(workspace.Root, "recovery.bin"), new PlainProtector()),
            new WindowsLauncherUpdateTrust(new LauncherUpdateCoordinatorTests.Verdict(signature)), new WindowsLauncherUpdateRecoveryPlatform());

        // The fresh workspace holds no record, so the result rests on the running binary's
        // signature alone: an unsigned binary may start, an invalid signature may not.
        var result = await manager.InspectStartupAsync(CancellationToken.None);

        Assert.Equal((disposition, code), (result.Disposition, result.Code));
    }

    [Fact]
    public async Task UnreadableRecordRequiresRecovery()
    {
        using var workspace = WorkspaceDirectory.Create();
        var path = Path.Combine(workspace.Root, "recovery.bin");
        // PlainProtector passes this through unchanged, and the store cannot parse it.
        await File.WriteAllTextAsync(path, "not a record");
        var manager = new LauncherUpdateRecoveryManager(new LauncherBuildInfo(From, "stable", true, Publisher),
            new DpapiLauncherUpdateRecoveryStateStore(path, new PlainProtector()), new TrustingTrust(path), new RecordingPlatform());

        var result = await manager.InspectStartupAsync(CancellationToken.None);

        // A corrupt record blocks the start rather than being treated as absent.
        Assert.Equal((LauncherRecoveryStartupDisposition.RecoveryRequired, "update_recovery_state_corrupt"), (result.Disposition, result.Code));
    }

    private sealed class PlainProtector : ILauncherUpdateStateProtector
    {
        /// <summary>
        /// Both methods copy the buffer, so the store never shares an array with its caller.
        /// </summary>
        public byte[] Protect(byte[] plain) => plain.ToArray();
        public byte[] Unprotect(byte[] protectedBytes) => protectedBytes.ToArray();
    }

    private sealed class TrustingTrust(string executable) : ILauncherUpdateTrust
    {
        public string CurrentExecutablePath => executable;
        public void VerifyRunningBinary(LauncherBuildInfo build, string expectedPath, string expectedVersion) { }
        public Task<VerifiedLocalUpdateArtifact> StageInstallerAsync(string sourcePath, string version, Guid artifactId, Guid? manifestReleaseId,
            string? manifestPayloadSha256, LauncherBuildInfo build, bool requireAuthenticode, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("not staged at start-up");
        public Task<bool> ReverifyArtifactAsync(VerifiedLocalUpdateArtifact artifact, bool requireAuthenticode, CancellationToken cancellationToken) =>
            Task.FromResult(true);
    }

    private sealed class RecordingPlatform : ILauncherUpdateRecoveryPlatform
    {
        public int GuardiansLaunched { get; private set; }
        public DateTimeOffset UtcNow => Now;
        public string CreateGuardianSnapshot(Guid transactionId, string currentExecutablePath) => throw new InvalidOperationException();
        /// <summary>
        /// The pre-increment makes the first launch return 101, the second 102.
        /// </summary>
        public int LaunchGuardian(string guardianExecutablePath, Guid transactionId) => 100 + ++GuardiansLaunched;
        public void RegisterRunOnce(string guardianExecutablePath, Guid transactionId) { }
        public void RemoveRunOnce(Guid transactionId) { }
        public bool IsProcessRunning(int processId) => false;
        public int LaunchInstaller(string installerPath, Guid transactionId) => throw new InvalidOperationException();
        /// <summary>
        /// Delays complete at once, so start-up waits cost no time.
        /// </summary>
        public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.CompletedTask;
        public void CleanupGuardian(string guardianExecutablePath) { }
    }
}
