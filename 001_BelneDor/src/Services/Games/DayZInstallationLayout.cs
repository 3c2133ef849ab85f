using BelneDor.Services.Downloads;

namespace BelneDor.Services.Games;

/// <summary>
/// DayZ loads server mods from the game's Resource folder: the launch plan passes "@CF" as
/// "Resource\@CF".
/// </summary>
internal static class DayZResourceLayout
{
    internal const string ResourceDirectory = "Resource";

    /// <summary>
    /// The managed folder of a mod inside the game root. Nothing is created, and an existing reparse
    /// point on the way is refused.
    /// </summary>
    internal static string ResolveModReadOnly(string gameRoot, string modFolder)
    {
        if (!QuickZipRelativePath.IsModFolder(modFolder))
            throw new DownloadEngineException("path_outside_root");
        return LibraryPathPolicy.ResolveWithinRoot(gameRoot, ResourceDirectory + "/" + modFolder);
    }
}

internal sealed record PortableDayZInstallation(string InstallPath, string ExecutablePath);

/// <summary>
/// A DayZ game folder chosen by the user outside Steam: a local folder holding DayZ_x64.exe with the
/// game's dta and Addons folders beside it, none of them a link.
/// </summary>
internal static class PortableDayZInstallationLocator
{
    internal static PortableDayZInstallation? Validate(string selectedInstallDirectory)
    {
        try
        {
            if (!Path.IsPathFullyQualified(selectedInstallDirectory)) return null;
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(selectedInstallDirectory));
            if (root.StartsWith(@"\\", StringComparison.Ordinal) || !Directory.Exists(root)) return null;
            LibraryPathPolicy.RejectExistingReparsePoints(root);
            var executable = LibraryPathPolicy.ResolveWithinRoot(root, "DayZ_x64.exe");
            if (!File.Exists(executable) ||
                !Directory.Exists(LibraryPathPolicy.ResolveWithinRoot(root, "dta")) ||
                !Directory.Exists(LibraryPathPolicy.ResolveWithinRoot(root, "Addons")))
                return null;
            return new PortableDayZInstallation(root, executable);
        }
        catch (Exception exception) when (exception is DownloadEngineException or IOException
            or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
