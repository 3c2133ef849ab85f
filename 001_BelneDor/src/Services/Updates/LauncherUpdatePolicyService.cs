/*
 * Decides at launch whether the launcher may start, must update, or should offer an optional
 * update, and keeps each accepted release policy in an encrypted per-user checkpoint. CheckAsync
 * loads the stored checkpoint, fetches and parses the latest release envelope, and rejects
 * releases that are malformed or older than what was already seen. It then raises the minimum and
 * forced versions, never lowering them below stored values when an update may be required, and
 * saves the merged checkpoint before deciding. When the API, parser or manifest fails, the stored
 * checkpoint alone decides whether to block. Community builds with a direct release API and store
 * take a parallel path with their own checkpoint and checks.
 */
using System.Security.Cryptography;
using BelneDor.Core.Distribution;
using BelneDor.Services.Api;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Updates;

/// <summary>
/// Persisted policy state: the highest release accepted so far, the version floor and the
/// forced-update ceiling. Validate requires Schema 1, non-empty ids, valid versions, a non-default
/// publish time and a 64-character lowercase hex hash.
/// </summary>
public sealed record LauncherUpdateCheckpoint(
    int Schema,
    Guid InstallationId,
    Guid ReleaseId,
    string HighestVersion,
    string MinimumSupportedVersion,
    bool ForceUpdate,
    string? ForcedThroughVersion,
    DateTimeOffset PublishedAt,
    string SignedPayloadSha256)
{
    /// <summary>
    /// True when the running version is below the floor, or below ForcedThroughVersion if one is
    /// set. For example, with minimum 1.3.0 and forced-through 1.4.0, version 1.3.5 is blocked by
    /// the second test and 1.4.0 by neither.
    /// </summary>
    public bool Blocks(string currentVersion)
        => SemanticVersionComparer.Compare(currentVersion, MinimumSupportedVersion) < 0
           || (ForcedThroughVersion is not null && SemanticVersionComparer.Compare(currentVersion, ForcedThroughVersion) < 0);
}

/// <summary>
/// Load result that separates a missing file (null, not corrupt) from one that exists but cannot be
/// read or validated (null, corrupt), so callers can block on the latter.
/// </summary>
public sealed record LauncherUpdateCheckpointRead(
    LauncherUpdateCheckpoint? Checkpoint,
    bool IsCorrupt);

/// <summary>
/// Keeps one checkpoint in a per-user protected file; Load and Save both refuse reparse points on
/// the path, and Save rewrites the whole file each time.
/// </summary>
public sealed class DpapiLauncherUpdateCheckpointStore : ILauncherUpdateCheckpointStore
{
    /// <summary>
    /// Upper bound of 64 KiB on the encrypted file; Load treats an empty or larger file as corrupt
    /// before trying to decrypt it.
    /// </summary>
    private const int MaximumProtectedBytes = 64 * 1024;
    private readonly string _path;

    public DpapiLauncherUpdateCheckpointStore(string? path = null)
    {
        // Without an explicit path, the file lives under the user's local application data folder.
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BriroBex", "PSPlay", "Update", "policy.bin");
        // A relative path is rejected, so the store never depends on the process working
        // directory.
        if (!Path.IsPathFullyQualified(_path))
            throw new ArgumentException("Update policy path must be absolute.", nameof(path));
    }

    public LauncherUpdateCheckpointRead Load()
    {
        // A missing file is the normal first-run state, not corruption.
        if (!File.Exists(_path))
            return new LauncherUpdateCheckpointRead(null, IsCorrupt: false);
        // Every failure inside, whether a reparse point, a bad size, failed decryption, bad JSON
        // or a failed Validate, ends in the catch and is reported as corrupt.
        try
        {
            LibraryPathPolicy.RejectExistingReparsePoints(_path);
            var protectedBytes = File.ReadAllBytes(_path);
            if (protectedBytes.Length is < 1 or > MaximumProtectedBytes)
                throw new InvalidDataException();
            var plaintext = DpapiCurrentUserProtector.Unprotect(protectedBytes);
            try
            {
                // Deserialize returns null for a JSON null; Validate rejects that along with any
                // field outside the rules.
                var checkpoint = System.Text.Json.JsonSerializer
                    .Deserialize<LauncherUpdateCheckpoint>(plaintext);
                Validate(checkpoint);
                return new LauncherUpdateCheckpointRead(checkpoint, IsCorrupt: false);
            }
            finally
            {
                // Both buffers are wiped whether validation passed or threw.
                CryptographicOperations.ZeroMemory(plaintext);
                CryptographicOperations.ZeroMemory(protectedBytes);
            }
        }
        catch
        {
            return new LauncherUpdateCheckpointRead(null, IsCorrupt: true);
        }
    }

