/*
 * Contracts for game management: DayZ mod inspection, installation, identity and core script
 * repair, library install, move, uninstall and launch, Steam detection, process tracking and
 * playtime reporting, along with the state enums these report. The internal interfaces are visible
 * only inside this assembly.
 */
using System.Diagnostics;
using BelneDor.Core.Distribution;
using BelneDor.Core.Games;
using BelneDor.Services.Api;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Games;

/// <summary>
/// NotApplicable is 0, the default value of this enum.
/// </summary>
internal enum DayZCoreScriptsHealth
{
    NotApplicable,
    Ready,
    Required,
    Conflict
}

/// <summary>
/// Unknown is 0, so an unset disposition reads as Unknown.
/// </summary>
internal enum DayZLocalIdentityDisposition
{
    Unknown,
    MatchingClaim,
    MismatchingClaim,
    AlternateClaim
}

/// <summary>
/// Ready is 0, so a default DayZModHealth value reads as Ready rather than Missing.
/// </summary>
public enum DayZModHealth
{
    Ready,
    Missing,
    Outdated,
    Corrupt
}

internal enum DayZModIdentityHealth
{
    NotApplicable,
    Ready,
    Missing,
    Conflict
}

public enum DayZModOperationStage
{
    LoadingManifest,
    Inspecting,
    Downloading,
    Verifying,
    Installing,
    Activating,
    Completed,
    Paused
}

/// <summary>
/// Has the same members in the same order as DayZModTrustMode, so casting between them keeps their
/// meaning only while both orders still match.
/// </summary>
internal enum DayZModReceiptTrustMode
{
    Verified,
    OperatorTrusted
}

public enum DayZModTrustMode
{
    Verified,
    OperatorTrusted
}

/// <summary>
/// NotInstalled is 0, the default.
/// </summary>
public enum GameInstallHealth
{
    NotInstalled,
    Ready,
    Broken
}

/// <summary>
/// Verified is 0 and OperatorTrusted is 1, as in both mod trust mode enums.
/// </summary>
public enum GamePackageTrustState
{
    Verified,
    OperatorTrusted
}

public enum GameRunningState
{
    Stopped,
    Starting,
    Running
}

/// <summary>
/// None is 0, so an unset value means no installation source.
/// </summary>
public enum GameServerInstallationSource
{
    None,
    ManagedLibrary,
    Steam,
    Portable
}

/// <summary>
/// NotRunning is 0, the default observed state.
/// </summary>
internal enum SteamRuntimeState
{
    NotRunning,
    Starting,
    Ready
}

/// <summary>
/// Inspect is synchronous and checks one server's game root; RepairAsync makes the change
/// asynchronously and returns an int.
/// </summary>
internal interface IDayZCoreScriptsRepair
{
    DayZCoreScriptsHealth Inspect(Guid serverId, string gameRoot, CancellationToken token);

    Task<int> RepairAsync(Guid serverId, string gameRoot, CancellationToken token);
}

internal interface IDayZModActivator
{
    void Activate(string gameRoot, string stagedMod, Guid serverId, ServerModEntry mod);
}

/// <summary>
/// Computes a digest of a mod folder, capped by the file count and total bytes the caller passes
/// in.
/// </summary>
internal interface IDayZModContentHasher
{
    Task<DayZModContentDigest> ComputeAsync(
        string modRoot,
        int maximumFiles,
        long maximumBytes,
        CancellationToken cancellationToken);
}

/// <summary>
/// Inspect and RepairAsync take the same five inputs, so a caller can inspect and then repair with
/// the same arguments.
/// </summary>
internal interface IDayZModIdentityRepair
{
    DayZModIdentityHealth Inspect(
        OperatorTrustedZipPackage package,
        string gameRoot,
        string modRoot,
        IReadOnlyList<string> activeModFolders,
        CancellationToken token);

    Task<int> RepairAsync(
        OperatorTrustedZipPackage package,
        string gameRoot,
        string modRoot,
        IReadOnlyList<string> activeModFolders,
        CancellationToken token);
}

/// <summary>
/// InstallAsync adds repairAll to the inputs of InspectAsync; both return a snapshot and can report
/// progress.
/// </summary>
public interface IDayZModManagerOperations
{
    bool IsTrustAnchorAvailable { get; }

