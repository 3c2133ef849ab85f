using System.Text;
using BelneDor.Core.Distribution;

namespace BelneDor.Tests.Core;

public sealed class AppReleaseManifestParserTests
{
    /// <summary>
    /// Builds a signed release envelope. The refusal cases vary only minimum and host.
    /// </summary>
    private static byte[] Envelope(Ed25519TestKey key, string minimum = "2.0.0", string host = "updates.example")
    {
        var payload = Ed25519TestKey.Json(new
        {
            schema = "ps-play-app-release/v2", id = "0b6f3c1e-2d4a-4f8b-9c7e-5a1d2e3f4b6c", platform = "windows-x64",
            channel = "stable", version = "2.1.0", minimum_supported_version = minimum, force_update = false,
            rollout_percentage = 50, signing_key_id = "release-2026",
            installer = new { url = $"https://{host}/downloads/Setup-2.1.0.exe", size_bytes = 123456, sha256 = new string('b', 64) },
            release_notes_fa = (string?)null, release_notes_en = "Fixes", published_at = "2026-01-02T03:04:05Z",
        });
        var envelope = key.Envelope(payload);
        // update_available is added after signing, outside the signed payload.
        envelope["update_available"] = true;
        return Ed25519TestKey.Json(envelope);
    }

    [Fact]
    public void SignedReleaseIsOfferedAsLauncherUpdate()
    {
        var key = new Ed25519TestKey();
        var parser = new AppReleaseManifestParser(key.Verifier, "release-2026");

        ILauncherUpdateRelease release = parser.ParseAvailable(Envelope(key));
        var signed = Assert.IsType<VerifiedAppRelease>(release);

        Assert.Equal(("2.1.0", 123456L, false), (release.Version, release.InstallerSizeBytes, release.IsDirectCommunityRelease));
        Assert.Equal((50, "release-2026"), (signed.RolloutPercentage, signed.SigningKeyId));
        Assert.Equal(new Uri("https://updates.example/downloads/Setup-2.1.0.exe"), Assert.Single(signed.Files).Mirrors[0]);
        // A reply with no update carries no signature and is still accepted.
        Assert.False(parser.ParseLatest("{\"update_available\":false}"u8).UpdateAvailable);
    }

    /// <summary>
    /// Refused cases: a key id other than the pinned one; a minimum version above the release's
    /// 2.1.0; and an installer host that only begins with the expected name.
    /// </summary>
    [Theory]
    [InlineData("other-key", "2.0.0", "updates.example", "unknown_signing_key")]
    [InlineData("release-2026", "2.2.0", "updates.example", "invalid_minimum_supported_version")]
    [InlineData("release-2026", "2.0.0", "updates.example.net", "invalid_installer_url")]
    public void ReleaseOutsideTheTrustedBoundsIsRefused(string pinnedKeyId, string minimum, string host, string code)
    {
        var key = new Ed25519TestKey();

        var error = Assert.Throws<AppReleaseManifestException>(
            () => new AppReleaseManifestParser(key.Verifier, pinnedKeyId).ParseAvailable(Envelope(key, minimum, host)));

        Assert.Equal(code, error.Code);
    }
}
