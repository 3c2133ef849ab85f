/*
 * Finds approved Steam and Discord executable paths on Windows and returns them only after
 * BeshkanCoreConfiguration.ValidatePaths accepts each one. Steam roots come from the current
 * user's registry value and the default Program Files (x86) folder. The first root that yields a
 * validated steam.exe wins, along with its other approved helpers. Discord is looked up under a
 * given local application data folder, newest app-* version first. Expected I/O, permission and
 * validation exceptions are swallowed, so both methods return an empty list when nothing
 * qualifies.
 */
using BelneDor.Services.Api;

namespace BelneDor.Services.Beshkan;

internal static class BeshkanApplicationPathDiscovery
{
    /// <summary>
    /// The approved list acts as a filter: a relative path is tried only when some row's FileName
    /// matches its file name, ignoring case.
    /// </summary>
    internal static IReadOnlyList<string> FindSteam(IReadOnlyList<BeshkanExecutable> approved)
    {
        var roots = new List<string>();
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam", false);
            // Only a fully qualified registry value is kept; a missing or relative value leaves
            // the default root as the only candidate.
            if (key?.GetValue("SteamPath") is string value && Path.IsPathFullyQualified(value)) roots.Add(value);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
        roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
        // The case-insensitive Distinct skips a second pass when the registry points at the
        // default folder.
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var allowed = new List<string>();
            var relatives = new[] { "steam.exe", "bin/steamservice.exe", "bin/cef/cef.win7x64/steamwebhelper.exe", "bin/cef/cef.win7/steamwebhelper.exe" };
            foreach (var relative in relatives)
            {
                // Both steamwebhelper entries match a single approved steamwebhelper.exe row, so
                // either or both may be validated.
                if (!approved.Any(row => string.Equals(row.FileName, Path.GetFileName(relative), StringComparison.OrdinalIgnoreCase))) continue;
                try { allowed.AddRange(BeshkanCoreConfiguration.ValidatePaths([Path.Combine(root, relative)], true)); } catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException) { }
            }
            // A root counts only if steam.exe itself validated; helpers found without it are
            // dropped and the next root is tried.
            if (allowed.Any(path => string.Equals(Path.GetFileName(path), "steam.exe", StringComparison.OrdinalIgnoreCase))) return allowed;
        }
        return [];
    }
    internal static IReadOnlyList<string> FindDiscord(string localApplicationData)
    {
        if (string.IsNullOrWhiteSpace(localApplicationData) || !Path.IsPathFullyQualified(localApplicationData)) return [];
        var root = Path.GetFullPath(Path.Combine(localApplicationData, "Discord"));
        try
        {
            // A missing root or a root that is a reparse point yields an empty result.
            if (!Directory.Exists(root) || (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) return [];
            // Take(64) caps the scan before sorting, and [4..] strips "app-"; for example
            // app-1.0.9 and app-1.0.10 compare as versions, so 1.0.10 is tried first, and
            // unparsable names are dropped.
            foreach (var entry in Directory.EnumerateDirectories(root, "app-*", new EnumerationOptions { RecurseSubdirectories = false, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }).Take(64)
                .Select(path => new { Path = path, Version = Version.TryParse(Path.GetFileName(path)[4..], out var parsed) ? parsed : null })
                .Where(entry => entry.Version is not null).OrderByDescending(entry => entry.Version))
            {
                var candidate = Path.Combine(entry.Path, "Discord.exe");
                // If validation rejects the newest Discord.exe, the next older version is tried.
                if (File.Exists(candidate)) try { return BeshkanCoreConfiguration.ValidatePaths([candidate], true); } catch (InvalidOperationException) { }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { }
        return [];
    }
}
