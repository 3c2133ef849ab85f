namespace BelneDor.Services;

/// <summary>Explicit reason a TeamSpeak operation did not reach a successful result.</summary>
public enum TeamSpeakOperationCode
{
    Success,
    Cancelled,
    NotInstalled,
    InvalidClient,
    LaunchFailed,
    DownloadPageOpened,
    DownloadPageLaunchFailed,
    UnexpectedError
}

public enum TeamSpeakClientGeneration
{
    /// <summary>
    /// Each numeric value equals the generation number in its name, and Unknown is 0, the default.
    /// </summary>
    Unknown = 0,
    TeamSpeak3 = 3,
    TeamSpeak5 = 5,
    TeamSpeak6 = 6
}

public enum TeamSpeakDiscoverySource
{
    UninstallRegistry,
    ProtocolRegistry,
    StandardPath
}
