namespace BelneDor.Services;

/// <summary>Keeps tray-only close behavior separate from the operating-system exit path.</summary>
internal static class LauncherWindowLifetimePolicy
{
    /// <summary>
    /// Hide only when the close was not an explicit exit and a tray icon exists. Otherwise the
    /// window closes normally.
    /// </summary>
    internal static bool ShouldHideToTray(bool explicitExit, bool trayAvailable)
        => !explicitExit && trayAvailable;
}
