using System.IO.Compression;
using System.Security.Cryptography;
using BelneDor.Core.Security;

namespace BelneDor.Tests.Core;

public sealed class PsGuardPolicyParserTests
{
    private static readonly DateTimeOffset IssuedAt = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>A release archive of two files and the unsigned policy draft the builder makes from it.</summary>
    private static (GuardReleaseIdentity Release, UnsignedGuardPolicyDraft Draft) Draft()
    {
        var archive = new MemoryStream();
        using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, content) in new[] { ("bin/game.exe", "game"), ("bin/engine.dll", "engine") })
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(content);
            }
        }
        var release = new GuardReleaseIdentity("sample-game", Guid.Parse("0b7e5a34-2f4c-4d2e-9a51-6c1f3e8d7b20"), "2.1.0",
            "bin/game.exe", null, Convert.ToHexStringLower(SHA256.HashData(archive.ToArray())));
        var draft = GuardPolicyDraftBuilder.FromPinnedZip(archive, release,
            [new GuardArchiveSelection("bin/game.exe", "bin/game.exe"), new GuardArchiveSelection("bin/engine.dll", "bin/engine.dll", true)],
            3, IssuedAt, IssuedAt.AddDays(30));
        return (release, draft);
    }

    private static byte[] Envelope(Ed25519TestKey key, byte[] payload, string keyId = "guard-1", byte[]? signedBytes = null)
    {
        var envelope = key.Envelope(payload, signedBytes);
        envelope["domain"] = PsGuardPolicyParser.Domain;
        envelope["key_id"] = keyId;
        return Ed25519TestKey.Json(envelope);
    }

    [Fact]
    public void SignedDraftIsVerifiedIntoThePolicy()
    {
        var key = new Ed25519TestKey();
        var (release, draft) = Draft();

        var policy = new PsGuardPolicyParser(key.Verifier, "guard-1").Parse(Envelope(key, draft.Payload), release, IssuedAt.AddDays(1));

        Assert.Equal((3, IssuedAt.AddDays(30), draft.PayloadSha256, "bin/game.exe"),
            (policy.Revision, policy.ExpiresAt, policy.PayloadSha256, policy.RuntimeExecutableRelativePath));
        Assert.Equal(["bin/engine.dll", "bin/game.exe"], policy.Files.Select(file => file.Path));
        Assert.Equal(new GuardRuntimeModuleRule("bin/engine.dll", true), Assert.Single(policy.RuntimeModules));
    }

    [Theory]
    [InlineData("changed_byte", 1, "psguard_policy_signature")]
    [InlineData("wrong_key_id", 1, "psguard_policy_key")]
    [InlineData("", 31, "psguard_policy_expired")]
    [InlineData("", -1, "psguard_policy_expired")]
    public void TamperedForeignOrOutOfDatePolicyIsRefused(string change, int daysSinceIssue, string code)
    {
        var key = new Ed25519TestKey();
        var (release, draft) = Draft();
        var payload = draft.Payload.ToArray();
        if (change == "changed_byte") payload[payload.Length / 2] ^= 0x01;

        var error = Assert.Throws<PsGuardException>(() => new PsGuardPolicyParser(key.Verifier, "guard-1").Parse(
            Envelope(key, payload, change == "wrong_key_id" ? "guard-2" : "guard-1", draft.Payload), release,
            IssuedAt.AddDays(daysSinceIssue)));

        Assert.Equal(code, error.Code);
    }
}
