/*
 * State enums for single-instance startup, the network core, and targets with their categories and
 * lifecycle.
 */
namespace BelneDor.Services;

internal enum LauncherSingleInstanceDisposition {
    Primary,
    Forwarded,
    Unavailable
}

public enum NetworkCoreState {
    Offline,
    Starting,
    Online,
    Error
}

public enum TargetCategory {
    WindowsApp,
    Launcher,
    Game
}

public enum TargetState {
    NotInstalled,
    Off,
    Starting,
    Active,
    Stopping,
    Error,
    TunPending,
    AdapterPending
}