    Task<DayZModManagerSnapshot> InspectAsync(
        Guid serverId,
        ManagedGameLaunchDescriptor descriptor,
        IReadOnlyList<LauncherDownloadSummary> downloads,
        IProgress<DayZModOperationProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<DayZModManagerSnapshot> InstallAsync(
        Guid serverId,
        ManagedGameLaunchDescriptor descriptor,
        IReadOnlyList<LauncherDownloadSummary> downloads,
        bool repairAll,
        IProgress<DayZModOperationProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// EnsureGameStopped is synchronous; ActivateAsync returns both the root and a count.
/// </summary>
internal interface IDayZModMutationGuard
{
    void EnsureGameStopped(string gameRoot);

    /// <summary>
    /// Readies gameRoot for a change for one server: the game must be stopped, and mod swaps a
    /// crash left half done for that server are settled first. Returns the validated root and how
    /// many swaps were settled.
    /// </summary>
    Task<(string root, int reconciled)> ActivateAsync(Guid serverId, string gameRoot, CancellationToken token);
}

/// <summary>
/// Returns a lease for one server, descriptor, download list and install root.
/// </summary>
public interface IDayZServerLaunchReadiness
{
    Task<DayZServerLaunchReadinessLease> AcquireAsync(
        Guid serverId,
        ManagedGameLaunchDescriptor descriptor,
        IReadOnlyList<LauncherDownloadSummary> downloads,
        string installRoot,
        CancellationToken cancellationToken);
}

/// <summary>
/// Prepares a lease on an admission file for one server.
/// </summary>
public interface IDayzLaunchAdmissionService
{
    Task<DayzAdmissionFileLease> PrepareAsync(Guid serverId, CancellationToken cancellationToken);
}

public interface IExistingGameRegistration
{
    GameServerInstallationInspection RegisterExistingDayZ(string selectedInstallDirectory);
}

/// <summary>
/// LoadDayZPath may return null; SaveDayZPath and ClearDayZPath set and remove the stored path.
/// </summary>
internal interface IExistingGameSelectionStore
{
    string? LoadDayZPath();
    void SaveDayZPath(string path);
    void ClearDayZPath();
}

/// <summary>
/// SetInstallDestination is synchronous; MoveAsync returns the inspection taken after the move.
/// </summary>
public interface IGameLibraryLocationOperations
{
    void SetInstallDestination(string gameSlug, string libraryRoot);

    Task<GameInstallationInspection> MoveAsync(
        string gameSlug,
        string libraryRoot,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// The inspection calls are synchronous, install or repair and uninstall are async, and both launch
/// calls return an execution result synchronously.
/// </summary>
public interface IGameLibraryOperations
{
    string LibraryRoot { get; }

    IReadOnlyList<GameInstallationInspection> InspectAll();

    GameInstallationInspection Inspect(string gameSlug);

    GameServerInstallationInspection InspectServerInstallation(string gameSlug);

    Task<GameInstallationInspection> InstallOrRepairAsync(
        string gameSlug,
        VerifiedDownloadManifest manifest,
        IProgress<PackageTransferProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<GameUninstallResult> UninstallAsync(
        string gameSlug,
        CancellationToken cancellationToken = default);

    GameLaunchExecutionResult LaunchPortable(string gameSlug);

    GameLaunchExecutionResult LaunchServer(string gameSlug, GameServerLaunchRequest request);
}

/// <summary>
/// Load returns a read-only list and Save accepts any sequence of records.
/// </summary>
internal interface IGameLibraryRecordStore
{
    IReadOnlyList<InstalledGameRecord> Load();
    void Save(IEnumerable<InstalledGameRecord> records);
}

/// <summary>
/// Receives each launch with its execution result; disposal is asynchronous.
/// </summary>
public interface IGamePlaytimeObserver : IAsyncDisposable
{
    void ObserveLaunch(string gameSlug, GameLaunchExecutionResult execution);
}

public interface IGameProcessStarter
{
    StartedGameProcess Start(ProcessStartInfo startInfo);
}

/// <summary>
/// The event is nullable, so raising it without subscribers needs a null check.
/// </summary>
public interface IGameReleaseCatalogNotifications
{
    event Action<GameReleaseCatalogRefresh>? ReleaseCatalogRefreshed;
}

/// <summary>
/// managedGameSlug is optional and defaults to null.
/// </summary>
public interface IGameRunningProcessTracker
{
    GameRunningStatus QueryStatus(string installPath, string executablePath, string? managedGameSlug = null);

    Task RefreshAsync(CancellationToken cancellationToken = default);
}

public interface IGameServerJoinAuthorizationService
{
    Task AuthorizeAsync(Guid serverId, CancellationToken cancellationToken);
}

/// <summary>
/// The measured variant starts with an explicit start time and then reports intervals, unlike
/// ILauncherPlaytimeApi below.
/// </summary>
public interface ILauncherMeasuredPlaytimeApi
{
    Task<LauncherPlaySessionState> StartMeasuredAsync(
        Guid clientSessionId,
        string gameSlug,
        DateTimeOffset startedAt,
        string accessToken,
        CancellationToken cancellationToken);

    Task RecordIntervalAsync(
        MeasuredPlayInterval interval,
        string accessToken,
        CancellationToken cancellationToken);
}

/// <summary>
/// Tracks one session: StartAsync returns its state, then HeartbeatAsync and EndAsync pass the
/// session id with a sequence number.
/// </summary>
public interface ILauncherPlaytimeApi
{
    Task<LauncherPlaySessionState> StartAsync(
        Guid clientSessionId,
        string gameSlug,
        string accessToken,
        CancellationToken cancellationToken);

    Task<LauncherPlaySessionState> HeartbeatAsync(
        Guid sessionId,
        int sequence,
        string accessToken,
        CancellationToken cancellationToken);

    Task<LauncherPlaySessionState> EndAsync(
        Guid sessionId,
        int sequence,
        string accessToken,
        CancellationToken cancellationToken);
}

/// <summary>
/// Holds measured intervals: Add queues one, Pending lists them for an owner, and each is then
/// acknowledged or rejected with a reason; MarkSessionEnded acts on a whole client session.
/// </summary>
internal interface IMeasuredPlaytimeQueue
{
    void Add(MeasuredPlayInterval interval);
    IReadOnlyList<MeasuredPlayInterval> Pending(Guid ownerPublicId);
    void Acknowledge(Guid intervalId);
    void MarkRejected(Guid intervalId, string reason);
    void MarkSessionEnded(Guid clientSessionId);
}

public interface INativeServerPasswordService
{
    /// <summary>
    /// Null when the server has no native password enabled.
    /// </summary>
    Task<NativeServerPasswordCredential?> PrepareAsync(Guid serverId, GameAccountOperation account);
}

/// <summary>
/// Opens a process by id, along with the executable and start time the caller expects it to have.
/// </summary>
internal interface IObservedGameProcessFactory
{
    IObservedGameProcess Open(int processId, string expectedExecutable, DateTimeOffset expectedStartedAtUtc);
}

/// <summary>
/// For operator-trusted addons, inspection is synchronous while install, repair and uninstall are
/// async.
/// </summary>
public interface IOperatorTrustedGameAddonOperations
{
    GameAddonInstallationInspection InspectOperatorTrustedAddon(
        string gameSlug,
        OperatorTrustedZipPackage package);

    Task<GameAddonInstallationInspection> InstallOrRepairOperatorTrustedAddonAsync(
        string gameSlug,
        OperatorTrustedZipPackage package,
        IProgress<PackageTransferProgress>? progress = null,
        CancellationToken cancellationToken = default);

    Task<GameAddonUninstallResult> UninstallOperatorTrustedAddonAsync(
        string gameSlug,
        OperatorTrustedZipPackage package,
        CancellationToken cancellationToken = default);
}

public interface IOperatorTrustedGameLibraryOperations
{
    Task<GameInstallationInspection> InstallOrRepairOperatorTrustedAsync(
        string gameSlug,
        OperatorTrustedZipPackage package,
        IProgress<PackageTransferProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Timestamp returns a raw long; callers take two of them and ask Elapsed for the TimeSpan between.
/// </summary>
internal interface IPlaytimeMonotonicClock
{
    long Timestamp();
    TimeSpan Elapsed(long from, long to);
}

public interface IRunningGameProcessSource
{
    IReadOnlyList<RunningGameProcess> FindRunning(IReadOnlyList<string> executablePaths);
}

/// <summary>
/// FindDayZ takes no input; ValidateSelectedDayZ checks a given install path.
/// </summary>
internal interface ISteamGameInstallationLocator
{
    OfficialSteamGameInstallation FindDayZ();
    OfficialSteamGameInstallation ValidateSelectedDayZ(string installPath);
}

/// <summary>
/// Observe, FindExecutable, Start and Delay are separate synchronous steps; Start reports success
/// as a bool and FindExecutable may return null.
/// </summary>
internal interface ISteamRuntimeEnvironment
{
    SteamRuntimeState Observe();
    string? FindExecutable();
    bool Start(string executable);
    void Delay(TimeSpan delay);
}

/// <summary>
/// EnsureRunning is synchronous and returns nothing.
/// </summary>
public interface ISteamRuntimePrerequisite
{
    void EnsureRunning();
}
