/*
 * Removes leftover DayZ install work folders under a game root: finished core-update folders whose
 * outcome.json records a complete run, and per-server mod rollback and staging folders. Every path
 * is resolved against the validated root through LibraryPathPolicy and checked for reparse points
 * before PackageFileSafety.DeleteTree removes it. File-system, policy and JSON errors are
 * swallowed, so a folder that cannot be checked or deleted is simply left in place.
 */
using System.IO;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Games;

internal static class DayZInstallationCleanup
{
    internal static string CacheRoot(string gameRoot) => LibraryPathPolicy.ResolveWithinRoot(gameRoot, ".psplay-downloads/server-mods", false, false);

    internal static void CompletedCoreUpdates(string gameRoot)
    {
        var root = LibraryPathPolicy.ValidateRoot(gameRoot);
        foreach (var directory in Directory.EnumerateDirectories(root, ".DayZ130-update-*"))
        {
            // The try sits inside the loop, so an error in one update folder skips only that
            // folder and the loop moves on to the rest.
            try
            {
                LibraryPathPolicy.RejectExistingReparsePoints(directory);
                var path = LibraryPathPolicy.ResolveWithinRoot(directory, "outcome.json", false, false);
                LibraryPathPolicy.RejectExistingReparsePoints(path);
                // A missing outcome file, or one larger than 64 KiB, is skipped before anything is
                // read or parsed.
                if (!File.Exists(path) || new FileInfo(path).Length > 65_536) continue;
                using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(path));
                var outcome = document.RootElement;
                // Complete must be the JSON literal true, not a string. If Schema or
                // ManifestSHA256 is not a string, GetString throws InvalidOperationException, the
                // catch below absorbs it, and the folder is kept.
                if (outcome.ValueKind != System.Text.Json.JsonValueKind.Object ||
                    !outcome.TryGetProperty("Schema", out var schema) ||
                    schema.GetString() != "DayZ130UpdaterOutcome-v1" ||
                    !outcome.TryGetProperty("Complete", out var complete) ||
                    complete.ValueKind != System.Text.Json.JsonValueKind.True ||
                    !outcome.TryGetProperty("ManifestSHA256", out var manifest) ||
                    manifest.GetString() != "6a53ae090b9018f43848f6cb425dd135357a01fd1d08b30278caf81618634f1a")
                    continue;
                PackageFileSafety.DeleteTree(root, directory);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                DownloadEngineException or System.Text.Json.JsonException or InvalidOperationException) { }
        }
    }

    internal static void CompletedMod(string gameRoot, Guid serverId, string slug)
    {
        var root = LibraryPathPolicy.ValidateRoot(gameRoot);
        // Rollback is removed before staging. TryDelete swallows its own errors, so a failed
        // rollback delete still lets the staging sweep run.
        TryDelete(root, $".psplay-mod-rollback/{serverId:N}/{slug}");
        AbandonedStaging(root, serverId, slug);
    }

    internal static void AbandonedStaging(string gameRoot, Guid serverId, string slug)
    {
        var root = LibraryPathPolicy.ValidateRoot(gameRoot);
        var parent = LibraryPathPolicy.ResolveWithinRoot(root, $".psplay-mod-staging/{serverId:N}", false, false);
        // If the server has no staging folder, there is nothing to clean.
        if (!Directory.Exists(parent)) return;
        try
        {
            LibraryPathPolicy.RejectExistingReparsePoints(parent);
            foreach (var directory in Directory.EnumerateDirectories(parent, slug + "-*"))
            {
                // The part after "slug-" must parse as a 32-digit N-format Guid. For slug "a", a
                // folder named "a-b-<guid>" gives the suffix "b-<guid>", which fails the parse, so
                // folders of another slug that shares the prefix are kept.
                var suffix = Path.GetFileName(directory)[(slug.Length + 1)..];
                // The match is turned back into a root-relative path with forward slashes, so
                // TryDelete resolves and checks it again through ResolveWithinRoot.
                if (Guid.TryParseExact(suffix, "N", out _))
                    TryDelete(root, Path.GetRelativePath(root, directory).Replace('\\', '/'));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or DownloadEngineException) { }
    }

    private static void TryDelete(string root, string relative)
    {
        try
        {
            var path = LibraryPathPolicy.ResolveWithinRoot(root, relative, false, false);
            LibraryPathPolicy.RejectExistingReparsePoints(path);
            PackageFileSafety.DeleteTree(root, path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or DownloadEngineException) { }
    }
}
