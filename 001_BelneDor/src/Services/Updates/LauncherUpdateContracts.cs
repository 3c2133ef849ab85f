using BelneDor.Core.Distribution;

namespace BelneDor.Services.Updates;

public enum AuthenticodeInstallerStatus
{
    Valid,
    NotSigned,
    Invalid
}

/// <summary>Where a persisted self-update transaction stands, in the order the phases are reached.</summary>
public enum LauncherUpdateRecoveryPhase
{
    Prepared,
    InstallerLaunched,
    TargetHealthy,
    RecoveryRequired,
    RollbackLaunched,
    RolledBack,
    Cancelled
}

public enum LauncherRecoveryStartupDisposition
{
    Proceed,
    UpdateInProgress,
    RecoveryRequired
}

public enum UpdateRequiredWindowOutcome
{
    PolicyCleared,
    InstallerLaunched,
    Exit
}

public enum UpdateWindowState
{
    AwaitingPolicy,
    CheckingPolicy,
    Ready,
    Downloading,
    Paused,
    Verifying,
    LaunchingInstaller,
    Failed,
    Completed
}

public interface IAuthenticodeInstallerVerifier
{
    /// <summary>
    /// The result carries one of the three AuthenticodeInstallerStatus outcomes.
    /// </summary>
    AuthenticodeInstallerResult Verify(string installerPath);
}

public interface IInstallerProcessLauncher
{
    int Launch(string installerPath);
    int LaunchCurrentUser(string installerPath);
}

public interface ITransactionalInstallerProcessLauncher
{
    /// <summary>
    /// The transaction id links the launched installer to its persisted recovery state.
    /// </summary>
    int LaunchTransactional(string installerPath, Guid transactionId);
}

public interface ILauncherUpdateCheckpointStore
{
    LauncherUpdateCheckpointRead Load();
    Guid GetOrCreateInstallationId();
    void Save(LauncherUpdateCheckpoint checkpoint);
}

public interface ILauncherDirectUpdateCheckpointStore
{
    DirectLauncherUpdateCheckpointRead Load();
    void Save(DirectLauncherUpdateCheckpoint checkpoint);
}

public interface ILauncherForcedUpdateReadiness
{
    Task<bool> IsReadyAsync(VerifiedAppRelease release, CancellationToken cancellationToken);
}

internal interface ILauncherUpdateStateProtector
{
    byte[] Protect(byte[] plain);
    byte[] Unprotect(byte[] protectedBytes);
}

internal interface ILauncherUpdateRecoveryStateStore
{
    LauncherUpdateRecoveryStateRead Load();
    /// <summary>
    /// Save is given the generation the caller expects the stored state to have.
    /// </summary>
    void Save(LauncherUpdateRecoveryState state, long expectedGeneration);
}

internal interface ILauncherUpdateTrust
{
    string CurrentExecutablePath { get; }
    void VerifyRunningBinary(LauncherBuildInfo build, string expectedPath, string expectedVersion);
    /// <summary>
    /// The manifest release id and payload hash are optional; Authenticode is required only when
    /// the caller asks for it.
    /// </summary>
    Task<VerifiedLocalUpdateArtifact> StageInstallerAsync(string sourcePath, string version, Guid artifactId, Guid? manifestReleaseId, string? manifestPayloadSha256, LauncherBuildInfo build, bool requireAuthenticode, CancellationToken cancellationToken);
    Task<bool> ReverifyArtifactAsync(VerifiedLocalUpdateArtifact artifact, bool requireAuthenticode, CancellationToken cancellationToken);
}

internal interface ILauncherUpdateRecoveryPlatform
{
    DateTimeOffset UtcNow { get; }
    string CreateGuardianSnapshot(Guid transactionId, string currentExecutablePath);
    int LaunchGuardian(string guardianExecutablePath, Guid transactionId);
    void RegisterRunOnce(string guardianExecutablePath, Guid transactionId);
    void RemoveRunOnce(Guid transactionId);
    bool IsProcessRunning(int processId);
    int LaunchInstaller(string installerPath, Guid transactionId);
    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
    void CleanupGuardian(string guardianExecutablePath);
}
