/*
 * Download enums and the small interfaces a downloader relies on: disk space, clock and delay,
 * host, URI and schedule policies, retry delays, DNS resolution, signed URL refresh and package
 * deployment.
 */
using System.Net;
using BelneDor.Core.Distribution;

namespace BelneDor.Services.Downloads;

/// <summary>
/// Ranged is an alias, so Single is 0 and both Segmented and Ranged are 1.
/// </summary>
internal enum DownloadCheckpointMode
{
    Single,
    Segmented,
    /// <summary>Same value as Segmented.</summary>
    Ranged = Segmented
}

internal enum DownloadCheckpointReadState
{
    Missing,
    Valid,
    Corrupt
}

/// <summary>
/// Values run from Low 0 to Critical 3 in declared order, so Critical is the largest.
/// </summary>
public enum DownloadPriority
{
    Low,
    Normal,
    High,
    Critical
}

public enum DownloadQueueState
{
    Queued,
    Running,
    Paused,
    Completed,
    Failed,
    Cancelled
}

/// <summary>
/// GamePackage and Game share 0, ServerMod is 1 and GameAddon is 2.
/// </summary>
public enum OperatorTrustedZipKind
{
    GamePackage,
    /// <summary>Same value as GamePackage.</summary>
    Game = GamePackage,
    ServerMod,
    GameAddon
}

/// <summary>
/// Extracting is declared last, so its value is 6, one above Completed at 5.
/// </summary>
public enum PackageTransferStage
{
    Preparing,
    Downloading,
    Verifying,
    Installing,
    Activating,
    Completed,
    Extracting
}

public interface IDiskSpaceProbe
{
    long GetAvailableBytes(string path);
}

public interface IDownloadClock
{
    DateTimeOffset UtcNow { get; }

    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
}

public interface IDownloadHostPolicy
{
    bool IsAllowed(string idnHost);
}

/// <summary>
/// Gets the attempt number, so the wait can vary from one retry to the next.
/// </summary>
public interface IDownloadRetryDelay
{
    Task DelayAsync(int attempt, CancellationToken cancellationToken);
}

/// <summary>
/// Returns how long to wait, counted from the given time, before downloading is allowed.
/// </summary>
public interface IDownloadSchedule
{
    TimeSpan GetDelayUntilAllowed(DateTimeOffset utcNow);
}

public interface IDownloadUriPolicy
{
    bool IsAllowed(Uri uri);
}

/// <summary>
/// progress and cancellationToken have defaults, so callers may omit them.
/// </summary>
public interface IGamePackageDeployment
{
    Task<PackageInstallResult> DeployAsync(
        VerifiedDownloadManifest manifest,
        string cacheRoot,
        string libraryRoot,
        string installRelativePath,
        IProgress<PackageTransferProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

internal interface IGameSetupEnvironment
{
    Task RunSetupAsync(string executable, CancellationToken cancellationToken);

    IEnumerable<string> FindInstallDirectories(string gameSlug, string libraryRoot);

    Task<string?> SelectInstallDirectoryAsync(string gameSlug, CancellationToken cancellationToken);
}

public interface IHostAddressResolver
{
    Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken cancellationToken);
}

/// <summary>
/// A null Uri result means no refreshed address was produced.
/// </summary>
public interface ISignedDownloadUrlRefresher
{
    Task<Uri?> RefreshAsync(DownloadUrlRefreshRequest request, CancellationToken cancellationToken);
}
