using System.Globalization;
using System.Security.Cryptography;
using BelneDor.Tests.Core;

namespace BelneDor.Tests.Updates;

/// <summary>The signed envelope of launcher release 2.1.0 on the stable channel, as the release API returns it.</summary>
internal static class SignedReleaseEnvelope
{
    public const string InstallerPath = "/downloads/Setup-2.1.0.exe";

    /// <summary>Signed with the test key over the payload, or over signedBytes when given.</summary>
    public static byte[] Create(Ed25519TestKey key, byte[] installer, string minimum = "2.0.0", bool force = false, byte[]? signedBytes = null)
    {
        var payload = Ed25519TestKey.Json(new
        {
            schema = "ps-play-app-release/v2", id = Guid.NewGuid().ToString("D"), platform = "windows-x64",
            channel = "stable", version = "2.1.0", minimum_supported_version = minimum, force_update = force,
            rollout_percentage = 100, signing_key_id = "release-2026",
            installer = new { url = "https://updates.example" + InstallerPath, size_bytes = installer.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(installer)) },
            release_notes_fa = (string?)null, release_notes_en = "Fixes",
            published_at = DateTimeOffset.UtcNow.AddDays(-1).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
        });
        var envelope = key.Envelope(payload, signedBytes);
        envelope["update_available"] = true;
        return Ed25519TestKey.Json(envelope);
    }
}
