namespace BelneDor.Services.Games;

using BelneDor.Core.Games;

public sealed record GameUninstallResult(
    string GameSlug,
    string RecoveryPath,
    bool CleanupPending = false,
    bool ExternalInstallation = false)
{
    /// <summary>
    /// Files count as removed only when no cleanup is pending and the install is not external. With
    /// both defaults left false, the result reports removal.
    /// </summary>
    public bool FilesRemoved => !CleanupPending && !ExternalInstallation;
}

public sealed record GameServerInstallationInspection(
    GameServerInstallationSource Source,
    string? InstallPath,
    string? ExecutablePath,
    string? ErrorCode,
    string? BuildId = null)
{
    /// <summary>
    /// Only the source and the two paths decide readiness. ErrorCode and BuildId are not checked,
    /// so a ready inspection can still carry an error code.
    /// </summary>
    public bool IsReady => Source != GameServerInstallationSource.None &&
                           InstallPath is not null &&
                           ExecutablePath is not null;
}

public sealed class GameLibraryException : Exception
{
    /// <summary>
    /// The code is also passed as the exception message, so Message and Code hold the same text.
    /// </summary>
    public GameLibraryException(string code, Exception? innerException = null)
        : base(code, innerException)
    {
        Code = code;
    }

    public string Code { get; }
}

public sealed record GameServerLaunchRequest(
    string Status,
    bool StatusStale,
    string? LaunchError,
    ManagedGameLaunchDescriptor? Descriptor,
    DateTimeOffset SnapshotFetchedAt,
    string? PlayerName = null,
    Guid? ServerId = null,
    DayzAdmissionHandoff? AdmissionHandoff = null,
    bool AdmissionExplicitlyDisabled = false)
{
    /// <summary>
    /// A Steam identity whose server-side restart/revocation cursor was owned
    /// by this exact launch-feasibility pass. Keeping the verifier's result
    /// separate prevents unsigned account JSON or process activity seen while
    /// later checks are pending from proving that ownership.
    /// </summary>
    internal string? FreshVerifiedSteamIdentityHash { get; init; }

    internal string? FreshVerifiedSteamIdentity { get; init; }

    /// <summary>
    /// Defaults to CancellationToken.None, so account operations cannot be cancelled unless a
    /// caller sets a token.
    /// </summary>
    internal CancellationToken AccountOperationToken { get; init; }
        = CancellationToken.None;

    internal NativeServerPasswordCredential? NativeServerPassword { get; init; }
}

public interface IGameReleasePolicy
{
    /// <summary>
    /// Applies one already-validated launcher release catalog to all known game
    /// definitions. Account-owning coordinators publish this exact refresh to
    /// their mediator in one step so unrelated runtime startup publication
    /// order cannot make absence of the Game 2 release artifact fail open.
    /// </summary>
    void ApplyReleaseCatalog(IReadOnlyList<Services.Api.LauncherDownloadSummary> downloads);

    /// <summary>
    /// A minimum-version rule is current only after the release catalog and
    /// signed installation identity have both been refreshed for the matching
    /// account generation. Game 1 intentionally has no release artifact.
    /// </summary>
    bool IsUpdateRequired(string gameSlug);

    /// <summary>
    /// Server launch prerequisites use the server version floor even when the
    /// installed game module remains eligible to play. Games without a separate
    /// server runtime may retain the primary update floor.
    /// </summary>
    bool IsServerUpdateRequired(string gameSlug) => IsUpdateRequired(gameSlug);
}

/// <summary>
/// Carries the account generation with the downloads, so a refresh can be tied to the generation it
/// was requested for.
/// </summary>
public sealed record GameReleaseCatalogRefresh(
    long AccountGeneration,
    DateTimeOffset RequestedAt,
    IReadOnlyList<Services.Api.LauncherDownloadSummary> Downloads);

public sealed record GameAddonInstallationInspection(
    bool IsInstalled,
    string? AddonPath = null,
    string? ErrorCode = null);
