/*
 * Builds an unsigned guard-policy draft from a seekable ZIP. It first checks the release identity,
 * timing and file selection without reading the archive. It then hashes the whole archive against
 * the pinned hash, hashes each selected entry, and serializes everything to JSON with that
 * payload's SHA-256. VerifiedGuardPolicy is a read-only holder whose constructor is internal, so
 * only this assembly can create one.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace BelneDor.Core.Security;

public sealed record GuardProtectedFile(string Path, long SizeBytes, string Sha256);
public sealed record GuardRuntimeModuleRule(string Path, bool RequiredAfterStart);
public sealed record GuardReleaseIdentity(string GameSlug, Guid ArtifactId, string Version, string ExecutableRelativePath, string? SignedReleaseManifestSha256, string ArchiveSha256);
/// <summary>
/// The code doubles as the exception message, so callers can branch on Code or read it from
/// Message.
/// </summary>
public sealed class PsGuardException(string code, Exception? inner = null) : Exception(code, inner) { public string Code { get; } = code; }
public sealed class VerifiedGuardPolicy
{
    /// <summary>
    /// Stores every argument as given without checking it, so validation must happen before
    /// construction.
    /// </summary>
    internal VerifiedGuardPolicy(GuardReleaseIdentity release, int revision, DateTimeOffset expiresAt, IReadOnlyList<GuardProtectedFile> files, string payloadHash, IReadOnlyList<GuardRuntimeModuleRule> runtimeModules, string runtimeExecutable)
    { Release = release; Revision = revision; ExpiresAt = expiresAt; Files = files; PayloadSha256 = payloadHash; RuntimeModules = runtimeModules; RuntimeExecutableRelativePath = runtimeExecutable; }
    public GuardReleaseIdentity Release { get; }
    public int Revision { get; }
    public DateTimeOffset ExpiresAt { get; }
    public IReadOnlyList<GuardProtectedFile> Files { get; }
    public string PayloadSha256 { get; }
    public IReadOnlyList<GuardRuntimeModuleRule> RuntimeModules { get; }
    public string RuntimeExecutableRelativePath { get; }
}

public static partial class GuardPolicyDraftBuilder
{
    public static UnsignedGuardPolicyDraft FromPinnedZip(Stream archive,GuardReleaseIdentity release,IReadOnlyList<GuardArchiveSelection> selected,int revision,DateTimeOffset issuedAt,DateTimeOffset? expiresAt,CancellationToken cancellation=default,string? runtimeExecutable=null)
    {
        // 22 bytes is the size of an empty ZIP's end-of-central-directory record, so anything
        // shorter cannot be a ZIP; the upper bound is 100 GiB.
        if(!archive.CanRead||!archive.CanSeek||archive.Length<22||archive.Length>100L*1024*1024*1024) throw new PsGuardException("psguard_draft_archive");
        // The signed manifest hash is optional, but when present it must pass the same hash check
        // as the archive hash.
        if(!Slug().IsMatch(release.GameSlug) || release.ArtifactId==Guid.Empty || !Distribution.SemanticVersionComparer.IsValid(release.Version) || !IsHash(release.ArchiveSha256) || (release.SignedReleaseManifestSha256 is not null && !IsHash(release.SignedReleaseManifestSha256))) throw new PsGuardException("psguard_draft_release");
        // Both times must carry a zero UTC offset, and a null expiry is allowed. Otherwise the
        // expiry must fall after issuedAt and at most 90 days later: exactly 90 days passes, 90
        // days and one second fails.
        if (revision < 1 || issuedAt.Offset != TimeSpan.Zero || (expiresAt is { } expiry && (expiry.Offset != TimeSpan.Zero || expiry <= issuedAt || expiry - issuedAt > TimeSpan.FromDays(90)))) throw new PsGuardException("psguard_policy_expired");
        var primary = SafePath(release.ExecutableRelativePath);
        if (selected.Count is < 1 or > 32) throw new PsGuardException("psguard_policy_files");
        // Case-insensitive sets make "Game.exe" and "game.EXE" count as duplicates.
        var selectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var selectedArchiveEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var runtimeBaseNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in selected)
        {
            var path = SafePath(item.Path);
            var archiveEntry = global::BelneDor.Core.Distribution.PortableRelativePath.Validate(item.ArchiveEntry, "guard_archive_entry");
            if (!selectedPaths.Add(path) || !selectedArchiveEntries.Add(archiveEntry)) throw new PsGuardException("psguard_policy_duplicate_file");
            // A runtime module must be an .exe or .dll, and its file name must be unique across
            // folders, so "a/x.dll" and "b/X.dll" together are rejected.
            if (item.RequiredRuntimeModule is not null && (!new[]{".exe",".dll"}.Contains(Path.GetExtension(path),StringComparer.OrdinalIgnoreCase) || !runtimeBaseNames.Add(Path.GetFileName(path)))) throw new PsGuardException("psguard_policy_modules");
        }
        if (!selectedPaths.Contains(primary)) throw new PsGuardException("psguard_policy_executable_missing");
        // The runtime executable must be one of the selected files and must end in .exe.
        if (runtimeExecutable is not null && (!selectedPaths.Contains(SafePath(runtimeExecutable)) || !runtimeExecutable.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))) throw new PsGuardException("psguard_policy_runtime_process");
        if (runtimeBaseNames.Count > 16) throw new PsGuardException("psguard_policy_modules");
        // Rewinds because the caller's stream may not be at the start.
        archive.Position=0;
        var archiveHash=Hash(archive,archive.Length,cancellation);
        if(!string.Equals(archiveHash,release.ArchiveSha256,StringComparison.OrdinalIgnoreCase))throw new PsGuardException("psguard_draft_archive_mismatch");
        // Hashing read to the end, so the ZIP reader needs the stream rewound again.
        archive.Position=0;
        using var zip=new System.IO.Compression.ZipArchive(archive,System.IO.Compression.ZipArchiveMode.Read,leaveOpen:true);
        if(zip.Entries.Count>100_000) throw new PsGuardException("psguard_draft_archive");
        var files=new List<object>();
        var modules=new List<object>();
        long total=0;
        // Ordinal ordering keeps the file list the same whatever order the caller passes, so the
        // same selection yields the same payload hash.
        foreach(var selection in selected.OrderBy(item=>item.Path,StringComparer.Ordinal))
        {
            cancellation.ThrowIfCancellationRequested();
            // Take(2) is enough to detect entries that differ only in case; the next line then
            // demands an exact-case match.
            var matches=zip.Entries.Where(entry=>string.Equals(entry.FullName,selection.ArchiveEntry,StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
            // Entries must be 1 byte to 128 MiB. 0xA000 in the Unix mode bits (upper 16 bits of
            // ExternalAttributes) marks a symbolic link, which is refused.
            if(matches.Length!=1 || matches[0].FullName!=selection.ArchiveEntry || matches[0].Length is <1 or > 128L*1024*1024 || ((matches[0].ExternalAttributes>>16)&0xF000)==0xA000) throw new PsGuardException("psguard_draft_archive_entry");
            var entry=matches[0];
            // The declared sizes of all selected entries may total at most 512 MiB; checked
            // arithmetic turns overflow into an exception.
            total=checked(total+entry.Length); if(total>512L*1024*1024) throw new PsGuardException("psguard_policy_files");
            using var input=entry.Open();
            // Hash also confirms that the decompressed byte count equals the entry's declared
            // Length.
            files.Add(new{path=selection.Path,sizeBytes=entry.Length,sha256=Hash(input,entry.Length,cancellation)});
            if (selection.RequiredRuntimeModule is { } needed)
                modules.Add(new { path = selection.Path, requiredAfterStart = needed });
        }
        // JSON property names come from these anonymous members, so renaming one changes the
        // payload and its hash. The evidence type is "signed_manifest" only when a manifest hash
        // was supplied.
        var draft=new{schema=2,protocolLabel="PSPlayGuard.v1",gameSlug=release.GameSlug,artifactId=release.ArtifactId.ToString("D"),releaseVersion=release.Version,executableRelativePath=primary,signedReleaseManifestSha256=release.SignedReleaseManifestSha256?.ToLowerInvariant(),archiveSha256=archiveHash,manifestEvidenceType=release.SignedReleaseManifestSha256 is null ? "operator_catalog" : "signed_manifest",runtimeExecutableRelativePath=runtimeExecutable,revision,issuedAt=issuedAt.ToString("O"),expiresAt=expiresAt?.ToString("O"),files,runtimeModules=modules};
        var payload=System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(draft);
        return new(payload,Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(payload)),files.Count,modules.Count);
    }
    /// <summary>
    /// Reads in 64 KiB chunks and throws as soon as more than exactLength bytes arrive, or at the
    /// end if fewer did. It returns lowercase hex.
    /// </summary>
    private static string Hash(Stream stream, long exactLength, CancellationToken cancellation)
    {
        var buffer = new byte[64 * 1024];
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long counted = 0;
        int read;
        while ((read = stream.Read(buffer)) != 0)
        {
            cancellation.ThrowIfCancellationRequested();
            counted = checked(counted + read);
            if (counted > exactLength) throw new PsGuardException("psguard_draft_archive_entry");
            hash.AppendData(buffer, 0, read);
        }
        if (counted != exactLength) throw new PsGuardException("psguard_draft_archive_entry");
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }
    private static string SafePath(string value)
    {
        // Only .exe, .dll, .pbo and .bisign paths are accepted, after the shared relative-path
        // validation.
        var normal=global::BelneDor.Core.Distribution.PortableRelativePath.Validate(value,"guard_path"); if(!new[]{".exe",".dll",".pbo",".bisign"}.Contains(Path.GetExtension(normal),StringComparer.OrdinalIgnoreCase)) throw new PsGuardException("psguard_policy_file_type"); return normal;
    }
    /// <summary>
    /// Requires exactly 64 hex characters in either case and rejects a string made only of '0'.
    /// </summary>
    private static bool IsHash(string? value) => value is not null && HashPattern().IsMatch(value) && value.Any(c => c!='0');
    /// <summary>
    /// The slug starts with a lowercase letter or digit and is at most 64 characters long.
    /// </summary>
    [GeneratedRegex("\\A[a-z0-9][a-z0-9-]{0,63}\\z",RegexOptions.CultureInvariant)] private static partial Regex Slug();
    [GeneratedRegex("\\A[0-9a-fA-F]{64}\\z",RegexOptions.CultureInvariant)] private static partial Regex HashPattern();
}
