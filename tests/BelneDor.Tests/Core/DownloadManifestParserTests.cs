using System.Text;
using BelneDor.Core.Distribution;

namespace BelneDor.Tests.Core;

public sealed class DownloadManifestParserTests
{
    private static readonly Guid ArtifactId = Guid.Parse("6f1c2a9e-3b5d-4c7a-9e21-0d8f4b6a1c35");
    private static readonly string FileHash = new('a', 64);

    /// <summary>
    /// The defaults describe a valid zip package; each refusal case changes one field.
    /// </summary>
    private static object Payload(string fileName = "dayz.zip", string compression = "zip", string stepType = "extract_zip") => new
    {
        schema = 1, artifact_id = ArtifactId.ToString("D"), game_slug = "dayz", channel = "stable", version = "1.2.0",
        minimum_launcher_version = (string?)null,
        files = new[] { new { name = fileName, size_bytes = 1024, sha256 = FileHash, mirrors = new[] { "https://cdn.example/dayz.zip" }, compression } },
        install_steps = new[] { new { type = stepType, source = fileName, target = "." } },
        published_at = (string?)null,
    };

    /// <summary>
    /// The outer fields copy the payload's metadata but list no files or steps. The parsed file and
    /// step asserted below must therefore come from the signed payload.
    /// </summary>
    private static byte[] Entry(Ed25519TestKey key, byte[] payload, byte[]? signedBytes = null)
    {
        var entry = key.Envelope(payload, signedBytes);
        entry["schema"] = 1;
        entry["artifact_id"] = ArtifactId.ToString("D");
        entry["game"] = new { id = 7, slug = "dayz", name_fa = "دی‌زی", name_en = "DayZ" };
        entry["channel"] = "stable";
        entry["version"] = "1.2.0";
        entry["minimum_launcher_version"] = null;
        entry["files"] = Array.Empty<object>();
        entry["install_steps"] = Array.Empty<object>();
        entry["published_at"] = null;
        entry["release_notes"] = "Patch";
        return Ed25519TestKey.Json(entry);
    }

    [Fact]
    public void SignedManifestIsAcceptedAndAChangedByteIsRefused()
    {
        var key = new Ed25519TestKey();
        var parser = new DownloadManifestParser(key.Verifier);
        var payload = Ed25519TestKey.Json(Payload());

        var manifest = parser.Parse(Entry(key, payload));

        Assert.Equal(ArtifactId, manifest.DistributionId);
        Assert.Equal(PackageArtifactKind.GamePackage, manifest.ArtifactKind);
        var file = Assert.Single(manifest.Files);
        Assert.Equal(("dayz.zip", PackageCompression.Zip), (file.Name, file.Compression));
        Assert.Equal(PackageInstallAction.ExtractZip, Assert.Single(manifest.InstallSteps).Action);

        // Same signature, one payload byte changed ("1.2.0" -> "1.3.0"), digest recomputed to match.
        var changed = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("1.2.0", "1.3.0"));
        // The outer fields still say 1.2.0, so only the signature check can catch the change.
        var error = Assert.Throws<DownloadManifestException>(() => parser.Parse(Entry(key, changed, signedBytes: payload)));
        Assert.Equal("invalid_signature", error.Code);
    }

    /// <summary>
    /// Refused cases: a parent-directory name; a reserved device name inside a folder; an extract
    /// step on an uncompressed file; and an unknown step type.
    /// </summary>
    [Theory]
    [InlineData("../dayz.zip", "zip", "extract_zip", "invalid_file_name")]
    [InlineData("bin/nul.zip", "zip", "extract_zip", "invalid_file_name")]
    [InlineData("dayz.zip", "none", "extract_zip", "invalid_extract_source")]
    [InlineData("dayz.zip", "zip", "run_script", "unsupported_install_action")]
    public void SignedButUnsafePackagesAreRefused(string fileName, string compression, string stepType, string code)
    {
        var key = new Ed25519TestKey();
        var payload = Ed25519TestKey.Json(Payload(fileName, compression, stepType));

        var error = Assert.Throws<DownloadManifestException>(() => new DownloadManifestParser(key.Verifier).Parse(Entry(key, payload)));

        Assert.Equal(code, error.Code);
    }
}
