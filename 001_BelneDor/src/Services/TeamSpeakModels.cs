using System.Diagnostics.CodeAnalysis;

namespace BelneDor.Services;

/// <summary>
/// Describes one verified TeamSpeak client installation.
/// </summary>
/// <param name="DisplayName">User-facing display name.</param>
/// <param name="Generation">Installed client generation.</param>
/// <param name="ExecutablePath">Resolved executable path.</param>
/// <param name="Source">Discovery source that produced the installation.</param>
/// <param name="ProductVersion">Optional executable product/file version.</param>
public sealed record TeamSpeakClientInstallation(
    string DisplayName,
    TeamSpeakClientGeneration Generation,
    string ExecutablePath,
    TeamSpeakDiscoverySource Source,
    string ProductVersion);

/// <summary>
/// Result of local TeamSpeak client discovery.
/// </summary>
/// <param name="Success">Whether at least one installation was discovered.</param>
/// <param name="Code">Returned operation code.</param>
/// <param name="Installations">Discovered installations sorted by preference.</param>
/// <param name="OfficialDownloadPage">Official download page provided when no client is found.</param>
/// <param name="Detail">Optional diagnostic detail.</param>
public sealed record TeamSpeakDiscoveryResult(
    bool Success,
    TeamSpeakOperationCode Code,
    IReadOnlyList<TeamSpeakClientInstallation> Installations,
    Uri OfficialDownloadPage,
    string? Detail = null);

/// <summary>
/// Describes whether TeamSpeak launch can proceed.
/// </summary>
/// <param name="HasRegisteredHandler">Whether the ts3server URI handler is registered.</param>
/// <param name="HasUsableClientFallback">Whether discovery found a usable local client.</param>
public sealed record TeamSpeakLaunchCapability(
    bool HasRegisteredHandler,
    bool HasUsableClientFallback)
{
    /// <summary>
    /// Gets whether launch can be attempted.
    /// </summary>
    public bool IsReady => HasRegisteredHandler || HasUsableClientFallback;
}

/// <summary>
/// Result captured after a TeamSpeak URI launch attempt.
/// </summary>
/// <param name="Success">Whether the launch request was handed to Windows, TeamSpeak, or a verified fallback client.</param>
/// <param name="Code">Returned operation code.</param>
/// <param name="Client">Launch client when available.</param>
/// <param name="ConnectionUri">Connection URI used for the launch attempt.</param>
/// <param name="OfficialDownloadPage">Official download page for guided client installation.</param>
/// <param name="ProcessId">TeamSpeak process identifier when the runtime reports one.</param>
/// <param name="Detail">Optional diagnostic detail.</param>
public sealed record TeamSpeakLaunchResult(
    bool Success,
    TeamSpeakOperationCode Code,
    TeamSpeakClientInstallation? Client,
    Uri ConnectionUri,
    Uri OfficialDownloadPage,
    int? ProcessId = null,
    string? Detail = null);

/// <summary>
/// Event args emitted when TeamSpeak state changes.
/// </summary>
public sealed class TeamSpeakStatusChangedEventArgs : EventArgs
{
    /// <summary>
    /// Creates an event args instance.
    /// </summary>
    /// <param name="result">Status result.</param>
    public TeamSpeakStatusChangedEventArgs(TeamSpeakLaunchResult result)
    {
        // The record is kept as passed, not copied, so every handler reads the same instance. Its
        // positional properties are init-only, so one handler cannot change what later handlers
        // see. Nothing here checks for null: a null argument is stored and only surfaces when a
        // handler reads Result.
        Result = result;
    }

    /// <summary>
    /// Gets the status result.
    /// </summary>
    public TeamSpeakLaunchResult Result { get; }
}
