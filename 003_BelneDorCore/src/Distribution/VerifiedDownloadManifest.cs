using System;
using System.Collections.Generic;
using System.Text.Json;

namespace BelneDor.Core.Distribution;

/// <summary>
/// A catalog entry whose exact signed payload has been authenticated.
/// </summary>
public sealed class VerifiedDownloadManifest : IVerifiedDownloadSet
{
    /// <summary>
    /// Only the parser builds this type, and only after the digest and signature checks pass. Every
    /// field except DisplayGame and ReleaseNotes comes from the signed payload.
    /// </summary>
    internal VerifiedDownloadManifest(
        int schema,
        PackageArtifactKind artifactKind,
        Guid artifactId,
        string? gameSlug,
        string channel,
        string version,
        string? minimumLauncherVersion,
        IReadOnlyList<PackageFile> files,
        IReadOnlyList<PackageInstallStep> installSteps,
        DateTimeOffset? publishedAt,
        string signedPayloadSha256,
        PackageGameDisplay? displayGame,
        string? releaseNotes)
    {
        Schema = schema;
        ArtifactKind = artifactKind;
        ArtifactId = artifactId;
        GameSlug = gameSlug;
        Channel = channel;
        Version = version;
        MinimumLauncherVersion = minimumLauncherVersion;
        Files = files;
        InstallSteps = installSteps;
        PublishedAt = publishedAt;
        // This is the outer digest text. It has already been compared with the hash of the signed
        // bytes, and it is lowercase hex only.
        SignedPayloadSha256 = signedPayloadSha256;
        // This field is unsigned. Only its Slug is bound, because the parser requires it to equal
        // GameSlug, which includes both being null.
        DisplayGame = displayGame;
        ReleaseNotes = releaseNotes;
    }

    /// <summary>
    /// Gets the verified schema number.
    /// </summary>
    public int Schema { get; }

    /// <summary>
    /// Gets whether this verified release is a complete game package or server mod.
    /// </summary>
    public PackageArtifactKind ArtifactKind { get; }

    /// <summary>
    /// Gets the immutable artifact identifier.
    /// </summary>
    public Guid ArtifactId { get; }

    /// <inheritdoc />
    public Guid DistributionId => ArtifactId;

    /// <summary>
    /// Gets the exact game slug, or <see langword="null"/> for a launcher release.
    /// </summary>
    public string? GameSlug { get; }

    /// <summary>
    /// Gets the update channel.
    /// </summary>
    public string Channel { get; }

    /// <summary>
    /// Gets the exact release version.
    /// </summary>
    public string Version { get; }

    /// <summary>
    /// Gets the minimum compatible launcher version.
    /// </summary>
    public string? MinimumLauncherVersion { get; }

    /// <summary>
    /// Gets the signed files in deterministic order.
    /// </summary>
    public IReadOnlyList<PackageFile> Files { get; }

    /// <summary>
    /// Gets the fixed-action staged installation plan.
    /// </summary>
    public IReadOnlyList<PackageInstallStep> InstallSteps { get; }

    /// <summary>
    /// Gets the signed publication timestamp.
    /// </summary>
    public DateTimeOffset? PublishedAt { get; }

    /// <summary>
    /// Gets the SHA-256 digest of the exact signed payload octets.
    /// </summary>
    public string SignedPayloadSha256 { get; }

    /// <summary>
    /// Gets display metadata from the outer catalog entry.
    /// </summary>
    public PackageGameDisplay? DisplayGame { get; }

    /// <summary>
    /// Gets provider-visible release notes.
    /// </summary>
    public string? ReleaseNotes { get; }

    /// <inheritdoc />
    public override string ToString()
    {
        // The text holds only identity, version and file count. Mirrors, hashes and notes stay out
        // of it.
        return $"Verified package {ArtifactId} {Version} ({Files.Count} file(s); signature verified)";
    }
}