    /// <summary>
    /// Reuses the stored id when a valid checkpoint exists. On first run it returns a fresh Guid
    /// that is only persisted once CheckAsync saves a checkpoint containing it. A corrupt store
    /// throws instead of producing a new id.
    /// </summary>
    public Guid GetOrCreateInstallationId()
    {
        var current = Load();
        if (current.Checkpoint is not null) return current.Checkpoint.InstallationId;
        if (current.IsCorrupt) throw new InvalidDataException("update_policy_store_corrupt");
        return Guid.NewGuid();
    }

    public void Save(LauncherUpdateCheckpoint checkpoint)
    {
        // Validating first means an invalid checkpoint never reaches the disk, so Load will not
        // later report the file as corrupt because of it.
        Validate(checkpoint);
        var directory = Path.GetDirectoryName(_path)!;
        Directory.CreateDirectory(directory);
        // Reparse points are checked after creating the directory, so a link in place of the
        // folder or of the existing file is refused before anything is written.
        LibraryPathPolicy.RejectExistingReparsePoints(directory);
        if (File.Exists(_path)) LibraryPathPolicy.RejectExistingReparsePoints(_path);

        var plaintext = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(checkpoint);
        var protectedBytes = DpapiCurrentUserProtector
            .Protect(plaintext, "PS Play update policy v1");
        // A unique temporary name beside the target, opened with FileMode.CreateNew, never reuses
        // an existing file.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 16 * 1024,
                FileOptions.WriteThrough))
            {
                stream.Write(protectedBytes);
                // The bytes are flushed to disk before the temporary file takes the checkpoint's
                // name, so the replacement is complete when it is moved into place.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, _path, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(protectedBytes);
            // The temporary file still exists only when writing or the move failed; deleting it
            // keeps failed saves from leaving stray files.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Shared by Load and Save, so the same rules hold for what is written and what is read back.
    /// The hash must be exactly 64 characters, each a hex digit that is not uppercase.
    /// </summary>
    private static void Validate(LauncherUpdateCheckpoint? checkpoint)
    {
        if (checkpoint is null || checkpoint.Schema != 1
            || checkpoint.InstallationId == Guid.Empty || checkpoint.ReleaseId == Guid.Empty
            || !SemanticVersionComparer.IsValid(checkpoint.HighestVersion)
            || !SemanticVersionComparer.IsValid(checkpoint.MinimumSupportedVersion)
            || (checkpoint.ForcedThroughVersion is not null
                && !SemanticVersionComparer.IsValid(checkpoint.ForcedThroughVersion))
            || checkpoint.PublishedAt == default
            || checkpoint.SignedPayloadSha256.Length != 64
            || checkpoint.SignedPayloadSha256.Any(character => !Uri.IsHexDigit(character)
                || char.IsUpper(character)))
        {
            throw new InvalidDataException("update_policy_store_invalid");
        }
    }
}

/// <summary>
/// Combines the remote release, the stored checkpoint and the build info into a gate decision. A
/// checkpoint is saved for every accepted newer release, so a later offline or failed check still
/// enforces the policy last saved.
/// </summary>
public sealed class LauncherUpdatePolicyService
{
    private readonly ILauncherCatalogApi _api;
    private readonly ILauncherDirectReleaseApi? _directApi;
    private readonly AppReleaseManifestParser? _parser;
    private readonly ILauncherUpdateCheckpointStore _store;
    private readonly ILauncherDirectUpdateCheckpointStore? _directStore;
    private readonly LauncherBuildInfo _build;
    /// <summary>
    /// Injectable clock, used only for the publish-time tolerance.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Optional check, consulted only for community preview builds whose release would require an
    /// update.
    /// </summary>
    private readonly ILauncherForcedUpdateReadiness? _forcedUpdateReadiness;

    public LauncherUpdatePolicyService(
        ILauncherCatalogApi api,
        AppReleaseManifestParser? parser,
        ILauncherUpdateCheckpointStore store,
        LauncherBuildInfo build,
        Func<DateTimeOffset>? clock = null,
        ILauncherForcedUpdateReadiness? forcedUpdateReadiness = null,
        ILauncherDirectReleaseApi? directApi = null,
        ILauncherDirectUpdateCheckpointStore? directStore = null)
    {
        _api = api; _parser = parser; _store = store; _build = build;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _forcedUpdateReadiness = forcedUpdateReadiness;
        _directApi = directApi;
        _directStore = directStore;
    }

