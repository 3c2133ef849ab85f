using BelneDor.Core.Security;
using BelneDor.Services.Api;
using BelneDor.Services.Downloads;
using BelneDor.Services.Games;
using System.IO;
using static BelneDor.Services.Games.DayZ130Installation;

namespace BelneDor.Services.Guard;

public sealed class PsGuardPolicySource : IPsGuardPolicySource
{
    public const string SidecarFileName = ".psplay-guard.json";
    internal static readonly Guid DayZFull130ArtifactId = Guid.Parse("3a5d5963-c939-46d5-8444-291aca6e7130");

    /// <summary>
    /// Tries an embedded policy first, then a sidecar file in the install root, and both must pass
    /// the signed parser. With no policy, DayZ 1.30 is refused, DayZ on the TorriRen server gets the
    /// embedded pair, and any other game gets no coverage.
    /// </summary>
    public GuardProtectionPlan Resolve(GuardReleaseIdentity release, string installPath, Guid? serverId, DateTimeOffset now)
    {
        if (!GameLibrarySlug.IsSafe(release.GameSlug))
            throw new PsGuardException("psguard_policy_release_mismatch");
        // DayZ 1.30 is recognised only when the slug, artifact id and version all match.
        bool isDayZ130 = release.GameSlug == "dayz"
            && release.ArtifactId == DayZFull130ArtifactId
            && release.Version == "1.30.0";
        bool copied130 = isDayZ130 && DayZ130PatchService.Matches(installPath, DayZ130Installation.CopiedRuntime);
        string resource = isDayZ130
            ? copied130 ? "dayz130-copied" : "dayz130-steam"
            : release.GameSlug;
        using Stream? embedded = typeof(PsGuardPolicySource).Assembly.GetManifestResourceStream($"BelneDor.GuardPolicies.{resource}.json");
        byte[]? raw = null;
        if (embedded is not null)
        {
            // The bound is 2 to 262144 bytes, so the checked int cast below cannot overflow.
            if (embedded.Length < 2 || embedded.Length > 262144)
                throw new PsGuardException("psguard_policy_size");
            raw = new byte[checked((int)embedded.Length)];
            embedded.ReadExactly(raw);
        }
        else
        {
            // There is no unsigned compatibility mode. A sidecar policy is only
            // accepted after it passes the signed policy parser below.
            string path = LibraryPathPolicy.ResolveWithinRoot(installPath, SidecarFileName, allowReparsePoint: false, mustExist: false);
            LibraryPathPolicy.RejectExistingReparsePoints(path);
            bool exists;
            // Only a missing file or directory counts as absent. Any other error from
            // GetAttributes propagates.
            try
            {
                File.GetAttributes(path);
                exists = true;
            }
            catch (FileNotFoundException)
            {
                exists = false;
            }
            catch (DirectoryNotFoundException)
            {
                exists = false;
            }
            if (exists)
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (stream.Length < 2 || stream.Length > 262144)
                    throw new PsGuardException("psguard_policy_size");
                raw = new byte[checked((int)stream.Length)];
                stream.ReadExactly(raw);
            }
        }
        if (raw is not null)
        {
            var verified = (PinnedPublishingTrust.CreatePsGuardPolicyParser()
                    ?? throw new PsGuardException("psguard_trust_unavailable"))
                .Parse(raw, release, now);
            var protectedFiles = verified.Files;
            // The overlay merge applies to DayZ only on the TorriRen server.
            if (release.GameSlug == "dayz" && serverId == EmbeddedDayZCoreScriptsRepair.TorriRenServerId)
            {
                // Keep overlay-only paths locally protected even when a remote or
                // local policy omits them. A conflicting entry is untrustworthy.
                var merged = protectedFiles.ToList();
                // In a copied runtime, the steam_api64.dll entry is replaced by CopiedRuntime.
                foreach (var core in DayZ130PatchService.CriticalFiles.Select(file =>
                             copied130 && file.Path == "steam_api64.dll" ? CopiedRuntime : file))
                {
                    // Paths match case-insensitively. An existing entry must agree on both size
                    // and hash, or the plan is rejected.
                    var existing = merged.FirstOrDefault(file =>
                        string.Equals(file.Path, core.Path, StringComparison.OrdinalIgnoreCase));
                    if (existing is null) merged.Add(core);
                    else if (existing.SizeBytes != core.SizeBytes ||
                             !string.Equals(existing.Sha256, core.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new PsGuardException("psguard_policy_core_overlay_conflict");
                }
                protectedFiles = merged.AsReadOnly();
            }
            return new GuardProtectionPlan(
                PsGuardCoverage.SignedCriticalFiles,
                protectedFiles,
                verified.ExpiresAt,
                verified.PayloadSha256,
                verified.RuntimeModules,
                verified.RuntimeExecutableRelativePath);
        }
        // DayZ 1.30 never falls back to the unsigned pair.
        if (isDayZ130) throw new PsGuardException("psguard_policy_release_mismatch");
        if (release.GameSlug == "dayz" && serverId == EmbeddedDayZCoreScriptsRepair.TorriRenServerId)
        {
            // A signed policy above is always stronger when present. This unsigned
            // embedded pair is an offline degraded start; dynamic files cannot be
            // represented here and must never be guessed from arbitrary modules.
            return new GuardProtectionPlan(
                PsGuardCoverage.EmbeddedDayZCorePair,
                DayZ130PatchService.CriticalFiles,
                DateTimeOffset.MaxValue,
                "embedded-torriren-1.30");
        }
        // Other games without a policy get an empty plan that never expires.
        return new GuardProtectionPlan(
            PsGuardCoverage.None,
            Array.Empty<GuardProtectedFile>(),
            DateTimeOffset.MaxValue,
            "unconfigured");
    }
}
