/*
 * Checks a recovery state, whether just deserialized or about to be saved, and throws
 * InvalidDataException carrying a short code at the first broken rule. Top-level counters and
 * versions are checked first, then the current installer artifact. If there is an active
 * transaction, its fields come next, then its target and prior installer artifacts, including that
 * their versions and release ids match the transaction.
 */
using System.IO;
using System.Linq;

using BelneDor.Core.Distribution;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Updates;

internal static class LauncherUpdateRecoveryStateValidator
{
    public static void Validate(LauncherUpdateRecoveryState state)
    {
        // ConsecutiveTargetFailures must lie in 0 to 8; the two version strings may be null, but
        // otherwise they must be valid semantic versions.
        if (state is null
            || state.Schema != 1
            || state.Generation < 0
            || state.LastAttemptSequence < 0
            || state.ConsecutiveTargetFailures is < 0 or > 8
            || state.LastFailedTargetVersion is not null
                && !SemanticVersionComparer.IsValid(state.LastFailedTargetVersion)
            || state.LastCommittedVersion is not null
                && !SemanticVersionComparer.IsValid(state.LastCommittedVersion))
        {
            throw new InvalidDataException("update_recovery_state_invalid");
        }
        ValidateArtifact(state.CurrentInstaller, allowNull: true, requirePublisher: false);
        LauncherUpdateTransaction? transaction = state.ActiveTransaction;
        if (transaction is null)
        {
            return;
        }
        // A transaction must be an upgrade, with the target strictly above the from version. Its
        // attempt number must be at least 1 and not past LastAttemptSequence, and its deadline
        // must fall after creation by at most one hour. The failure code may have at most 80
        // characters and no control characters. Process ids may be null but not zero or negative.
        if (transaction.Id == Guid.Empty
            || transaction.AttemptSequence < 1
            || transaction.AttemptSequence > state.LastAttemptSequence
            || transaction.TargetReleaseId == Guid.Empty
            || !SemanticVersionComparer.IsValid(transaction.FromVersion)
            || !SemanticVersionComparer.IsValid(transaction.TargetVersion)
            || SemanticVersionComparer.Compare(transaction.TargetVersion, transaction.FromVersion) <= 0
            || transaction.Channel is not ("stable" or "beta" or "preview" or "community" or "public-preview")
            || !PathSafe(transaction.ExpectedExecutablePath)
            || !PathSafe(transaction.GuardianExecutablePath)
            || transaction.CreatedAt == default
            || transaction.Deadline <= transaction.CreatedAt
            || transaction.Deadline - transaction.CreatedAt > TimeSpan.FromHours(1)
            || transaction.GuardianProcessId is <= 0
            || transaction.InstallerProcessId is <= 0
            || transaction.FailureCode?.Length > 80
            || transaction.FailureCode?.Any(char.IsControl) == true)
        {
            throw new InvalidDataException("update_recovery_transaction_invalid");
        }
        // Publisher hashes are required on every channel except community and public-preview.
        ValidateArtifact(transaction.TargetInstaller, allowNull: false, requirePublisher:
            transaction.Channel is not ("community" or "public-preview"));
        ValidateArtifact(transaction.PriorInstaller, allowNull: true, requirePublisher:
            transaction.Channel is not ("community" or "public-preview"));
        if (transaction.PriorInstaller is not null
            && !string.Equals(transaction.PriorInstaller.Version, transaction.FromVersion, StringComparison.Ordinal))
        {
            throw new InvalidDataException("update_recovery_prior_version_invalid");
        }
        if (!string.Equals(transaction.TargetInstaller.Version, transaction.TargetVersion, StringComparison.Ordinal))
        {
            throw new InvalidDataException("update_recovery_target_version_invalid");
        }
        // The target installer must carry a manifest receipt tied to the transaction's own release
        // id.
        if (transaction.TargetInstaller.ManifestReleaseId != transaction.TargetReleaseId
            || transaction.TargetInstaller.ManifestPayloadSha256 is null)
        {
            throw new InvalidDataException("update_recovery_target_receipt_invalid");
        }
    }

    private static void ValidateArtifact(
        VerifiedLocalUpdateArtifact? artifact,
        bool allowNull,
        bool requirePublisher)
    {
        if (artifact is null)
        {
            if (!allowNull)
            {
                throw new InvalidDataException("update_recovery_artifact_missing");
            }
            return;
        }
        // Size must be between 1 byte and 4 GiB. Release id and payload hash must both be null or
        // both be set. An artifact needs a publisher hash or a manifest receipt, so one with
        // neither fails even where a publisher hash is optional.
        if (!SemanticVersionComparer.IsValid(artifact.Version)
            || !PathSafe(artifact.Path)
            || artifact.SizeBytes is < 1 or > 4_294_967_296
            || !LowerHex64(artifact.Sha256)
            || requirePublisher && artifact.PublisherSha256 is null
            || artifact.PublisherSha256 is not null && !LowerHex64(artifact.PublisherSha256)
            || artifact.ManifestReleaseId == Guid.Empty
            || (artifact.ManifestReleaseId is null != (artifact.ManifestPayloadSha256 is null))
            || artifact.ManifestPayloadSha256 is not null && !LowerHex64(artifact.ManifestPayloadSha256)
            || (artifact.PublisherSha256 is null && artifact.ManifestReleaseId is null))
        {
            throw new InvalidDataException("update_recovery_artifact_invalid");
        }
    }

    /// <summary>
    /// Accepts fully qualified paths of 4 to 32767 characters that contain no NUL, CR, LF or double
    /// quote.
    /// </summary>
    private static bool PathSafe(string path) =>
        path.Length is > 3 and <= 32767
        && Path.IsPathFullyQualified(path)
        && path.IndexOfAny(['\0', '\r', '\n', '"']) < 0;

    /// <summary>
    /// True only for exactly 64 lowercase hex characters, the hex width of a SHA-256 digest;
    /// uppercase letters fail.
    /// </summary>
    private static bool LowerHex64(string value) =>
        value.Length == 64 && value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
