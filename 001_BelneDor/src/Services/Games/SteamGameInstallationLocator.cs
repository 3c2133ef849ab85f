/*
 * Finds an official Steam DayZ install. It walks Steam roots taken from the registry and from
 * Program Files, reads each root's libraryfolders.vdf for further libraries, and parses the DayZ
 * app manifest in each library. File reads are size-bounded. Paths that are UNC, drive roots or
 * contain reparse points are rejected. ValidateSelectedDayZ accepts a user-picked folder only when
 * it sits at steamapps\common\DayZ and its library's manifest resolves to that same folder.
 * Expected file-system and policy errors are turned into null results.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BelneDor.Core.Games;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Games;

/// <summary>
/// InstallPath is the folder that holds the executable. BuildId is set only when the manifest has
/// exactly one all-digit buildid of 1 to 20 characters.
/// </summary>
public sealed record OfficialSteamGameInstallation(
    int AppId,
    string InstallPath,
    string ExecutablePath,
    string? BuildId = null);

internal sealed partial class SteamGameInstallationLocator : ISteamGameInstallationLocator
{
    internal const int DayZAppId = 221100;
    /// <summary>
    /// The cap is 2,097,152 bytes for both libraryfolders.vdf and the app manifest.
    /// </summary>
    private const int MaximumVdfBytes = 2 * 1024 * 1024;
    private readonly IReadOnlyList<string> _steamRoots;

    public SteamGameInstallationLocator()
        : this(DefaultSteamRoots())
    {
    }

    internal SteamGameInstallationLocator(IEnumerable<string> steamRoots)
    {
        // Blank roots are dropped. Duplicates are removed later, during enumeration.
        _steamRoots = steamRoots.Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();
    }

    public OfficialSteamGameInstallation? FindDayZ()
    {
        // The first library that yields a valid manifest wins. The order is each root in the order
        // given, with that root's listed libraries following it.
        foreach (var library in EnumerateLibraries())
        {
            if (TryReadDayZInstallation(library) is { } installation)
            {
                return installation;
            }
        }
        return null;
    }

    public OfficialSteamGameInstallation? ValidateSelectedDayZ(string installPath)
    {
        var installDirectory = SafeExistingDirectory(installPath);
        if (installDirectory is null
            || !string.Equals(Path.GetFileName(installDirectory), "DayZ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // For example, D:\SteamLibrary\steamapps\common\DayZ gives common, then steamapps, then
        // library D:\SteamLibrary.
        var common = Directory.GetParent(installDirectory);
        var steamApps = common?.Parent;
        if (common is null || steamApps is null
            || !string.Equals(common.Name, "common", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(steamApps.Name, "steamapps", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var library = steamApps.Parent?.FullName ?? string.Empty;
        // The manifest's installdir must resolve to exactly the chosen folder, so a DayZ folder
        // that its library's manifest does not describe is refused.
        if (TryReadDayZInstallation(library) is not { } installation
            || !string.Equals(
                installation.InstallPath,
                installDirectory,
                StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return installation;
    }

    private IEnumerable<string> EnumerateLibraries()
    {
        // Roots and libraries share one case-insensitive set, so each folder is yielded at most
        // once even when listed by several roots.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var configuredRoot in _steamRoots)
        {
            var steamRoot = SafeExistingDirectory(configuredRoot);
            var steamExe = steamRoot is null ? null : Path.Combine(steamRoot, "steam.exe");
            // A root counts only when it is an existing non-root folder containing a regular
            // steam.exe.
            if (steamRoot is null || steamExe is null
                || !File.Exists(steamExe) || !IsRegularPath(steamExe) || !seen.Add(steamRoot))
            {
                continue;
            }

            // The Steam root itself is yielded as a library before the libraries its vdf lists.
            yield return steamRoot;
            var foldersPath = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
            if (ReadBoundedRegularText(foldersPath) is not { } folders) continue;
            foreach (Match match in LibraryPathEntry().Matches(folders))
            {
                // The vdf escapes backslashes by doubling them, so a stored D:\\SteamLibrary
                // becomes D:\SteamLibrary.
                var unescaped = match.Groups["path"].Value.Replace(@"\\", @"\", StringComparison.Ordinal);
                if (SafeExistingDirectory(unescaped) is { } library && seen.Add(library))
                {
                    yield return library;
                }
            }
        }
    }

    private static OfficialSteamGameInstallation? TryReadDayZInstallation(string library)
    {
        var manifestPath = Path.Combine(
            library, "steamapps", $"appmanifest_{DayZAppId}.acf");
        if (ReadBoundedRegularText(manifestPath) is not { } manifest) return null;
        // VdfPair matches quoted pairs at any nesting depth, so keys are gathered from the whole
        // file. A repeated appid or installdir therefore makes the counts below differ from one
        // and rejects the manifest.
        var pairs = VdfPair().Matches(manifest);
        var appIds = pairs.Where(match =>
                string.Equals(match.Groups["key"].Value, "appid", StringComparison.OrdinalIgnoreCase))
            .Select(match => match.Groups["value"].Value)
            .ToArray();
        var installDirectories = pairs.Where(match =>
                string.Equals(match.Groups["key"].Value, "installdir", StringComparison.OrdinalIgnoreCase))
            .Select(match => match.Groups["value"].Value)
            .ToArray();
        var buildIds = pairs.Where(match =>
                string.Equals(match.Groups["key"].Value, "buildid", StringComparison.OrdinalIgnoreCase))
            .Select(match => match.Groups["value"].Value)
            .ToArray();
        // installdir must pass SafeInstallDirectory and must not end in a space or dot. That
        // pattern has no separators, so the value stays one folder name under common.
        if (appIds.Length != 1
            || !string.Equals(appIds[0], DayZAppId.ToString(
                CultureInfo.InvariantCulture), StringComparison.Ordinal)
            || installDirectories.Length != 1
            || !SafeInstallDirectory().IsMatch(installDirectories[0])
            || installDirectories[0].EndsWith(' ')
            || installDirectories[0].EndsWith('.'))
        {
            return null;
        }

        try
        {
            var relativeExecutable = $"steamapps/common/{installDirectories[0]}/DayZ_x64.exe";
            var executablePath = LibraryPathPolicy.ResolveWithinRoot(
                library, relativeExecutable, mustExist: false);
            var installDirectory = Path.GetDirectoryName(executablePath) ?? string.Empty;
            // Both the executable and its folder must exist.
            if (!File.Exists(executablePath) || !Directory.Exists(installDirectory))
            {
                return null;
            }
            // Reparse checks cover the manifest, the install folder and the executable.
            LibraryPathPolicy.RejectExistingReparsePoints(manifestPath);
            LibraryPathPolicy.RejectExistingReparsePoints(installDirectory);
            LibraryPathPolicy.RejectExistingReparsePoints(executablePath);
            // For example, a buildid of 1234567 is kept, while 12a or a 21-digit value yields null
            // without rejecting the install.
            var buildId = buildIds.Length == 1
                && buildIds[0].Length is >= 1 and <= 20
                && buildIds[0].All(char.IsAsciiDigit)
                    ? buildIds[0]
                    : null;
            return new OfficialSteamGameInstallation(
                DayZAppId, installDirectory, executablePath, buildId);
        }
        catch (Exception ex) when (ex is DownloadEngineException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the full path with trailing separators trimmed, or null. Relative paths, paths
    /// starting with two backslashes, missing folders and drive roots are refused. For example, C:\
    /// trims to C:, whose length equals its root's length, so it is rejected.
    /// </summary>
    private static string? SafeExistingDirectory(string path)
    {
        try
        {
            if (!Path.IsPathFullyQualified(path)) return null;
            var full = Path.GetFullPath(path).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (full.StartsWith(@"\\", StringComparison.Ordinal)
                || !Directory.Exists(full)
                || full.Length <= (Path.GetPathRoot(full)?.Length ?? 0))
            {
                return null;
            }
            LibraryPathPolicy.RejectExistingReparsePoints(full);
            return full;
        }
        catch (Exception ex) when (ex is DownloadEngineException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// A path passes only if the policy check succeeds and the path's own attributes carry no
    /// reparse-point flag.
    /// </summary>
    private static bool IsRegularPath(string path)
    {
        try
        {
            LibraryPathPolicy.RejectExistingReparsePoints(path);
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;
        }
        catch (Exception ex) when (ex is DownloadEngineException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The text of a regular file of at most MaximumVdfBytes, or null when it is missing, a reparse
    /// point, too large or unreadable. Steam may hold the file open, so writers are tolerated.
    /// </summary>
    private static string? ReadBoundedRegularText(string path)
    {
        try
        {
            if (!File.Exists(path) || !IsRegularPath(path)) return null;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length > MaximumVdfBytes) return null;
            // The buffer holds one byte beyond the cap. A file that grows after the Length check
            // then fills the extra byte and is refused instead of being silently truncated.
            var bytes = new byte[MaximumVdfBytes + 1];
            var length = stream.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);
            return length > MaximumVdfBytes ? null : System.Text.Encoding.UTF8.GetString(bytes, 0, length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Roots are produced in the order current-user registry, machine registry, Program Files
    /// (x86), Program Files. Duplicates are skipped during enumeration.
    /// </summary>
    private static IEnumerable<string> DefaultSteamRoots()
    {
        var currentUser = TryReadRegistryValue(
            @"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath");
        if (!string.IsNullOrWhiteSpace(currentUser))
        {
            // SteamPath in the current-user key may use forward slashes, so they are converted
            // before the path checks.
            yield return currentUser.Replace('/', Path.DirectorySeparatorChar);
        }
        var machine = TryReadRegistryValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");
        if (!string.IsNullOrWhiteSpace(machine)) yield return machine;
        // If a variable is undefined, the text stays unexpanded and fails the fully-qualified
        // check, so the root is skipped.
        yield return Environment.ExpandEnvironmentVariables(@"%ProgramFiles(x86)%\Steam");
        yield return Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Steam");
    }

    private static string? TryReadRegistryValue(string key, string valueName)
    {
        // A missing key or value yields null through the null default or the as-cast.
        try { return Microsoft.Win32.Registry.GetValue(key, valueName, null) as string; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// Matches a path key in any letter case with a non-empty value that contains no quote or line
    /// break.
    /// </summary>
    [GeneratedRegex(@"""path""\s*""(?<path>[^""\r\n]+)""", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LibraryPathEntry();

    /// <summary>
    /// Values may be empty, while keys must not be.
    /// </summary>
    [GeneratedRegex(@"""(?<key>[^""\r\n]+)""\s*""(?<value>[^""\r\n]*)""", RegexOptions.CultureInvariant)]
    private static partial Regex VdfPair();

    /// <summary>
    /// A name must start with a letter or digit and be at most 120 characters of letters, digits,
    /// space, dot, underscore, parentheses or hyphen.
    /// </summary>
    [GeneratedRegex(@"\A[A-Za-z0-9][A-Za-z0-9 ._()-]{0,119}\z", RegexOptions.CultureInvariant)]
    private static partial Regex SafeInstallDirectory();
}
