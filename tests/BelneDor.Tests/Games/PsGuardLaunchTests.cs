using System.IO.Compression;
using System.Security.Cryptography;
using BelneDor.Core.Security;
using BelneDor.Services.Guard;
using BelneDor.Tests.Core;

namespace BelneDor.Tests.Games;

public sealed class PsGuardLaunchTests
{
    [Theory]
    // A sidecar policy signed by a key the program does not pin.
    [InlineData("sample-game", "0b7e5a34-2f4c-4d2e-9a51-6c1f3e8d7b20", "2.1.0", true, "psguard_trust_unavailable")]
    // DayZ 1.30 with no policy at all never falls back to an unsigned plan.
    [InlineData("dayz", "3a5d5963-c939-46d5-8444-291aca6e7130", "1.30.0", false, "psguard_policy_release_mismatch")]
    public void A_guarded_launch_without_a_verified_policy_is_refused(string slug, string artifactId, string version,
        bool signedSidecar, string code)
    {
        using var workspace = WorkspaceDirectory.Create();
        var install = workspace.Path("games/" + slug);
        File.WriteAllText(Path.Combine(install, "game.exe"), "game");
        // The archive is built in memory and its SHA-256 becomes the pinned hash in the release
        // identity.
        var archive = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after disposing the zip, which writes the
        // central directory.
        using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(zip.CreateEntry("game.exe").Open()))
            writer.Write("game");
        var release = new GuardReleaseIdentity(slug, Guid.Parse(artifactId), version, "game.exe", null,
            Convert.ToHexStringLower(SHA256.HashData(archive.ToArray())));
        if (signedSidecar)
        {
            var now = DateTimeOffset.UtcNow;
            // The policy is valid from one minute ago for 30 days, so only the signing key can be
            // the reason for refusal.
            var draft = GuardPolicyDraftBuilder.FromPinnedZip(archive, release,
                [new GuardArchiveSelection("game.exe", "game.exe")], 1, now.AddMinutes(-1), now.AddDays(30));
            // Signed by a test key with the right domain and key id, but not a key the program
            // pins.
            var envelope = new Ed25519TestKey().Envelope(draft.Payload);
            envelope["domain"] = PsGuardPolicyParser.Domain;
            envelope["key_id"] = "guard-1";
            File.WriteAllBytes(Path.Combine(install, PsGuardPolicySource.SidecarFileName), Ed25519TestKey.Json(envelope));
        }
        using var guard = new PsGuardService(new PsGuardPolicySource());

        var refused = Assert.Throws<PsGuardException>(() =>
            guard.Prepare(release, install, Path.Combine(install, "game.exe"), null, CancellationToken.None));

        Assert.Equal(code, refused.Code);
        // A refusal must also leave the service state at RecheckRequired with the same code.
        Assert.Equal((PsGuardStage.RecheckRequired, code), (guard.Current.Stage, guard.Current.ErrorCode));
    }
}
