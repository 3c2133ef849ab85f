/*
 * Computes a lowercase hex SHA-256 over a JSON rendering of a DayZ launch. The hash covers the
 * server id, the descriptor's connection and mod fields, the trust mode, and the server-mod
 * downloads accepted for that mode, sorted by artifact id. Any input outside the checked bounds or
 * counts throws GameLibraryException with "dayz_mod_catalog_changed" instead of returning a hash.
 * Because the download order and the field order are fixed, equal inputs give the same string, and
 * a change to any serialized field gives a different one.
 */
using System.Security.Cryptography;
using System.Text.Json;
using BelneDor.Core.Distribution;
using BelneDor.Core.Games;
using BelneDor.Services.Api;
using BelneDor.Services.Downloads;
namespace BelneDor.Services.Games;
internal static class DayZLaunchCatalogFingerprint
{
    /// <summary>
    /// Has no side effects and returns a 64-character hex string, which is 32 SHA-256 bytes at two
    /// characters each.
    /// </summary>
    internal static string Compute(
        Guid serverId,
        ManagedGameLaunchDescriptor descriptor,
        IReadOnlyList<LauncherDownloadSummary> downloads,
        DayZModTrustMode trustMode,
        IReadOnlyList<ServerModEntry> mods)
    {
        // These checks run on the caller's inputs before any filtering: an empty server id, a game
        // other than "dayz", more than 128 descriptor mods, or a trust mode other than the two
        // accepted ones.
        if (serverId == Guid.Empty
            || descriptor.GameId != "dayz"
            || descriptor.Mods.Count > 128
            || trustMode is not (DayZModTrustMode.Verified or DayZModTrustMode.OperatorTrusted))
        {
            // Every rejection in this method uses this one code, so the exception alone does not
            // say which check failed.
            throw new GameLibraryException("dayz_mod_catalog_changed");
        }

        // Caps the list sizes before the LINQ work below, so the hash set and the filter pass stay
        // bounded.
        if (mods.Count > 128 || downloads.Count > 2048)
        {
            throw new GameLibraryException("dayz_mod_catalog_changed");
        }

        // In Verified mode a download counts only if its artifact id is in the mod list. In
        // OperatorTrusted mode it must be a server-mod package bound to this server and to "dayz".
        var signedArtifacts = mods.Select(static mod => mod.ArtifactId).ToHashSet();
        // Sorting by artifact id makes the result independent of the order the downloads arrive
        // in. For example, downloads for B then A serialize as A then B.
        var modDownloads = downloads
            .Where(item => item.ArtifactKind == LauncherDownloadArtifactKind.ServerMod
                && (trustMode == DayZModTrustMode.OperatorTrusted
                    ? item.TrustState == LauncherDownloadTrustState.OperatorTrusted
                        && item.OperatorTrustedPackage is { Kind: OperatorTrustedZipKind.ServerMod } package
                        && package.GameServerId == serverId
                        && package.GameSlug == "dayz"
                    : signedArtifacts.Contains(item.ArtifactId)))
            .OrderBy(static item => item.ArtifactId)
            .ToArray();
        // The selected downloads must cover the mods one-to-one, with no duplicate ids and the
        // same count. In Verified mode each must also be verified, carry a manifest and have no error.
        // The length caps bound the serialized size.
        if (modDownloads.Length > 128 || modDownloads.Select(static item => item.ArtifactId).Distinct().Count() != modDownloads.Length
            || modDownloads.Length != mods.Count
            || descriptor.Host.Length > 255
            || descriptor.ExecutableFileName.Length > 128
            || (trustMode == DayZModTrustMode.Verified && modDownloads.Any(static item =>
                item.TrustState != LauncherDownloadTrustState.Verified || item.VerifiedManifest is null
                || item.ErrorCode is not null))
            || descriptor.Mods.Any(static mod => mod.Length > 128)
            || modDownloads.Any(static item => item.Version.Length > 128
                || item.Channel.Length > 32
                || item.ErrorCode?.Length > 128 == true
                || item.OperatorTrustedPackage is { } package
                    && (package.DownloadUri.AbsoluteUri.Length > 4096
                        || package.Version.Length > 128
                        || package.Channel.Length > 32
                        || package.GameSlug.Length > 64
                        || package.ModFolder?.Length > 128 == true
                        || package.MinimumLauncherVersion?.Length > 128 == true)))
        {
            throw new GameLibraryException("dayz_mod_catalog_changed");
        }

        // The anonymous objects fix the property order by declaration. The enum casts write
        // numeric values, and the null fields are still written, so an absent manifest or package
        // also changes the hash.
        var canonical = JsonSerializer.SerializeToUtf8Bytes(new
        {
            serverId,
            descriptor.GameId,
            descriptor.ExecutableFileName,
            descriptor.Host,
            descriptor.Port,
            Mods = descriptor.Mods.ToArray(),
            trustMode = (int)trustMode,
            downloads = modDownloads.Select(static item => new
            {
                item.ArtifactId,
                item.Version,
                item.Channel,
                TrustState = (int)item.TrustState,
                item.ErrorCode,
                signedPayloadSha256 = item.VerifiedManifest?.SignedPayloadSha256,
                operatorPackage = item.OperatorTrustedPackage is { } package ? new
                {
                    package.ArtifactId,
                    package.GameServerId,
                    package.GameSlug,
                    package.Version,
                    package.Channel,
                    downloadUri = package.DownloadUri.AbsoluteUri,
                    package.ExpectedSizeBytes,
                    package.ModFolder,
                    package.SortOrder,
                    package.MinimumLauncherVersion
                } : null
            }).ToArray()
        });
        // Caps the serialized bytes at 1 MiB as a last bound on what reaches the hash.
        if (canonical.Length > 1_048_576)
        {
            throw new GameLibraryException("dayz_mod_catalog_changed");
        }
        // Convert.ToHexStringLower gives a lowercase result, so callers comparing fingerprints
        // must use strings built the same way.
        return Convert.ToHexStringLower(SHA256.HashData(canonical));
    }
}
