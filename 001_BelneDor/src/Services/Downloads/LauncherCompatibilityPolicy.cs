using BelneDor.Core.Distribution;

namespace BelneDor.Services.Downloads;

/// <summary>
/// Checks the running launcher's version against the minimum a package asks for.
/// </summary>
internal static class LauncherCompatibilityPolicy
{
    /// <summary>
    /// Throws launcher_version_invalid when either version is not a semantic version, and
    /// launcher_update_required when the launcher is older than the minimum. A null minimum only
    /// checks the launcher's own version.
    /// </summary>
    public static void EnsureCompatible(string currentLauncherVersion, string? minimumLauncherVersion = null)
    {
        if (!SemanticVersionComparer.IsValid(currentLauncherVersion) ||
            minimumLauncherVersion is not null && !SemanticVersionComparer.IsValid(minimumLauncherVersion))
            throw new DownloadEngineException("launcher_version_invalid");
        if (minimumLauncherVersion is not null && SemanticVersionComparer.Compare(currentLauncherVersion, minimumLauncherVersion) < 0)
            throw new DownloadEngineException("launcher_update_required");
    }
}
