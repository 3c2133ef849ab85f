using BelneDor.Core.Distribution;

namespace BelneDor.Tests.Core;

public sealed class ServerModManifestParserTests
{
    private static readonly Guid ServerId = Guid.Parse("9a8b7c6d-5e4f-4a3b-8c2d-1e0f9a8b7c6d");
    private static readonly DateTimeOffset IssuedAt = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    private static object Mod(int order, string slug, string folder) => new
    {
        order, slug, display_name_fa = slug, display_name_en = slug, folder, version = "1.4",
        archive_size_bytes = 2048, archive_sha256 = new string('c', 64), content_size_bytes = 4096,
        content_file_count = 3, content_sha256 = new string('d', 64), content_digest_algorithm = "sha256-tree",
        artifact_id = Guid.NewGuid().ToString("D"), artifact_version = "1.4.0", artifact_channel = "stable",
    };

    private static byte[] Envelope(Ed25519TestKey key, params object[] mods) => Ed25519TestKey.Json(key.Envelope(Ed25519TestKey.Json(new
    {
        schema = 2, kind = "server_mod_set", publishing_key_id = "modset-1", server_id = ServerId.ToString("D"),
        game_slug = "dayz", revision = 7, issued_at = "2026-03-01T12:00:00Z", expires_at = "2026-03-01T13:00:00Z",
        required_game_build = "1.28.161464", set_sha256 = new string('e', 64), mods,
    })));

    private static ServerModManifestParser Parser(Ed25519TestKey key, TimeSpan sinceIssue) =>
        new(key.Verifier, "modset-1", () => IssuedAt + sinceIssue);

    [Fact]
    public void SignedModSetIsVerifiedInOrder()
    {
        var key = new Ed25519TestKey();

        var set = Parser(key, TimeSpan.FromMinutes(5)).Parse(Envelope(key, Mod(1, "cf", "@CF"), Mod(2, "df", "@DF")), ServerId, "dayz");

        Assert.Equal((ServerId, 7, "modset-1"), (set.ServerId, set.Revision, set.PublishingKeyId));
        Assert.Equal(["@CF", "@DF"], set.Mods.Select(mod => mod.Folder));
    }

    [Theory]
    [InlineData(false, 5, 1, "mod_set_target_mismatch")]
    [InlineData(true, 60, 1, "mod_set_expired")]
    [InlineData(true, 5, 2, "invalid_mod_order")]
    public void ModSetForAnotherServerOrOutOfDateOrOutOfOrderIsRefused(bool sameServer, int minutesSinceIssue, int firstOrder, string code)
    {
        var key = new Ed25519TestKey();
        var envelope = Envelope(key, Mod(firstOrder, "cf", "@CF"));

        var error = Assert.Throws<ServerModManifestException>(() => Parser(key, TimeSpan.FromMinutes(minutesSinceIssue))
            .Parse(envelope, sameServer ? ServerId : Guid.NewGuid(), "dayz"));

        Assert.Equal(code, error.Code);
    }
}
