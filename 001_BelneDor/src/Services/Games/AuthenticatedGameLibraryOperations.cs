/*
 * Wraps a game library service so that installs, repairs and launches run inside a live
 * game-account operation and fail with an error code once the account session changes. Installs go
 * through InInstallQueueAsync, which reserves the slug in a shared dictionary so that one slug has
 * at most one install at a time, and can hand the work to a download queue. Launches first refresh
 * the release catalog in RefreshBeforePlay, compare the installed record with the newest eligible
 * release, and prepare PsGuard protection. They then pass a rejectStale callback to the inner
 * service so the same checks run again just before the process starts. Server launches also need
 * join authorization and, for the dayz slug, a readiness lease, a native password and an optional
 * admission handoff, while the remaining members forward straight to the inner service.
 */
using System.Collections.Concurrent;
using BelneDor.Core.Distribution;
using BelneDor.Core.Games;
using BelneDor.Core.Security;
using BelneDor.Services.Api;
using BelneDor.Services.Downloads;
using BelneDor.Services.Guard;

namespace BelneDor.Services.Games;

/// <summary>
/// Optional collaborators may be null: a null queue makes installs run inline, and the other null
/// services make the launch paths that need them throw specific error codes.
/// </summary>
public sealed class AuthenticatedGameLibraryOperations(
    GameLibraryService inner,
    LauncherGameAccountAccess access,
    Func<CancellationToken, Task<IReadOnlyList<LauncherDownloadSummary>>> refreshReleaseCatalog,
    AdvancedDownloadManager? queue = null,
    IDayzLaunchAdmissionService? admission = null,
    IGameServerJoinAuthorizationService? serverJoinAuthorization = null,
    IDayZServerLaunchReadiness? dayZReadiness = null,
    INativeServerPasswordService? nativeServerPassword = null,
    PsGuardService? guard = null
) : IGameLibraryOperations, IOperatorTrustedGameLibraryOperations,
    IOperatorTrustedGameAddonOperations, IExistingGameRegistration, IGameReleasePolicy, IGameLibraryLocationOperations,
    IGameReleaseCatalogNotifications
{
    private readonly GameLibraryService inner = inner;
    private readonly LauncherGameAccountAccess access = access;
    private readonly Func<CancellationToken, Task<IReadOnlyList<LauncherDownloadSummary>>> refreshReleaseCatalog = refreshReleaseCatalog;
/// <summary>
/// Falls back to PsGuardService.Shared when no guard is passed, so launches always have a guard to
/// prepare, recheck and observe.
/// </summary>
private readonly PsGuardService _guard = guard ?? PsGuardService.Shared;
    internal bool AllowsOperatorTrustedZip => inner.AllowsOperatorTrustedZip;
    /// <summary>
    /// Slugs with an install in progress; only the keys matter and the byte value is ignored.
    /// Ordinal comparison makes "DayZ" and "dayz" separate reservations.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _activeGames = new(StringComparer.Ordinal);
    private readonly AdvancedDownloadManager? queue = queue;
    private readonly IDayzLaunchAdmissionService? admission = admission;
    private readonly IGameServerJoinAuthorizationService? serverJoinAuthorization = serverJoinAuthorization;
    private readonly IDayZServerLaunchReadiness? dayZReadiness = dayZReadiness;
    private readonly INativeServerPasswordService? nativeServerPassword = nativeServerPassword;

    public string LibraryRoot => inner.LibraryRoot;
    public void ApplyReleaseCatalog(IReadOnlyList<LauncherDownloadSummary> downloads) => inner.ApplyReleaseCatalog(downloads);
    public bool IsUpdateRequired(string gameSlug) => inner.IsUpdateRequired(gameSlug);
    public bool IsServerUpdateRequired(string gameSlug) => inner.IsServerUpdateRequired(gameSlug);
    /// <summary>
    /// Raised by RefreshBeforePlay after each successful pre-launch refresh.
    /// </summary>
    public event Action<GameReleaseCatalogRefresh>? ReleaseCatalogRefreshed;
    public IReadOnlyList<GameInstallationInspection> InspectAll() => inner.InspectAll();
    public GameInstallationInspection Inspect(string slug) => inner.Inspect(slug);
    public GameServerInstallationInspection InspectServerInstallation(string slug) =>
        inner.InspectServerInstallation(slug);
    public GameAddonInstallationInspection InspectOperatorTrustedAddon(
        string slug,
        OperatorTrustedZipPackage package) => inner.InspectOperatorTrustedAddon(slug, package);

    public void SetInstallDestination(string slug, string root) => inner.SetInstallDestination(slug, root);

    public Task<GameInstallationInspection> MoveAsync(
        string slug,
        string root,
        CancellationToken cancellationToken = default) => inner.MoveAsync(slug, root, cancellationToken);

    /// <summary>
    /// The session check is captured before the work is queued, so if the account changes while the
    /// job waits, the attempt throws game_account_required instead of installing for another
    /// account.
    /// </summary>
    private async Task<T> InInstallQueueAsync<T>(
        string slug,
        Guid artifactId,
        string title,
        IProgress<PackageTransferProgress>? progress,
        Func<IProgress<PackageTransferProgress>, CancellationToken, Task<T>> install,
        CancellationToken cancellationToken
    )
    {
        var sameAccount = access.CaptureSessionCheck();
        // Reserving before queuing makes a second request for the same slug fail at once with
        // download_already_active rather than wait in the queue.
        if (!_activeGames.TryAdd(slug, 0))
        {
            throw new GameLibraryException("download_already_active");
        }
        // Captured by the local function below so it can tell its first call from any later call
        // of the same delegate.
        var firstAttempt = true;
        async Task<T> ExecuteReservedAttemptAsync(
            DownloadExecutionContext? context,
            CancellationToken token
        )
        {
            if (!sameAccount())
            {
                throw new GameLibraryException("game_account_required");
            }
            // A later call of this delegate cannot rely on the outer reservation, so it reserves
            // the slug itself and releases it in its own finally. It throws
            // download_already_active if the slug is still held.
            var retryReservation = !firstAttempt;
            firstAttempt = false;
            if (retryReservation && !_activeGames.TryAdd(slug, 0))
            {
                throw new GameLibraryException("download_already_active");
            }
            try
            {
                // The install runs on the operation's token. The session is checked again after
                // the await, because the account may change while the operation is opening.
                using var account = await access.BeginAsync(token).ConfigureAwait(false);
                if (!sameAccount())
                {
                    throw new GameLibraryException("game_account_required");
                }
                // Each update goes both to the queue context's stage and to the caller's progress,
                // after ImmediateProgress throttling.
                var reportProgress = new ImmediateProgress(item =>
                {
                    context?.ReportStage(item);
                    progress?.Report(item);
                });
                return await install(reportProgress, account.Token).ConfigureAwait(false);
            }
            finally
            {
                if (retryReservation)
                {
                    _activeGames.TryRemove(slug, out _);
                }
            }
        }
        try
        {
            // With no queue the attempt runs inline on the caller's token; with a queue,
            // ExecuteAsync decides when to call the delegate and which token to pass.
            if (queue is null)
            {
                return await ExecuteReservedAttemptAsync(null, cancellationToken).ConfigureAwait(false);
            }
            return await queue
                .ExecuteAsync(
                    artifactId,
                    title,
                    new DownloadRequestOptions(DownloadPriority.Normal),
                    ExecuteReservedAttemptAsync,
                    cancellationToken
                )
                .ConfigureAwait(false);
        }
        finally
        {
            // Releases the outer reservation whether the install succeeded, failed or was
            // cancelled.
            _activeGames.TryRemove(slug, out _);
        }
    }

    /// <summary>
    /// Throttles progress. Within one stage, a report less than one second after the last forwarded
    /// one is dropped unless TotalBytesTransferred has reached TotalSizeBytes. For example, stage S
    /// forwarded at t=0, 50 of 100 bytes at t=0.4 is dropped, and 100 of 100 at t=0.5 passes. A new
    /// stage passes at once, and a total size of 0 never throttles.
    /// </summary>
    private sealed class ImmediateProgress(Action<PackageTransferProgress> report)
        : IProgress<PackageTransferProgress>
    {
        private DateTimeOffset _last;
        private PackageTransferStage? _stage;
        public void Report(PackageTransferProgress value)
        {
            var now = DateTimeOffset.UtcNow;
            if (_stage == value.Stage && now - _last < TimeSpan.FromSeconds(1) && value.TotalBytesTransferred < value.TotalSizeBytes)
            {
                return;
            }
            _stage = value.Stage;
            _last = now;
            report(value);
        }
    }

    /// <summary>
    /// Queued under the manifest's artifact id, and the slug doubles as the queue title.
    /// </summary>
    public async Task<GameInstallationInspection> InstallOrRepairAsync(
        string gameSlug,
        VerifiedDownloadManifest manifest,
        IProgress<PackageTransferProgress>? progress = null,
        CancellationToken cancellationToken = default
    ) =>
        await InInstallQueueAsync(
            gameSlug,
            manifest.ArtifactId,
            gameSlug,
            progress,
            (updates, token) =>
                inner.InstallOrRepairAsync(gameSlug, manifest, updates, token),
            cancellationToken
        ).ConfigureAwait(false);

    /// <summary>
    /// Uses the package's DisplayNameFa as the queue title.
    /// </summary>
    public async Task<GameInstallationInspection> InstallOrRepairOperatorTrustedAsync(
        string gameSlug,
        OperatorTrustedZipPackage package,
        IProgress<PackageTransferProgress>? progress = null,
        CancellationToken cancellationToken = default
    ) =>
        await InInstallQueueAsync(
            gameSlug,
            package.ArtifactId,
            package.DisplayNameFa,
            progress,
            (updates, token) =>
                inner.InstallOrRepairOperatorTrustedAsync(gameSlug, package, updates, token),
            cancellationToken
        ).ConfigureAwait(false);

    /// <summary>
    /// Shares the slug-keyed reservation with whole-game installs, so an addon install and a game
    /// install for the same slug exclude each other.
    /// </summary>
    public async Task<GameAddonInstallationInspection> InstallOrRepairOperatorTrustedAddonAsync(
        string gameSlug,
        OperatorTrustedZipPackage package,
        IProgress<PackageTransferProgress>? progress = null,
        CancellationToken cancellationToken = default
    ) =>
        await InInstallQueueAsync(
            gameSlug,
            package.ArtifactId,
            package.DisplayNameFa,
            progress,
            (updates, token) =>
                inner.InstallOrRepairOperatorTrustedAddonAsync(gameSlug, package, updates, token),
            cancellationToken
        ).ConfigureAwait(false);

    /// <summary>
    /// Blocks synchronously on opening the account operation and refuses to register if the session
    /// changed in the meantime.
    /// </summary>
    public GameServerInstallationInspection RegisterExistingDayZ(
        string selectedInstallDirectory
    )
    {
        using var account = access.BeginAsync().GetAwaiter().GetResult();
        account.ThrowIfSessionChanged();
        return inner.RegisterExistingDayZ(selectedInstallDirectory);
    }

    /// <summary>
    /// The order is: refresh the catalog and pick the newest release, prepare the guard, check for
    /// staleness, launch, then observe. The guard protection is disposed in the finally on every
    /// path once it has been prepared.
    /// </summary>
    public GameLaunchExecutionResult LaunchPortable(string gameSlug)
    {
        using var account = access.BeginAsync().GetAwaiter().GetResult();
        var latest = RefreshBeforePlay(
            gameSlug,
            account,
            out var snapshotDownloads
        );
        var protection = PreparePsGuard(
            gameSlug,
            latest,
            serverId: null,
            account.Token
        );
        try
        {
        // Passed to the inner launch so the session, release and guard checks run again at the
        // inner service's own check point, not only before the call.
        void rejectStale()
        {
            account.ThrowIfSessionChanged();
            RequireCurrentRelease(gameSlug, latest);
            RequirePsGuard(protection);
        }
        rejectStale();
        var result = inner.LaunchPortable(
            gameSlug,
            rejectStale,
            account.FreshVerifiedSteamIdentity,
            account.Token
        );
    // Reached only when the inner launch returned without throwing, so failed launches are never
    // reported to the guard.
    _guard.ObserveLaunch(protection, result);
        return result;
        }
        finally
        {
            protection.Dispose();
        }
    }

    /// <summary>
    /// Server launch runs its checks in order: refresh and staleness, server id, join
    /// authorization, dayz maintenance and readiness, guard, dayz password, and then either a
    /// direct launch or an admission launch.
    /// </summary>
    public GameLaunchExecutionResult LaunchServer(
        string gameSlug,
        GameServerLaunchRequest request
    )
    {
        using var account = access.BeginAsync().GetAwaiter().GetResult();
        var latest = RefreshBeforePlay(gameSlug, account, out var snapshotDownloads);
        void rejectStale()
        {
            account.ThrowIfSessionChanged();
            RequireCurrentRelease(gameSlug, latest, forServer: true);
        }

        rejectStale();
        // A missing ServerId or Guid.Empty is rejected before any authorization call.
        if (request.ServerId is not { } serverId || serverId == Guid.Empty)
        {
            throw new GameLibraryException("game_server_launch_config_invalid");
        }
        if (serverJoinAuthorization is null)
        {
            throw new GameLibraryException("game_server_authorization_unavailable");
        }
        try
        {
            // A GameLibraryException from authorization keeps its code, and any other failure
            // becomes game_server_authorization_unavailable. In both catches the session is
            // checked first, so a changed account is reported as such.
            serverJoinAuthorization.AuthorizeAsync(serverId, account.Token).GetAwaiter()
                .GetResult();
        }
        catch (GameLibraryException)
        {
            account.ThrowIfSessionChanged();
            throw;
        }
        catch (Exception)
        {
            account.ThrowIfSessionChanged();
            throw new GameLibraryException("game_server_authorization_unavailable");
        }
        // Checked again because authorization awaited a remote call, during which the session or
        // the catalog state can change.
        rejectStale();
        // Copies the fresh identity and operation token into the request, so the inner launch uses
        // this operation's values and not the caller's.
        request = request with
        {
            FreshVerifiedSteamIdentityHash = account.FreshVerifiedSteamIdentityHash,
            FreshVerifiedSteamIdentity = account.FreshVerifiedSteamIdentity,
            AccountOperationToken = account.Token
        };
        if (gameSlug == "dayz")
        {
            // Maintenance is prepared before the readiness lease is taken.
            inner.PrepareDayZServerMaintenance(serverId, account.Token);
        }
        // Returns null for games other than dayz; the lease is disposed in the outermost finally.
        var readiness = AcquireDayZReadiness(gameSlug, serverId, request, snapshotDownloads, account);
        try
        {
            if (readiness is not null)
            {
                // The lease's authoritative descriptor replaces the caller's descriptor, so the
                // mod list used below comes from the lease.
                request = request with
                {
                    Descriptor = readiness.AuthoritativeDescriptor
                };
            }
            var protection = PreparePsGuard(
                gameSlug,
                latest,
                serverId,
                account.Token
            );
            try
            {
                // Adds to rejectStale a check that the lease still matches the current server
                // install, and a check that the guard is still ready.
                void rejectStaleGuarded()
                {
                    rejectStale();
                    readiness?.ValidateStillCurrent(inner.InspectServerInstallation(gameSlug));
                    RequirePsGuard(protection);
                }

                rejectStaleGuarded();
                // dayz always needs a native password credential; any failure to prepare it is
                // mapped the same way as an authorization failure.
                if (gameSlug == "dayz")
                {
                    if (nativeServerPassword is null)
                    {
                        throw new GameLibraryException("game_server_authorization_unavailable");
                    }
                    NativeServerPasswordCredential credential;
                    try
                    {
                        credential = nativeServerPassword
                            .PrepareAsync(serverId, account)
                            .GetAwaiter()
                            .GetResult();
                    }
                    catch (GameLibraryException)
                    {
                        account.ThrowIfSessionChanged();
                        throw;
                    }
                    catch (Exception)
                    {
                        account.ThrowIfSessionChanged();
                        throw new GameLibraryException(
                            "game_server_authorization_unavailable"
                        );
                    }
                    // Checked again after the password await, before the credential is attached.
                    rejectStaleGuarded();
                    request = request with { NativeServerPassword = credential };
                }
                // Only a dayz descriptor that lists "@LandeRiaAdmission" (ordinal, case-sensitive)
                // takes the admission path. A null descriptor compares as not true and launches
                // directly.
                if (gameSlug != "dayz" ||
                    request.Descriptor?.Mods.Contains("@LandeRiaAdmission", StringComparer.Ordinal) != true)
                {
                    var execution = inner.LaunchServer(gameSlug, request, rejectStaleGuarded);
                    _guard.ObserveLaunch(protection, execution);
                    return execution;
                }
                // A descriptor that needs admission but has no admission service fails with
                // dayz_launcher_update_required.
                if (admission is null)
                {
                    throw new GameLibraryException("dayz_launcher_update_required");
                }
                var prepared = admission.PrepareAsync(serverId, account.Token).GetAwaiter().GetResult();
                try
                {
                    rejectStaleGuarded();
                    // A null prepared result launches with no handoff and
                    // AdmissionExplicitlyDisabled set to true.
                    var child = request with
                    {
                        AdmissionHandoff = prepared?.Handoff,
                        AdmissionExplicitlyDisabled = prepared is null
                    };
                    var execution = inner.LaunchServer(gameSlug, child, rejectStaleGuarded);
                    _guard.ObserveLaunch(protection, execution);
                    // Commits only after the launch returned without throwing. Dispose in the
                    // finally always runs, so an uncommitted handoff is released on failure.
                    prepared?.Commit(DateTimeOffset.UtcNow);
                    return execution;
                }
                finally
                {
                    prepared?.Dispose();
                }
            }
            finally
            {
                protection.Dispose();
            }
        }
        finally
        {
            readiness?.Dispose();
        }
    }

    /// <summary>
    /// Returns null for games other than dayz. For dayz it requires a readiness service and a
    /// descriptor, and the server install must be ready and have a path.
    /// </summary>
    private DayZServerLaunchReadinessLease? AcquireDayZReadiness(
        string gameSlug,
        Guid serverId,
        GameServerLaunchRequest request,
        IReadOnlyList<LauncherDownloadSummary> downloads,
        GameAccountOperation account
    )
    {
        if (gameSlug != "dayz")
        {
            return null;
        }
        if (dayZReadiness is null || request.Descriptor is null)
        {
            throw new GameLibraryException("dayz_mod_prelaunch_unavailable");
        }

        var observedInstall = inner.InspectServerInstallation(gameSlug);
        if (!observedInstall.IsReady || observedInstall.InstallPath is null)
        {
            // Uses the inspection's own error code when it has one.
            throw new GameLibraryException(
                observedInstall.ErrorCode ?? "game_server_install_not_found"
            );
        }

        DayZServerLaunchReadinessLease? lease = null;
        try
        {
            lease = dayZReadiness
                .AcquireAsync(
                    serverId,
                    request.Descriptor,
                    downloads,
                    observedInstall.InstallPath,
                    account.Token
                )
                .GetAwaiter()
                .GetResult();
            // If the session changed, the exception thrown here is caught below: the lease is
            // disposed and the second check rethrows the session error.
            account.ThrowIfSessionChanged();
            return lease;
        }
        catch (Exception ex)
        {
            lease?.Dispose();
            account.ThrowIfSessionChanged();
            // Keeps only the three listed codes; every other failure, including other
            // GameLibraryException codes, becomes dayz_mod_prelaunch_unavailable.
            throw new GameLibraryException(
                ex is GameLibraryException
                {
                    Code: "dayz_mod_prelaunch_not_ready" or
                        "dayz_mod_catalog_changed" or
                        "dayz_mod_operation_in_progress"
                } typed
                    ? typed.Code
                    : "dayz_mod_prelaunch_unavailable"
            );
        }
    }

    /// <summary>
    /// Fetches the catalog on the operation token and picks the newest trusted GamePackage for the
    /// slug. It then pushes the full catalog to the inner service, notifies subscribers and returns
    /// the newest entry. The fetched list is also returned so that dayz readiness uses the same
    /// snapshot.
    /// </summary>
    private LauncherDownloadSummary RefreshBeforePlay(
        string gameSlug,
        GameAccountOperation account,
        out IReadOnlyList<LauncherDownloadSummary> snapshotDownloads)
    {
        var refreshStartedAt = DateTimeOffset.UtcNow;
        IReadOnlyList<LauncherDownloadSummary> downloads;
        try
        {
            downloads = refreshReleaseCatalog(account.Token).GetAwaiter().GetResult();
            account.ThrowIfSessionChanged();
        }
        catch (GameLibraryException)
        {
            // Rethrown unchanged and without a session check here.
            throw;
        }
        catch (Exception ex)
        {
            account.ThrowIfSessionChanged();
            // Any other failure is wrapped with the original exception kept as the inner
            // exception.
            throw new GameLibraryException("game_release_check_failed", ex);
        }

        var eligible = downloads.Where(item =>
            item.ArtifactKind == LauncherDownloadArtifactKind.GamePackage &&
            string.Equals(
                item.GameSlug,
                gameSlug,
                StringComparison.Ordinal
            )).ToArray();
        // One bad entry fails the whole check: an error code, a trust state other than Verified or
        // NotRequired, or a version SemanticVersionComparer rejects. An empty list fails too.
        if (eligible.Length == 0 ||
            eligible.Any(item =>
                item.ErrorCode is not null ||
                item.TrustState is not (LauncherDownloadTrustState.Verified or LauncherDownloadTrustState.NotRequired) ||
                !SemanticVersionComparer.IsValid(item.Version)))
        {
            throw new GameLibraryException("game_release_check_failed");
        }
        // Keeps the entry that Compare ranks highest. On equal versions the earlier entry stays,
        // since next replaces first only when Compare returns a value greater than 0.
        var latest = eligible.Aggregate((first, next) =>
            SemanticVersionComparer.Compare(next.Version, first.Version) > 0 ? next : first);
        // Two different artifacts that share the top version make the newest release ambiguous, so
        // the check fails.
        if (eligible.Any(item =>
            item.Version == latest.Version &&
            item.ArtifactId != latest.ArtifactId))
        {
            throw new GameLibraryException("game_release_check_failed");
        }
        // Applies the whole catalog, not only the eligible entries, before notifying subscribers.
        inner.ApplyReleaseCatalog(downloads);
        snapshotDownloads = downloads;
        var refresh = new GameReleaseCatalogRefresh(
            account.AccountGeneration,
            refreshStartedAt,
            downloads
        );
        // Each handler is called separately and its exceptions are swallowed, so a failing
        // subscriber cannot block or change the launch.
        foreach (var notify in ReleaseCatalogRefreshed?.GetInvocationList().Cast<Action<GameReleaseCatalogRefresh>>() ??
                 [])
        {
            try { notify(refresh); } catch { }
        }
        // Handlers run synchronously, so the session is checked once more after them.
        account.ThrowIfSessionChanged();
        return latest;
    }

    /// <summary>
    /// Throws game_update_required when the installed copy is older than the newest release. A
    /// missing installed record is accepted.
    /// </summary>
    private void RequireCurrentRelease(
        string gameSlug,
        LauncherDownloadSummary latest,
        bool forServer = false)
    {
        // dayz server launches accept a ready install whose DayZ130PatchService.IsCurrent check
        // passes, as long as the newest release is not above "1.30.164200". Installs from outside
        // the managed library are accepted unless the newest release is above that version.
        // Managed installs go on to the record check.
        if (forServer && gameSlug == "dayz")
        {
            var serverInspection = inner.InspectServerInstallation(gameSlug);
            if (serverInspection.IsReady &&
                DayZ130PatchService.IsCurrent(serverInspection.InstallPath) &&
                SemanticVersionComparer.Compare(latest.Version, "1.30.164200") <= 0)
            {
                return;
            }
            if (serverInspection.Source != GameServerInstallationSource.ManagedLibrary)
            {
                if (SemanticVersionComparer.Compare(
                        latest.Version,
                        "1.30.164200") > 0)
                {
                    throw new GameLibraryException("game_update_required");
                }
                return;
            }
        }
        var record = inner.Inspect(gameSlug).Record;
        // Example: with record 1.4.0 and latest 1.5.0, an update is required. With the same
        // version but a different ArtifactId, it is also required.
        if (record is not null &&
            (SemanticVersionComparer.Compare(latest.Version, record.Version) > 0 ||
             latest.Version == record.Version &&
             latest.ArtifactId != record.ArtifactId))
        {
            throw new GameLibraryException("game_update_required");
        }
    }

    private PreparedGuardLaunch PreparePsGuard(
        string slug,
        LauncherDownloadSummary latest,
        Guid? serverId,
        CancellationToken token)
    {
        // Server launches use the server installation's executable and portable launches use the
        // game installation's.
        var executablePath = serverId.HasValue
            ? inner.InspectServerInstallation(slug).ExecutablePath
            : inner.Inspect(slug).ExecutablePath;
        if (executablePath is null)
        {
            throw new GameLibraryException("game_executable_missing");
        }
        var executableDirectory = Path.GetDirectoryName(Path.GetFullPath(executablePath)) ??
            throw new GameLibraryException("game_executable_missing");
        var files = latest.VerifiedManifest?.Files;
        // The file hash is filled in only when the verified manifest lists exactly one file; with
        // none or several it is null.
        var singleFileSha256 = files is not null && files.Count == 1 ? files[0].Sha256 : null;
        var identity = new GuardReleaseIdentity(
            slug,
            latest.ArtifactId,
            latest.Version,
            Path.GetFileName(executablePath),
            latest.VerifiedManifest?.SignedPayloadSha256,
            singleFileSha256
        );
        try
        {
            return _guard.Prepare(identity, executableDirectory, executablePath, serverId, token);
        }
        catch (PsGuardException ex)
        {
            // PsGuard error codes are passed on unchanged as GameLibraryException codes.
            throw new GameLibraryException(ex.Code, ex);
        }
    }

    /// <summary>
    /// Guard recheck used inside the rejectStale callbacks; it maps errors the same way as
    /// PreparePsGuard.
    /// </summary>
    private void RequirePsGuard(PreparedGuardLaunch prepared)
    {
        try
        {
            _guard.RequireStillReady(prepared);
        }
        catch (PsGuardException ex)
        {
            throw new GameLibraryException(ex.Code, ex);
        }
    }

    /// <summary>
    /// Forwards directly; it neither opens an account operation nor consults the slug reservations.
    /// </summary>
    public Task<GameUninstallResult> UninstallAsync(
        string gameSlug,
        CancellationToken cancellationToken = default
    ) => inner.UninstallAsync(gameSlug, cancellationToken);

    public Task<GameAddonUninstallResult> UninstallOperatorTrustedAddonAsync(
        string gameSlug,
        OperatorTrustedZipPackage package,
        CancellationToken cancellationToken = default
    ) => inner.UninstallOperatorTrustedAddonAsync(gameSlug, package, cancellationToken);
}
