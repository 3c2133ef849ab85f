/*
 * Defines the records that hold launcher update recovery state, meaning counters, the last
 * committed version and an optional in-flight transaction, and a protector that passes serialized
 * state bytes through a current-user helper in both directions.
 */
using System;
using System.Security.Cryptography;

namespace BelneDor.Services.Updates;

public sealed record LauncherUpdateTransaction(Guid Id, long AttemptSequence, Guid TargetReleaseId, string FromVersion, string TargetVersion, string Channel, string ExpectedExecutablePath, string GuardianExecutablePath, VerifiedLocalUpdateArtifact TargetInstaller, VerifiedLocalUpdateArtifact PriorInstaller, LauncherUpdateRecoveryPhase Phase, int? GuardianProcessId, int? InstallerProcessId, DateTimeOffset CreatedAt, DateTimeOffset Deadline, bool RollbackAttempted, string? FailureCode);
public sealed record LauncherUpdateRecoveryState(int Schema, long Generation, long LastAttemptSequence, string? LastFailedTargetVersion, int ConsecutiveTargetFailures, string? LastCommittedVersion, VerifiedLocalUpdateArtifact? CurrentInstaller, LauncherUpdateTransaction? ActiveTransaction)
{
    /// <summary>
    /// Empty starts at schema 1, with both counters at zero and every nullable field null.
    /// </summary>
    public static LauncherUpdateRecoveryState Empty { get; } = new(1, 0, 0, null, 0, null, null, null);
}
/// <summary>
/// Pairs a State with an IsCorrupt flag, so one read result can carry both.
/// </summary>
public sealed record LauncherUpdateRecoveryStateRead(LauncherUpdateRecoveryState State, bool IsCorrupt);

internal sealed class DpapiLauncherUpdateStateProtector : ILauncherUpdateStateProtector
{
    /// <summary>
    /// Protect passes a fixed description string with the bytes, but Unprotect takes only the
    /// protected bytes.
    /// </summary>
    public byte[] Protect(byte[] plain) => DpapiCurrentUserProtector.Protect(plain, "PS Play atomic update recovery v1");
    public byte[] Unprotect(byte[] protectedBytes) => DpapiCurrentUserProtector.Unprotect(protectedBytes);
}
