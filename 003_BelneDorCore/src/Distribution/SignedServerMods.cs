/*
 * Holds the data for a server-mod set: one record per mod, an immutable class for the set's
 * metadata and its mods, and an exception that carries a code. Because the set's constructor is
 * internal, only code in this assembly can create a VerifiedServerModSet; other code only reads
 * its properties.
 */
using System;
using System.Collections.Generic;

namespace BelneDor.Core.Distribution;

/// <summary>One signed server-mod entry.</summary>
public sealed record ServerModEntry(
    int Order,
    string Slug,
    string DisplayNameFa,
    string DisplayNameEn,
    string Folder,
    string Version,
    long ArchiveSizeBytes,
    string ArchiveSha256,
    long ContentSizeBytes,
    int ContentFileCount,
    string ContentSha256,
    string ContentDigestAlgorithm,
    Guid ArtifactId,
    string ArtifactVersion,
    string ArtifactChannel);

/// <summary>Immutable result of Config Service signature and semantic verification.</summary>
public sealed class VerifiedServerModSet
{
    /// <summary>
    /// Stores each argument exactly as given, with no checks, including the reference to the mods
    /// list.
    /// </summary>
    internal VerifiedServerModSet(Guid serverId, string gameSlug, int revision, DateTimeOffset issuedAt,
        DateTimeOffset expiresAt, string requiredGameBuild, string setSha256, IReadOnlyList<ServerModEntry> mods,
        string signedPayloadSha256, string publishingKeyId)
    {
        ServerId = serverId; GameSlug = gameSlug; Revision = revision; IssuedAt = issuedAt;
        ExpiresAt = expiresAt; RequiredGameBuild = requiredGameBuild; SetSha256 = setSha256; Mods = mods;
        SignedPayloadSha256 = signedPayloadSha256; PublishingKeyId = publishingKeyId;
    }

    /// <summary>
    /// Schema and Kind are fixed values for every instance and do not come from constructor
    /// arguments.
    /// </summary>
    public int Schema => 2;
    public string Kind => "server_mod_set";
    public Guid ServerId { get; }
    public string GameSlug { get; }
    public int Revision { get; }
    public DateTimeOffset IssuedAt { get; }
    public DateTimeOffset ExpiresAt { get; }
    public string RequiredGameBuild { get; }
    public string SetSha256 { get; }
    public IReadOnlyList<ServerModEntry> Mods { get; }
    public string SignedPayloadSha256 { get; }
    public string PublishingKeyId { get; }
    /// <summary>
    /// For example, revision 3 with two mods gives "Verified server mod set {guid} r3 (2 mod(s);
    /// signature verified)".
    /// </summary>
    public override string ToString() => $"Verified server mod set {ServerId:D} r{Revision} ({Mods.Count} mod(s); signature verified)";
}

/// <summary>Fail-closed error produced while verifying a Config Service envelope.</summary>
public sealed class ServerModManifestException : Exception
{
    /// <summary>
    /// Code is stored apart from the message, so callers can branch on it.
    /// </summary>
    public ServerModManifestException(string code, string message, Exception? innerException = null)
        : base(message, innerException) => Code = code;
    public string Code { get; }
}