    public async Task<LauncherUpdateGateResult> CheckAsync(CancellationToken cancellationToken)
    {
        // Community builds use the direct path only when both its API and its store were supplied;
        // otherwise they fall through to the envelope path.
        if (_build.Channel == "community" && _directApi is not null && _directStore is not null)
            return await CheckDirectCommunityAsync(cancellationToken).ConfigureAwait(false);
        var stored = _store.Load();
        // A corrupt store blocks outright, since the stored floor cannot be known.
        if (stored.IsCorrupt) return Blocked("update_policy_store_corrupt");
        // Without a parser the envelope cannot be checked, so only the stored checkpoint can
        // block.
        if (_parser is null)
            return StoredPolicyOrProceed(stored.Checkpoint, "update_trust_unavailable");

        byte[] manifestBuffer;
        try
        {
            manifestBuffer = await _api.GetLatestReleaseEnvelopeAsync(_build.Channel, _build.Version, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (LauncherApiException exception)
        {
            // API errors leave the launcher usable unless the stored checkpoint already blocks
            // this version; the API's error code becomes the result code.
            return StoredPolicyOrProceed(stored.Checkpoint, exception.Code);
        }
        AppReleaseCheckResult result;
        try
        {
            result = _parser.ParseLatest(manifestBuffer);
        }
        catch (AppReleaseManifestException)
        {
            // An untrusted manifest blocks even with no stored checkpoint, unlike a failed fetch.
            return StoredPolicyOrProceed(stored.Checkpoint, "update_manifest_untrusted", true);
        }
        finally
        {
            // The envelope buffer is wiped whether parsing succeeded or threw.
            CryptographicOperations.ZeroMemory(manifestBuffer);
        }
        if (result.UpdateAvailable is false || result.Release is null)
            return StoredPolicyOrProceed(stored.Checkpoint, "up_to_date");

        var release = result.Release;
        // Sanity checks on the parsed release: it must be on the same channel, strictly newer than
        // this build, have a minimum no higher than its own version, and carry a publish time at
        // most ten minutes ahead of the clock.
        if (release.Channel != _build.Channel
            || SemanticVersionComparer.Compare(release.Version, _build.Version) <= 0
            || SemanticVersionComparer.Compare(release.MinimumSupportedVersion, release.Version) > 0
            || release.PublishedAt > _clock().AddMinutes(10))
        {
            return Blocked("update_policy_invalid");
        }
        var previous = stored.Checkpoint;
        if (previous is not null)
        {
            var releaseVersionComparison = SemanticVersionComparer
                .Compare(release.Version, previous.HighestVersion);
            // Replay guard against the stored checkpoint: an older version, an earlier publish
            // time, or the same version with a different payload hash is blocked.
            if (releaseVersionComparison < 0
                || release.PublishedAt < previous.PublishedAt
                || (releaseVersionComparison == 0
                    && !string.Equals(release.SignedPayloadSha256, previous.SignedPayloadSha256, StringComparison.Ordinal)))
            {
                return Blocked("update_replay_blocked");
            }
        }

        Guid installationId;
        try
        {
            // Prefers the id already in the checkpoint, so the rollout bucket stays stable across
            // checks.
            installationId = previous?.InstallationId
                ?? _store.GetOrCreateInstallationId();
            var releaseRequiresUpdate = release.ForceUpdate
                || SemanticVersionComparer.Compare(_build.Version, release.MinimumSupportedVersion) < 0;
            // Only community preview builds may decline to require an update. They do so only when
            // the release would require one and the readiness check is absent or reports not
            // ready.
            var canRequireUpdate = !_build.IsCommunityPreview
                || !releaseRequiresUpdate
                || (_forcedUpdateReadiness is not null
                    && await _forcedUpdateReadiness.IsReadyAsync(release, cancellationToken).ConfigureAwait(false));
            // When an update cannot be required, the floor becomes the build's own version and no
            // forced ceiling is set, so the saved checkpoint does not block this build.
            var minimum = canRequireUpdate
                ? release.MinimumSupportedVersion
                : _build.Version;
            var forcedThrough = canRequireUpdate && release.ForceUpdate ? release.Version : null;
            if (previous is not null)
            {
                // Floors only rise here: a stored minimum of 1.5.0 wins over a release minimum of
                // 1.4.0.
                if (canRequireUpdate && SemanticVersionComparer.Compare(
                    previous.MinimumSupportedVersion, minimum) > 0)
                    minimum = previous.MinimumSupportedVersion;
                // A checkpoint with ForceUpdate set but no ForcedThroughVersion uses its highest
                // version as the forced ceiling.
                var previousForcedThrough = previous.ForcedThroughVersion
                    ?? (previous.ForceUpdate ? previous.HighestVersion : null);
                // The forced ceiling likewise keeps the higher of the stored and new values, so a
                // stored 2.0.0 beats a new 1.9.0.
                if (canRequireUpdate && previousForcedThrough is not null
                    && (forcedThrough is null || SemanticVersionComparer
                        .Compare(previousForcedThrough, forcedThrough) > 0))
                    forcedThrough = previousForcedThrough;
            }

            var checkpoint = new LauncherUpdateCheckpoint(
                1, installationId, release.Id, release.Version, minimum,
                canRequireUpdate && release.ForceUpdate, forcedThrough,
                release.PublishedAt, release.SignedPayloadSha256);
            // The checkpoint is saved before any decision is returned, so the policy still applies
            // on a later launch that cannot reach the API.
            _store.Save(checkpoint);
            if (!canRequireUpdate)
                return new LauncherUpdateGateResult(
                    LauncherUpdateGateDisposition.OptionalUpdate, release,
                    "community_force_update_recovery_not_ready", CanBrowserRecover: true);
            // Required updates return here, before the rollout check, so rollout only limits
            // optional updates.
            if (checkpoint.Blocks(_build.Version))
                return new LauncherUpdateGateResult(
                    LauncherUpdateGateDisposition.RequiredUpdate, release,
                    "update_required", CanBrowserRecover: _build.IsCommunityPreview);
        }
        catch
        {
            // Any exception in the block above ends here, including a corrupt store from
            // GetOrCreateInstallationId, a failed save, or a failure in the readiness check.
            return Blocked("update_policy_store_unavailable");
        }

        // Installs outside the rollout proceed without being shown the release, although its
        // checkpoint has already been saved.
        if (!IsInRollout(installationId, release.Id, release.RolloutPercentage))
            return new LauncherUpdateGateResult(
                LauncherUpdateGateDisposition.Proceed, null, "outside_rollout", CanBrowserRecover: false);
        return new LauncherUpdateGateResult(
            LauncherUpdateGateDisposition.OptionalUpdate, release,
            "optional_update_available", CanBrowserRecover: _build.IsCommunityPreview);
    }

    /// <summary>
    /// Follows the same steps as CheckAsync, adding a platform check, a release floor and an
    /// installer URI check, and using its own checkpoint store.
    /// </summary>
    private async Task<LauncherUpdateGateResult> CheckDirectCommunityAsync(
        CancellationToken cancellationToken)
    {
        var stored = _directStore!.Load();
        if (stored.IsCorrupt) return Blocked("direct_update_policy_store_corrupt");

        DirectLauncherUpdateCheckResult result;
        try
        {
            result = await _directApi!.GetLatestDirectReleaseAsync(
                _build.Channel, _build.Version, cancellationToken).ConfigureAwait(false);
        }
        catch (LauncherApiException exception)
        {
            return DirectStoredPolicyOrProceed(stored.Checkpoint, exception.Code);
        }
        if (!result.UpdateAvailable || result.Release is null)
            return DirectStoredPolicyOrProceed(stored.Checkpoint, "up_to_date");

        var release = result.Release;
        // Beyond the envelope checks, the release must target windows-x64 and use an allowed
        // installer URI. When the floor applies to this build, the release must also be at least
        // the version named here.
        if (release.Platform != "windows-x64" || release.Channel != _build.Channel
            || SemanticVersionComparer.Compare(release.Version, _build.Version) <= 0
            || SemanticVersionComparer.Compare(release.MinimumSupportedVersion, release.Version) > 0
            || (CommunityDirectReleaseFloor.Blocks(_build)
                && SemanticVersionComparer.Compare(release.Version, "2.1.0-alpha.18") < 0)
            || release.PublishedAt > _clock().AddMinutes(10)
            || !DirectCommunityUpdateUriPolicy.IsAllowed(release.InstallerUri))
        {
            return Blocked("direct_update_policy_invalid");
        }
        var previous = stored.Checkpoint;
        if (previous is not null)
        {
            var releaseVersionComparison = SemanticVersionComparer
                .Compare(release.Version, previous.HighestVersion);
            // With no payload hash to compare, a same-version release counts as a replay if its
            // id, installer URI, size or publish time differ from the stored ones.
            var sameVersionChanged = releaseVersionComparison == 0
                && (release.Id != previous.ReleaseId
                    || release.InstallerUri.AbsoluteUri != previous.InstallerUrl
                    || release.InstallerSizeBytes != previous.InstallerSizeBytes
                    || release.PublishedAt != previous.PublishedAt);
            if (releaseVersionComparison < 0 || release.PublishedAt < previous.PublishedAt
                || sameVersionChanged)
                return Blocked("direct_update_replay_blocked");
        }

        // The release minimum goes through the floor helper before being raised to any higher
        // stored minimum below.
        var minimum = CommunityDirectReleaseFloor.StrongestMinimum(release.MinimumSupportedVersion);
        var forcedThrough = release.ForceUpdate ? release.Version : null;
        if (previous is not null)
        {
            if (SemanticVersionComparer.Compare(previous.MinimumSupportedVersion, minimum) > 0)
                minimum = previous.MinimumSupportedVersion;
            // The forced ceiling keeps the higher of the stored and new values, as in CheckAsync.
            if (previous.ForcedThroughVersion is not null
                && (forcedThrough is null || SemanticVersionComparer.Compare(
                    previous.ForcedThroughVersion, forcedThrough) > 0))
                forcedThrough = previous.ForcedThroughVersion;
        }
        var checkpoint = new DirectLauncherUpdateCheckpoint(
            1, release.Id, release.Version, minimum, forcedThrough,
            release.InstallerUri.AbsoluteUri, release.InstallerSizeBytes, release.PublishedAt);
        // A failed save blocks, so a release is never offered without its policy being persisted.
        try { _directStore.Save(checkpoint); }
        catch { return Blocked("direct_update_policy_store_unavailable"); }

        // Every direct outcome allows browser recovery, whether the update is required or
        // optional.
        return checkpoint.Blocks(_build.Version)
            ? new LauncherUpdateGateResult(
                LauncherUpdateGateDisposition.RequiredUpdate, release, "direct_update_required",
                CanBrowserRecover: true)
            : new LauncherUpdateGateResult(
                LauncherUpdateGateDisposition.OptionalUpdate, release, "direct_update_available",
                CanBrowserRecover: true);
    }

    /// <summary>
    /// Fallback when no fresh direct release is usable. It blocks when the community floor blocks
    /// this build or the stored checkpoint does; otherwise it proceeds with the given code.
    /// </summary>
    private LauncherUpdateGateResult DirectStoredPolicyOrProceed(
        DirectLauncherUpdateCheckpoint? checkpoint, string code)
        => CommunityDirectReleaseFloor.Blocks(_build) || checkpoint?.Blocks(_build.Version) == true
            ? Blocked(code)
            : new LauncherUpdateGateResult(LauncherUpdateGateDisposition.Proceed, null, code, CanBrowserRecover: false);

    /// <summary>
    /// Fallback for the envelope path. It blocks when the stored checkpoint blocks this version or
    /// failWhenNoCheckpoint is set; otherwise it proceeds with no release.
    /// </summary>
    private LauncherUpdateGateResult StoredPolicyOrProceed(
        LauncherUpdateCheckpoint? checkpoint, string code, bool failWhenNoCheckpoint = false)
        => checkpoint?.Blocks(_build.Version) == true || failWhenNoCheckpoint
            ? Blocked(code)
            : new LauncherUpdateGateResult(LauncherUpdateGateDisposition.Proceed, null, code, CanBrowserRecover: false);

    /// <summary>
    /// Policy-unavailable result with no release; browser recovery is offered only to community
    /// preview builds.
    /// </summary>
    private LauncherUpdateGateResult Blocked(string code)
        => new(LauncherUpdateGateDisposition.RequiredPolicyUnavailable, null, code,
            CanBrowserRecover: _build.IsCommunityPreview);

    /// <summary>
    /// Derives the rollout bucket from the installation and release ids, so one install gets the
    /// same answer for a given release on every check.
    /// </summary>
    private static bool IsInRollout(Guid installationId, Guid releaseId, int percentage)
    {
        // Percentages at or beyond 0 and 100 skip hashing.
        if (percentage <= 0) return false;
        if (percentage >= 100) return true;

        Span<byte> material = stackalloc byte[32];
        installationId.TryWriteBytes(material[..16]);
        releaseId.TryWriteBytes(material[16..]);
        Span<byte> digest = stackalloc byte[32];
        SHA256.HashData(material, digest);
        // The first four digest bytes, taken modulo 100, give a bucket from 0 to 99. With 25
        // percent, buckets 0 through 24 are in the rollout.
        var value = BitConverter.ToUInt32(digest[..4]) % 100u;
        CryptographicOperations.ZeroMemory(material);
        CryptographicOperations.ZeroMemory(digest);
        return value < percentage;
    }
}
