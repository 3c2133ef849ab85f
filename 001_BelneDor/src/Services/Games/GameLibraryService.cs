/*
 * Keeps a per-slug game library: it installs or repairs games from verified manifests or
 * operator-trusted zips, installs and removes add-ons, moves managed installs between roots,
 * uninstalls through a receipt-backed two-phase transaction, and launches games and dayz servers
 * after release and readiness checks. Persistent state lives in _store as one InstalledGameRecord
 * per slug; each change loads the whole list, drops that slug's entry, appends the replacement and
 * saves. In memory, _destinations steers where new installs land and _releaseCatalog decides
 * whether an update is required. Moves, installs, add-on changes, uninstalls and archive cleanup
 * all serialize on the single-slot _gate and re-inspect the record from disk inside it.
 * InspectRecord turns a record into a Ready or Broken result with an error code instead of
 * throwing, while the mutating methods convert engine, mod-manager and IO exceptions into
 * GameLibraryException codes.
 */
using System.Collections.Concurrent;
using BelneDor.Core.Distribution;
using BelneDor.Core.Games;
using BelneDor.Services.Api;
using BelneDor.Services.Downloads;

namespace BelneDor.Services.Games;

public sealed partial class GameLibraryService : IGameLibraryOperations, IOperatorTrustedGameLibraryOperations,
    IOperatorTrustedGameAddonOperations, IExistingGameRegistration, IGameReleasePolicy, IGameLibraryLocationOperations
{
    /// <summary>
    /// Deployment used by InstallOrRepairAsync for verified manifests; its result is checked
    /// against the expected games/&lt;slug&gt; path and the manifest's single portable registration
    /// before anything is saved.
    /// </summary>
    private readonly IGamePackageDeployment _deployment;
    /// <summary>
    /// Optional. When null, operator-trusted installs fail with operator_zip_installer_unavailable.
    /// When its concrete type is OperatorTrustedZipDeploymentService, IsUpdateRequired applies the
    /// extra dayz patch check.
    /// </summary>
    private readonly IOperatorTrustedZipDeployment? _operatorTrustedDeployment;
    /// <summary>
    /// Record store holding at most one record per slug; the SingleOrDefault lookups throw if two
    /// records share a slug.
    /// </summary>
    private readonly IGameLibraryRecordStore _store;
    /// <summary>
    /// Launcher for client games, used by LaunchPortable with the install path, executable and the
    /// record's RequiresSteam flag.
    /// </summary>
    private readonly SafePortableGameLaunchExecutor _portableLauncher;
    /// <summary>
    /// Launcher for dayz server launches; it receives a parsed launch plan rather than an install
    /// path.
    /// </summary>
    private readonly SafeGameLaunchExecutor _serverLauncher;
    /// <summary>
    /// Finds or validates dayz installs for InspectServerInstallation and InspectSelectedDayZ.
    /// </summary>
    private readonly ISteamGameInstallationLocator _steamLocator;
    /// <summary>
    /// Holds a user-chosen dayz directory. InspectServerInstallation prefers it over the managed
    /// library and clears it once it no longer validates.
    /// </summary>
    private readonly IExistingGameSelectionStore _existingSelections;
    /// <summary>
    /// Release-channel switch for operator-trusted zips: it blocks new operator-trusted installs
    /// and makes existing OperatorTrusted records inspect as Broken while false.
    /// </summary>
    private readonly bool _allowOperatorTrustedZip;
    /// <summary>
    /// Time source for LaunchServer's snapshot freshness test and password plan.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Called inside the pre-start callback of dayz launches with the executable path, the verified
    /// identity, a re-check callback and a token; the returned lease is disposed once the launcher
    /// call returns.
    /// </summary>
    private readonly Func<string, string?, Action?,
        System.Threading.CancellationToken, IDisposable?> _synchronizeLinkedIdentity;
    /// <summary>
    /// Per-slug library root chosen by SetInstallDestination, keyed ordinally and kept only in
    /// memory; SelectedRoot consults it only when the committed record has no ManagedLibraryRoot.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _destinations = new(StringComparer.Ordinal);
    /// <summary>
    /// Validated root that holds pending-uninstall receipts and the shared package cache cleaned
    /// after installs.
    /// </summary>
    private readonly string _cacheRoot;
    /// <summary>
    /// Latest accepted release per slug. It is replaced wholesale with Volatile.Write and read with
    /// Volatile.Read, so readers see either the old or the new dictionary, never one still being
    /// filled.
    /// </summary>
    private IReadOnlyDictionary<string, LauncherDownloadSummary> _releaseCatalog =
        new Dictionary<string, LauncherDownloadSummary>(StringComparer.Ordinal);
    /// <summary>
    /// Single-slot semaphore that serializes installs, moves, add-on changes, uninstalls and
    /// archive cleanup; every holder releases it in a finally block.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Records where the next install of a slug should go. The root is normalized and checked for
    /// reparse points before it is stored; no files are moved.
    /// </summary>
    public void SetInstallDestination(string gameSlug, string libraryRoot)
    {
        var slug = ValidateSlug(gameSlug);
        var root = GamePackageStorage.NormalizeInstallRoot(libraryRoot);
        LibraryPathPolicy.RejectExistingReparsePoints(root);
        _destinations[slug] = root;
    }

    /// <summary>
    /// Picks the root for a new install of the slug, in this order: the committed
    /// ManagedLibraryRoot, then the SetInstallDestination choice, then the parent of an external
    /// install, then LibraryRoot. Example: no record and a destination of E:\Games gives E:\Games,
    /// while a record with ManagedLibraryRoot D:\Lib gives D:\Lib even if E:\Games was chosen
    /// later.
    /// </summary>
    private string SelectedRoot(string slug)
    {
        var committed = _store.Load().SingleOrDefault(item => item.GameSlug == slug);
        return committed?.ManagedLibraryRoot
            ?? _destinations.GetValueOrDefault(slug)
            ?? (committed?.ExternalInstallDirectory is { } external
                ? Path.GetDirectoryName(external) ?? external
                : LibraryRoot);
    }

    /// <summary>
    /// Same fallback as SelectedRoot but ignores _destinations, so it names where the existing
    /// install actually lives; callers use it to clean archives of the committed install.
    /// </summary>
    private string CommittedRoot(InstalledGameRecord record) =>
        record.ManagedLibraryRoot ?? (record.ExternalInstallDirectory is { } external
            ? Path.GetDirectoryName(external) ?? external
            : LibraryRoot);

    /// <summary>
    /// Moves a ready managed install to another library root: it copies into a staging folder on
    /// the target root, verifies the executable, renames staging into games/&lt;slug&gt;, commits
    /// the record with the new root, and only then deletes the old tree.
    /// </summary>
    public async Task<GameInstallationInspection> MoveAsync(string gameSlug, string libraryRoot,
        CancellationToken cancellationToken = default)
    {
        var slug = ValidateSlug(gameSlug);
        // Root normalization and the reparse check run before the gate is taken, so invalid input
        // fails without waiting for other operations.
        var root = GamePackageStorage.NormalizeInstallRoot(libraryRoot);
        LibraryPathPolicy.RejectExistingReparsePoints(root);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        string? staging = null;
        try
        {
            // RequireReady throws game_not_installed or the inspection's error code, so only a
            // ready install can be moved.
            var inspection = RequireReady(slug);
            var record = inspection.Record!;
            // Installs outside any library root keep ExternalInstallDirectory and cannot be
            // relocated this way.
            if (record.ExternalInstallDirectory is not null)
                throw new GameLibraryException("game_external_install_move_not_supported");
            var source = inspection.InstallPath!;
            var destination = LibraryPathPolicy.ResolveWithinRoot(root, $"games/{slug}", false);
            // Paths are compared case-insensitively; moving to the root that already holds the
            // game returns the current inspection without touching disk.
            if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase))
                return inspection;
            // Refuses a destination nested inside the source or the reverse, since the copy would
            // recurse into itself or the old-tree deletion would remove the new copy; any existing
            // file or folder at the target also counts as not empty.
            if (destination.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                source.StartsWith(destination + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                Directory.Exists(destination) || File.Exists(destination))
                throw new GameLibraryException("game_move_target_not_empty");
            // Staging sits on the destination root, so the final Directory.Move stays within one
            // root; the Guid name keeps concurrent or leftover stagings apart.
            staging = LibraryPathPolicy.ResolveWithinRoot(root, $".landeria-moves/{Guid.NewGuid():N}", false);
            Directory.CreateDirectory(staging);
            // The copy runs on the thread pool; CopyTree checks the token before each entry, so
            // cancellation stops it between files.
            await Task.Run(() => CopyTree(source, staging, cancellationToken), cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // The executable must exist in the copy before the copy becomes visible under
            // games/<slug>.
            if (!File.Exists(LibraryPathPolicy.ResolveWithinRoot(staging, record.ExecutableRelativePath, false)))
                throw new GameLibraryException("game_executable_missing_after_install");
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // The parent of the destination is created first and then checked, so the rename
            // cannot pass through a reparse point.
            LibraryPathPolicy.RejectExistingReparsePoints(Path.GetDirectoryName(destination)!);
            Directory.Move(staging, destination);
            // Clearing staging after the rename keeps the finally block from deleting the tree
            // that now is the destination.
            staging = null;
            // Only ManagedLibraryRoot changes; version, artifact and trust state are carried over
            // from the old record.
            var moved = record with { ManagedLibraryRoot = root };
            // If saving fails, the new copy is deleted so that the still-saved old record and the
            // old files stay consistent, and the error is rethrown.
            try { _store.Save(_store.Load().Where(item => item.GameSlug != slug).Append(moved)); }
            catch
            {
                PackageFileSafety.DeleteTree(root, destination);
                throw;
            }
            // The old tree is deleted relative to the root the record used before the move;
            // failure here leaves stray files but the move stands.
            try { PackageFileSafety.DeleteTree(record.ManagedLibraryRoot ?? LibraryRoot, source); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DownloadEngineException)
            {
                // The new committed location remains valid.
            }
            return InspectRecord(moved);
        }
        catch (DownloadEngineException ex) { throw new GameLibraryException(ex.Code, ex); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new GameLibraryException("game_move_failed", ex); }
        finally
        {
            // Staging is non-null only when the operation failed before the rename; its removal is
            // best effort and errors are swallowed so the gate is still released.
            if (staging is not null)
                try { PackageFileSafety.DeleteTree(root, staging); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DownloadEngineException) { }
            _gate.Release();
        }
    }

    /// <summary>
    /// Recursively copies a directory, rejecting reparse points at the source root and at every
    /// entry. File.Copy with overwrite false throws on any existing target, and each copied file's
    /// length must equal its source's length or the copy fails with game_move_copy_incomplete.
    /// </summary>
    private static void CopyTree(string source, string destination, CancellationToken cancellationToken)
    {
        LibraryPathPolicy.RejectExistingReparsePoints(source);
        foreach (var item in Directory.EnumerateFileSystemEntries(source))
        {
            cancellationToken.ThrowIfCancellationRequested();
            LibraryPathPolicy.RejectExistingReparsePoints(item);
            var target = Path.Combine(destination, Path.GetFileName(item));
            if (Directory.Exists(item))
            {
                Directory.CreateDirectory(target);
                CopyTree(item, target, cancellationToken);
            }
            else
            {
                File.Copy(item, target, false);
                if (new FileInfo(item).Length != new FileInfo(target).Length)
                    throw new GameLibraryException("game_move_copy_incomplete");
            }
        }
    }

    /// <summary>
    /// Exposes the release-channel switch to other parts of the class and assembly.
    /// </summary>
    internal bool AllowsOperatorTrustedZip => _allowOperatorTrustedZip;

    /// <summary>
    /// Public constructor with production defaults: JSON stores for records and existing-install
    /// selections under ProductPaths.DataDirectory, a Package Cache folder there, the product
    /// game-library directory, and new launchers and locator.
    /// </summary>
    public GameLibraryService(IGamePackageDeployment deployment, string? libraryRoot = null,
        string? cacheRoot = null, IOperatorTrustedZipDeployment? operatorTrustedDeployment = null,
        bool allowOperatorTrustedZip = false, Func<DateTimeOffset>? clock = null)
        : this(deployment,
            new JsonGameLibraryRecordStore(Path.Combine(ProductPaths.DataDirectory, "game-library.json")),
            libraryRoot ?? ProductPaths.GameLibraryDirectory,
            cacheRoot ?? Path.Combine(ProductPaths.DataDirectory, "Package Cache"),
            new SafePortableGameLaunchExecutor(), new SafeGameLaunchExecutor(),
            new SteamGameInstallationLocator(), operatorTrustedDeployment, allowOperatorTrustedZip,
            new JsonExistingGameSelectionStore(Path.Combine(ProductPaths.DataDirectory,
                "existing-game-installs.json")), clock)
    {
    }

    /// <summary>
    /// Full constructor. Deployment, store and both launchers are required; any other dependency
    /// left null gets a default, and existing selections fall back to a transient store, so a
    /// selected dayz path lasts only for this instance unless a store is supplied.
    /// </summary>
    internal GameLibraryService(IGamePackageDeployment deployment, IGameLibraryRecordStore store,
        string libraryRoot, string cacheRoot, SafePortableGameLaunchExecutor portableLauncher,
        SafeGameLaunchExecutor serverLauncher, ISteamGameInstallationLocator? steamLocator = null,
        IOperatorTrustedZipDeployment? operatorTrustedDeployment = null, bool allowOperatorTrustedZip = false,
        IExistingGameSelectionStore? existingSelections = null, Func<DateTimeOffset>? clock = null,
        Func<string, string?, Action?, System.Threading.CancellationToken,
            IDisposable?>? synchronizeLinkedIdentity = null)
    {
        _deployment = deployment ?? throw new ArgumentNullException(nameof(deployment));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _portableLauncher = portableLauncher ?? throw new ArgumentNullException(nameof(portableLauncher));
        _serverLauncher = serverLauncher ?? throw new ArgumentNullException(nameof(serverLauncher));
        _steamLocator = steamLocator ?? new SteamGameInstallationLocator();
        _existingSelections = existingSelections ?? new TransientExistingGameSelectionStore();
        _operatorTrustedDeployment = operatorTrustedDeployment;
        _allowOperatorTrustedZip = allowOperatorTrustedZip;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _synchronizeLinkedIdentity = synchronizeLinkedIdentity
            ?? DayZLinkedIdentitySynchronizer.Acquire;
        // Both roots go through LibraryPathPolicy.ValidateRoot, and the returned values are what
        // every later path resolution is based on.
        LibraryRoot = LibraryPathPolicy.ValidateRoot(libraryRoot);
        _cacheRoot = LibraryPathPolicy.ValidateRoot(cacheRoot);
    }

    public string LibraryRoot { get; }

    /// <summary>
    /// Rebuilds the release catalog from a download list: only game packages with a slug and trust
    /// state Available or LocalFallback count, and for each slug the highest version wins. A later
    /// entry replaces the kept one only if it compares strictly greater, so for entries A 2.0, B
    /// 3.0 and C 3.0 the result is B. An empty list clears the catalog.
    /// </summary>
    public void ApplyReleaseCatalog(IReadOnlyList<LauncherDownloadSummary> downloads)
    {
        var selected = new Dictionary<string, LauncherDownloadSummary>(StringComparer.Ordinal);
        foreach (var download in downloads.Where(item =>
                     item.ArtifactKind == LauncherDownloadArtifactKind.GamePackage && item.GameSlug is not null &&
                     item.TrustState is LauncherDownloadTrustState.Available
                         or LauncherDownloadTrustState.LocalFallback))
        {
            var slug = download.GameSlug!;
            if (!selected.TryGetValue(slug, out var current) ||
                SemanticVersionComparer.Compare(download.Version, current.Version) > 0)
                selected[slug] = download;
        }
        // Publishes the finished dictionary in one write, so concurrent IsUpdateRequired calls
        // never observe a half-filled catalog.
        Volatile.Write(ref _releaseCatalog, selected);
    }

    /// <summary>
    /// Reports whether the installed record lags the catalog: the catalog version is greater, or
    /// the versions are equal as strings but the ArtifactId differs. Example: record 1.4.0 with
    /// artifact X and catalog 1.4.0 with artifact Y gives true. A slug without a record or without
    /// a catalog entry gives false.
    /// </summary>
    public bool IsUpdateRequired(string gameSlug)
    {
        var slug = ValidateSlug(gameSlug);
        var inspection = Inspect(slug);
        var record = inspection.Record;
        // dayz-only path, taken when the install is ready and the deployment is the concrete zip
        // service: an outdated core patch forces an update, and a catalog entry that is missing or
        // at most 1.30.164200 means no update regardless of the record.
        if (slug == "dayz" && inspection.IsReady && _operatorTrustedDeployment is OperatorTrustedZipDeploymentService)
        {
            if (!DayZ130PatchService.IsCurrent(Path.GetDirectoryName(inspection.ExecutablePath)!))
                return true;
            if (!Volatile.Read(ref _releaseCatalog).TryGetValue(slug, out var zipEntitlement) ||
                SemanticVersionComparer.Compare(zipEntitlement.Version, "1.30.164200") <= 0)
                return false;
        }
        // General rule; for dayz it is reached only when the catalog holds a version above
        // 1.30.164200 or the special path did not apply.
        return record is not null && Volatile.Read(ref _releaseCatalog).TryGetValue(slug, out var release) &&
               (SemanticVersionComparer.Compare(release.Version, record.Version) > 0 ||
                string.Equals(release.Version, record.Version, StringComparison.Ordinal) &&
                release.ArtifactId != record.ArtifactId);
    }

    /// <summary>
    /// Guard used by LaunchPortable before and again just before process start, so a catalog change
    /// in between still blocks the launch.
    /// </summary>
    private void RequireCurrentRelease(string gameSlug)
    {
        if (IsUpdateRequired(gameSlug))
            throw new GameLibraryException("game_update_required");
    }

    /// <summary>
    /// Server-side variant. For dayz: a ready server whose core patch is current needs no update
    /// unless the catalog offers a version above 1.30.164200; such a catalog entry requires an
    /// update whatever the install source; otherwise only a ManagedLibrary source falls back to
    /// IsUpdateRequired, so Steam, Portable and None sources return false.
    /// </summary>
    public bool IsServerUpdateRequired(string gameSlug)
    {
        var slug = ValidateSlug(gameSlug);
        if (slug != "dayz") return IsUpdateRequired(slug);
        var server = InspectServerInstallation(slug);
        if (server.IsReady && DayZ130PatchService.IsCurrent(server.InstallPath!) &&
            (!Volatile.Read(ref _releaseCatalog).TryGetValue(slug, out var zipEntitlement) ||
             SemanticVersionComparer.Compare(zipEntitlement.Version, "1.30.164200") <= 0))
            return false;
        if (Volatile.Read(ref _releaseCatalog).TryGetValue(slug, out var release) &&
            SemanticVersionComparer.Compare(release.Version, "1.30.164200") > 0)
            return true;
        return server.Source == GameServerInstallationSource.ManagedLibrary && IsUpdateRequired(slug);
    }

    /// <summary>
    /// Guard used by LaunchServer on entry and again inside the pre-start callback.
    /// </summary>
    private void RequireCurrentServerRelease(string slug)
    {
        if (IsServerUpdateRequired(slug)) throw new GameLibraryException("game_update_required");
    }

    /// <summary>
    /// Inspects every stored record; unlike Inspect it does not add the pending-uninstall flag.
    /// </summary>
    public IReadOnlyList<GameInstallationInspection> InspectAll() =>
        _store.Load().Select(InspectRecord).ToArray();

    /// <summary>
    /// Removes cached archives of ready installs and returns the sum CleanupCommitted reports.
    /// Wait(0) makes it non-blocking: if another operation holds the gate it returns 0 at once. Any
    /// of the caught exceptions also makes the whole result 0.
    /// </summary>
    public long RemoveInstalledGameArchives()
    {
        if (!_gate.Wait(0)) return 0;
        try
        {
            return InspectAll()
                .Where(item => item.IsReady && item.Record is not null)
                .Sum(item => GamePackageStorage.CleanupCommitted(item.Record!, CommittedRoot(item.Record!), _cacheRoot));
        }
        catch (Exception exception) when (exception is GameLibraryException or IOException or UnauthorizedAccessException)
        {
            return 0;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Inspects one slug: no record gives NotInstalled. A pending uninstall receipt, or an error
    /// while checking for one, overrides the result with CleanupPending and
    /// game_uninstall_cleanup_pending, whatever the files look like.
    /// </summary>
    public GameInstallationInspection Inspect(string gameSlug)
    {
        var slug = ValidateSlug(gameSlug);
        var record = _store.Load().SingleOrDefault(item => item.GameSlug == slug);
        var inspection = record is null
            ? new(GameInstallHealth.NotInstalled, null, null, null, null, false)
            : InspectRecord(record);
        if (!HasPendingUninstall(slug)) return inspection;
        return inspection with { CleanupPending = true, ErrorCode = "game_uninstall_cleanup_pending" };
    }

    /// <summary>
    /// Finds a runnable server install. For dayz the order is the saved user selection
    /// (revalidated), then the managed library, then _steamLocator.FindDayZ, and finally None with
    /// the managed error code or game_server_install_not_found. Other slugs use only the managed
    /// library.
    /// </summary>
    public GameServerInstallationInspection InspectServerInstallation(string gameSlug)
    {
        var slug = ValidateSlug(gameSlug);
        if (slug == "dayz")
        {
            var selectedPath = _existingSelections.LoadDayZPath();
            var selected = selectedPath is null ? null : InspectSelectedDayZ(selectedPath);
            if (selected is not null) return selected;
            // A saved selection that no longer validates is cleared, so later calls stop trying it
            // and fall through to the other sources.
            if (selectedPath is not null) _existingSelections.ClearDayZPath();
        }
        var managed = Inspect(slug);
        if (managed.IsReady)
        {
            // For dayz the server root is the executable's own directory rather than games/<slug>.
            var path = slug == "dayz"
                ? Path.GetDirectoryName(managed.ExecutablePath!) ?? throw new GameLibraryException("game_working_directory_missing")
                : managed.InstallPath!;
            return new(GameServerInstallationSource.ManagedLibrary, path, managed.ExecutablePath,
                null, managed.Record?.Version);
        }
        if (slug == "dayz" && _steamLocator.FindDayZ() is { } steam)
            return new(GameServerInstallationSource.Steam, steam.InstallPath, steam.ExecutablePath,
                null, steam.BuildId);
        return new(GameServerInstallationSource.None, null, null,
            managed.ErrorCode ?? "game_server_install_not_found", null);
    }

    /// <summary>
    /// Validates a user-picked dayz directory and saves the normalized InstallPath from the
    /// inspection, not the raw input; blank or invalid input throws dayz_selected_install_invalid
    /// and nothing is saved.
    /// </summary>
    public GameServerInstallationInspection RegisterExistingDayZ(string selectedInstallDirectory)
    {
        if (string.IsNullOrWhiteSpace(selectedInstallDirectory))
            throw new GameLibraryException("dayz_selected_install_invalid");
        var inspection = InspectSelectedDayZ(selectedInstallDirectory)
            ?? throw new GameLibraryException("dayz_selected_install_invalid");
        _existingSelections.SaveDayZPath(inspection.InstallPath!);
        return inspection;
    }
    /// <summary>
    /// Classifies a chosen directory: first as a Steam install, then through the portable locator,
    /// whose InstallPath is checked with the Steam validator again so a folder found that way can
    /// still be reported as Steam. A directory neither validator accepts yields null.
    /// </summary>
    private GameServerInstallationInspection? InspectSelectedDayZ(string selectedInstallDirectory)
    {
        var steam = _steamLocator.ValidateSelectedDayZ(selectedInstallDirectory);
        if (steam is not null)
            return new(GameServerInstallationSource.Steam, steam.InstallPath, steam.ExecutablePath,
                null, steam.BuildId);
        var portable = PortableDayZInstallationLocator.Validate(selectedInstallDirectory);
        steam = portable is null ? null : _steamLocator.ValidateSelectedDayZ(portable.InstallPath);
        if (steam is not null)
            return new(GameServerInstallationSource.Steam, steam.InstallPath, steam.ExecutablePath,
                null, steam.BuildId);
        return portable is null ? null : new(GameServerInstallationSource.Portable,
            portable.InstallPath, portable.ExecutablePath, null, null);
    }

    /// <summary>
    /// Installs or repairs a game from a verified manifest. The manifest is validated before the
    /// gate. Inside it, the target root comes from SelectedRoot, stale staging and old archives are
    /// cleared, the deployment runs, its result must match games/&lt;slug&gt; and the manifest's
    /// single registration, and the new record is saved and re-inspected before progress is marked
    /// complete.
    /// </summary>
    public async Task<GameInstallationInspection> InstallOrRepairAsync(string gameSlug,
        VerifiedDownloadManifest manifest, IProgress<PackageTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var slug = ValidateSlug(gameSlug);
        ArgumentNullException.ThrowIfNull(manifest);
        ValidateManifestForGame(slug, manifest, out var portableStep);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var installRelative = $"games/{slug}";
            var selectedRoot = SelectedRoot(slug);
            // The package cache for this install lives under the selected root, separate from
            // _cacheRoot.
            var cacheRoot = GamePackageStorage.CacheRoot(selectedRoot);
            GamePackageStorage.CleanupStaleStaging(selectedRoot, manifest.ArtifactId);
            var current = Inspect(slug);
            // Archives of the currently committed install are cleaned relative to where that
            // install lives, which may differ from the selected root.
            if (current is { IsReady: true, Record: not null })
                GamePackageStorage.CleanupCommitted(current.Record, CommittedRoot(current.Record), _cacheRoot);
            // Wraps the caller's progress so the deployment's Completed stage shows as Activating
            // until Complete runs after the record is saved.
            var committedProgress = new InstallationCommitProgress(progress);
            var result = await _deployment.DeployAsync(manifest, cacheRoot, selectedRoot,
                installRelative, committedProgress, cancellationToken).ConfigureAwait(false);
            var expectedInstall = LibraryPathPolicy.ResolveWithinRoot(selectedRoot, installRelative, false);
            // The deployment must report exactly the expected install path, compared
            // case-insensitively, and exactly one registration whose Source and Target equal the
            // manifest step; any difference fails with game_install_result_mismatch before the
            // store changes.
            if (!string.Equals(Path.GetFullPath(result.InstallPath), expectedInstall, StringComparison.OrdinalIgnoreCase) ||
                result.Registrations.Count != 1 ||
                !string.Equals(result.Registrations[0].Source, portableStep.Source, StringComparison.Ordinal) ||
                !string.Equals(result.Registrations[0].Target, portableStep.Target, StringComparison.Ordinal))
                throw new GameLibraryException("game_install_result_mismatch");
            var executablePath = LibraryPathPolicy.ResolveWithinRoot(expectedInstall, portableStep.Source, false);
            if (!File.Exists(executablePath)) throw new GameLibraryException("game_executable_missing_after_install");
            LibraryPathPolicy.RejectExistingReparsePoints(executablePath);
            // Schema 1 record marked Verified with the manifest's payload hash, no external
            // directory, RequiresSteam false, and the selected root as ManagedLibraryRoot.
            var record = new InstalledGameRecord(1, slug, manifest.ArtifactId, manifest.SignedPayloadSha256,
                manifest.Version, portableStep.Source, DateTimeOffset.UtcNow, GamePackageTrustState.Verified,
                false, null, selectedRoot);
            // Replaces any previous record for the slug, so a repair overwrites rather than
            // duplicates.
            var records = _store.Load().Where(item => item.GameSlug != slug).Append(record).ToList();
            _store.Save(records);
            var inspection = InspectRecord(record);
            // The record is already saved at this point, so a failing post-save inspection throws
            // but leaves the record in place; later inspections report it as Broken.
            if (!inspection.IsReady) throw new GameLibraryException(inspection.ErrorCode ?? "game_install_broken");
            GamePackageStorage.CleanupCommitted(record, selectedRoot, _cacheRoot);
            committedProgress.Complete(manifest.ArtifactId);
            return inspection;
        }
        catch (GameLibraryException) { throw; }
        catch (DownloadEngineException exception) { throw new GameLibraryException(exception.Code, exception); }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Installs or repairs a game from an operator-trusted zip. It needs the release-channel
    /// switch, a zip deployment and a Game package for this slug with a valid executable path, all
    /// checked before the gate. It can commit a recovered existing portable install instead of
    /// deploying, and it supports both portable zips inside the library and installer-based
    /// packages that land outside it.
    /// </summary>
    public async Task<GameInstallationInspection> InstallOrRepairOperatorTrustedAsync(
        string gameSlug,
        OperatorTrustedZipPackage package,
        IProgress<PackageTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var slug = ValidateSlug(gameSlug);
        ArgumentNullException.ThrowIfNull(package);
        if (!_allowOperatorTrustedZip)
            throw new GameLibraryException("operator_zip_blocked_for_release_channel");
        if (_operatorTrustedDeployment is null)
            throw new GameLibraryException("operator_zip_installer_unavailable");
        if (package.Kind != OperatorTrustedZipKind.Game ||
            !string.Equals(package.GameSlug, slug, StringComparison.Ordinal) ||
            !QuickZipRelativePath.IsExecutable(package.ExecutableRelativePath))
            throw new GameLibraryException("game_manifest_mismatch");

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        IDisposable? mutation = null;
        try
        {
            // Package validation by the deployment happens inside the gate, right before any file
            // work.
            _operatorTrustedDeployment.ValidateForInstall(package);
            var current = Inspect(slug);
            // A ready managed dayz install is locked for mutation and the game must be stopped
            // before its files change; the lock lives until the finally block.
            if (slug == "dayz" && current is { IsReady: true, Record.ExternalInstallDirectory: null })
            {
                var root = Path.GetDirectoryName(current.ExecutablePath)!;
                mutation = DayZModMutationCoordinator.AcquireMutation(root);
                new DayZModMutationGuard().EnsureGameStopped(root);
            }
            var installRelative = $"games/{slug}";
            var selectedRoot = SelectedRoot(slug);
            var selectedCache = GamePackageStorage.CacheRoot(selectedRoot);
            GamePackageStorage.CleanupStaleStaging(selectedRoot, package.ArtifactId);
            if (current is { IsReady: true, Record: not null })
                GamePackageStorage.CleanupCommitted(current.Record, CommittedRoot(current.Record), _cacheRoot);
            // If a recovery record is returned for this package and root, it is committed without
            // any deployment or transfer.
            var recovered = TryRecoverUnregisteredPortableInstallation(package, selectedRoot);
            if (recovered is not null)
            {
                _store.Save(_store.Load()
                    .Where(item => item.GameSlug != slug)
                    .Append(recovered));
                var recoveredInspection = InspectRecord(recovered);
                if (!recoveredInspection.IsReady)
                    throw new GameLibraryException(recoveredInspection.ErrorCode ?? "game_install_broken");
                GamePackageStorage.CleanupCommitted(recovered, selectedRoot, _cacheRoot);
                // A fresh wrapper with no earlier reports, so Complete emits a Completed stage
                // built from ExpectedSizeBytes, or 0 when the package gives none.
                new InstallationCommitProgress(progress).Complete(
                    package.ArtifactId,
                    package.ExpectedSizeBytes ?? 0);
                return recoveredInspection;
            }
            var committedProgress = new InstallationCommitProgress(progress);
            var result = await _operatorTrustedDeployment.DeployAsync(
                    package, selectedCache, selectedRoot, installRelative,
                    committedProgress, cancellationToken)
                .ConfigureAwait(false);
            var expectedInstall = LibraryPathPolicy.ResolveWithinRoot(
                selectedRoot, installRelative, false);
            // Accepted shapes: an external result only for installer_zip or installer_exe, whose
            // path InstallerGamePolicy validates and returns, and a non-external result only for
            // portable_zip, which must land in games/<slug>. For example an external portable_zip
            // or a non-external installer_exe fails with game_install_result_mismatch.
            if (result.ExternalInstallation && package.InstallMode is "installer_zip" or "installer_exe")
                expectedInstall = InstallerGamePolicy.ValidateInstallation(slug, result.InstallPath);
            else if (result.ExternalInstallation || package.InstallMode != "portable_zip")
                throw new GameLibraryException("game_install_result_mismatch");
            // Here the executable relative path is compared case-insensitively, unlike the ordinal
            // Source check in the manifest flow.
            if (!string.Equals(Path.GetFullPath(result.InstallPath), expectedInstall,
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(result.ExecutableRelativePath, package.ExecutableRelativePath,
                    StringComparison.OrdinalIgnoreCase))
                throw new GameLibraryException("game_install_result_mismatch");
            var executablePath = LibraryPathPolicy.ResolveWithinRoot(
                expectedInstall, result.ExecutableRelativePath, false);
            if (!File.Exists(executablePath))
                throw new GameLibraryException("game_executable_missing_after_install");
            LibraryPathPolicy.RejectExistingReparsePoints(executablePath);

            // An empty hash, since these packages carry no signed payload hash. Exactly one of
            // ExternalInstallDirectory and ManagedLibraryRoot is set, depending on where the
            // deployment installed.
            var record = new InstalledGameRecord(1, slug, package.ArtifactId, string.Empty,
                package.Version, result.ExecutableRelativePath, DateTimeOffset.UtcNow,
                GamePackageTrustState.OperatorTrusted, package.RequiresSteam,
                result.ExternalInstallation ? expectedInstall : null,
                result.ExternalInstallation ? null : selectedRoot);
            var records = _store.Load()
                .Where(item => item.GameSlug != slug)
                .Append(record)
                .ToList();
            _store.Save(records);
            var inspection = InspectRecord(record);
            if (!inspection.IsReady)
                throw new GameLibraryException(inspection.ErrorCode ?? "game_install_broken");
            // After a successful commit, archives and installer state for this artifact are
            // removed from both the selected-root cache and _cacheRoot.
            GamePackageStorage.CleanupCommitted(record, selectedRoot, _cacheRoot);
            InstallerGameDeployment.RemoveCommittedState(selectedCache, package.ArtifactId);
            InstallerGameDeployment.RemoveCommittedState(_cacheRoot, package.ArtifactId);
            committedProgress.Complete(package.ArtifactId,
                package.ExpectedSizeBytes ?? 0);
            return inspection;
        }
        catch (GameLibraryException) { throw; }
        catch (DownloadEngineException exception)
        {
            throw new GameLibraryException(exception.Code, exception);
        }
        catch (DayZModManagerException exception)
        {
            throw new GameLibraryException(exception.Code, exception);
        }
        finally
        {
            // The dayz mutation lock is released before the gate, so no one can take the gate
            // while the lock is still held.
            mutation?.Dispose();
            _gate.Release();
        }
    }

    /// <summary>
    /// Installs an operator-trusted add-on into a ready game. The package must be a GameAddon for
    /// this slug with a valid target directory. The deployment writes into the game's install path,
    /// its reported path and relative target must match the package, and the add-on must then
    /// inspect as installed before cached artifacts are removed.
    /// </summary>
    public async Task<GameAddonInstallationInspection> InstallOrRepairOperatorTrustedAddonAsync(
        string gameSlug,
        OperatorTrustedZipPackage package,
        IProgress<PackageTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var slug = ValidateSlug(gameSlug);
        ArgumentNullException.ThrowIfNull(package);
        if (!_allowOperatorTrustedZip)
            throw new GameLibraryException("operator_zip_blocked_for_release_channel");
        if (_operatorTrustedDeployment is null)
            throw new GameLibraryException("operator_zip_installer_unavailable");
        if (package.Kind != OperatorTrustedZipKind.GameAddon ||
            !string.Equals(package.GameSlug, slug, StringComparison.Ordinal) ||
            !QuickZipRelativePath.IsDirectory(package.AddonTargetRelativePath))
            throw new GameLibraryException("game_addon_contract_mismatch");

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var game = Inspect(slug);
            if (!game.IsReady || game.InstallPath is null)
                throw new GameLibraryException(game.ErrorCode ?? "game_not_installed");
            var committedProgress = new InstallationCommitProgress(progress);
            // The add-on cache is derived from the game's install path, not from the library root.
            var selectedCache = GamePackageStorage.CacheRoot(game.InstallPath!);
            var result = await _operatorTrustedDeployment.DeployAddonAsync(
                    package, selectedCache, game.InstallPath!,
                    committedProgress, cancellationToken)
                .ConfigureAwait(false);
            var expectedAddon = LibraryPathPolicy.ResolveWithinRoot(
                game.InstallPath!, package.AddonTargetRelativePath!, false);
            // The relative target is compared ordinally, while the absolute path is compared
            // case-insensitively.
            if (!string.Equals(Path.GetFullPath(result.AddonPath), expectedAddon,
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(result.AddonTargetRelativePath, package.AddonTargetRelativePath,
                    StringComparison.Ordinal))
                throw new GameLibraryException("game_addon_install_result_mismatch");
            // Inspection is the final check: an add-on whose receipt names another artifact or
            // whose folder is empty counts as a failed install.
            var inspection = InspectOperatorTrustedAddon(slug, package);
            if (!inspection.IsInstalled)
                throw new GameLibraryException(inspection.ErrorCode ?? "game_addon_install_failed");
            OperatorTrustedZipCache.RemoveCompleted(selectedCache, package.ArtifactId);
            OperatorTrustedZipCache.RemoveCompleted(_cacheRoot, package.ArtifactId);
            committedProgress.Complete(package.ArtifactId, package.ExpectedSizeBytes ?? 0);
            return inspection;
        }
        catch (GameLibraryException) { throw; }
        catch (DownloadEngineException exception)
        {
            throw new GameLibraryException(exception.Code, exception);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// An add-on counts as installed when its folder exists in the ready game and its receipt, if
    /// any, is for this artifact. A receipt of another artifact means the add-on needs updating.
    /// meccha-chameleon's add-on folder belongs to the game itself, so there only a receipt counts;
    /// a folder without files (what a removal leaves) is no add-on either.
    /// </summary>
    public GameAddonInstallationInspection InspectOperatorTrustedAddon(string gameSlug, OperatorTrustedZipPackage package)
    {
        var slug = ValidateSlug(gameSlug);
        ArgumentNullException.ThrowIfNull(package);
        if (package.Kind != OperatorTrustedZipKind.GameAddon ||
            !string.Equals(package.GameSlug, slug, StringComparison.Ordinal) ||
            !QuickZipRelativePath.IsDirectory(package.AddonTargetRelativePath))
            throw new GameLibraryException("game_addon_contract_mismatch");
        var game = Inspect(slug);
        // A game that is not ready yields a not-installed result carrying the game's own error
        // code rather than throwing.
        if (!game.IsReady || game.InstallPath is null)
            return new(false, null, game.ErrorCode ?? "game_not_installed");
        try
        {
            var addonPath = LibraryPathPolicy.ResolveWithinRoot(game.InstallPath, package.AddonTargetRelativePath!, false);
            if (!Directory.Exists(addonPath)) return new(false, addonPath, "game_addon_not_installed");
            LibraryPathPolicy.RejectExistingReparsePoints(addonPath);
            // allowLegacy lets an older receipt format be read, so add-ons installed earlier still
            // report their artifact.
            var receipt = OperatorTrustedAddonOverlay.ReadReceipt(game.InstallPath, addonPath, package, allowLegacy: true);
            if (receipt is null && (slug == "meccha-chameleon" || !Directory.EnumerateFiles(addonPath, "*", SearchOption.AllDirectories).Any()))
                return new(false, addonPath, "game_addon_not_installed");
            // Outside meccha-chameleon, a non-empty folder without a receipt counts as installed,
            // since there is nothing to compare.
            return receipt is null || receipt.ArtifactId == package.ArtifactId
                ? new(true, addonPath, null)
                : new(false, addonPath, "game_addon_update_required");
        }
        catch (DownloadEngineException exception) { return new(false, null, exception.Code); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new(false, null, "game_addon_receipt_invalid");
        }
    }

    /// <summary>
    /// Removes an operator-trusted add-on under the gate. With a receipt, the overlay removes
    /// exactly what it recorded and reports where any retained files went. Without one, the folder
    /// is moved aside into the game's .landeria-addon-uninstalled area instead of being deleted.
    /// The retained path is returned in both cases.
    /// </summary>
    public async Task<GameAddonUninstallResult> UninstallOperatorTrustedAddonAsync(
        string gameSlug, OperatorTrustedZipPackage package,
        CancellationToken cancellationToken = default)
    {
        var slug = ValidateSlug(gameSlug);
        ArgumentNullException.ThrowIfNull(package);
        if (package.Kind != OperatorTrustedZipKind.GameAddon ||
            !string.Equals(package.GameSlug, slug, StringComparison.Ordinal) ||
            !QuickZipRelativePath.IsDirectory(package.AddonTargetRelativePath))
            throw new GameLibraryException("game_addon_contract_mismatch");
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var game = Inspect(slug);
            if (!game.IsReady || game.InstallPath is null)
                throw new GameLibraryException(game.ErrorCode ?? "game_not_installed");
            // InspectOperatorTrustedAddon does not take the gate, so calling it while the gate is
            // held cannot deadlock.
            var inspection = InspectOperatorTrustedAddon(slug, package);
            if (!inspection.IsInstalled || inspection.AddonPath is null)
                throw new GameLibraryException(inspection.ErrorCode ?? "game_addon_not_installed");
            // The receipt is read again to pass to the overlay; a receipt naming another artifact
            // never gets here, because inspection then reports an update instead of an install.
            var receipt = OperatorTrustedAddonOverlay.ReadReceipt(
                game.InstallPath!, inspection.AddonPath, package, allowLegacy: true);
            if (receipt is not null)
            {
                var retainedAt = await OperatorTrustedAddonOverlay.RemoveAsync(
                        game.InstallPath!, inspection.AddonPath, package, receipt,
                        cancellationToken)
                    .ConfigureAwait(false);
                return new(slug, retainedAt);
            }
            // Installs without a receipt are not conclusively addon-only.
            if (slug == "meccha-chameleon")
                throw new GameLibraryException("game_addon_receipt_invalid");
            // Retained copies are grouped by artifact and named by a millisecond UTC timestamp
            // plus a Guid, so each removal gets its own folder.
            var retained = LibraryPathPolicy.ResolveWithinRoot(
                game.InstallPath!,
                $".landeria-addon-uninstalled/{package.ArtifactId:N}/{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}",
                false);
            Directory.CreateDirectory(Path.GetDirectoryName(retained)!);
            // The parent is created and then checked for reparse points before the add-on folder
            // is moved into it.
            LibraryPathPolicy.RejectExistingReparsePoints(Path.GetDirectoryName(retained)!);
            Directory.Move(inspection.AddonPath, retained);
            return new(slug, retained);
        }
        catch (GameLibraryException) { throw; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or DownloadEngineException)
        {
            throw new GameLibraryException(
                exception is DownloadEngineException engine
                    ? engine.Code
                    : "game_addon_uninstall_failed",
                exception);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Uninstalls a game in two phases. A pending receipt from an earlier attempt is resolved
    /// first. External installs lose only their record. For managed installs, PrepareUninstall
    /// writes the receipts, the install folder is renamed into the transaction's payload folder,
    /// and saving the store without the record is the commit point; any failure before that moves
    /// the folder back. After the commit, the payload is deleted, and a failed deletion leaves the
    /// receipt for a later call.
    /// </summary>
    public async Task<GameUninstallResult> UninstallAsync(string gameSlug,
        CancellationToken cancellationToken = default)
    {
        var slug = ValidateSlug(gameSlug);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var records = _store.Load().ToList();
            // An unreadable or inconsistent receipt throws, which blocks the uninstall instead of
            // touching the live install.
            var pending = ReadPendingUninstall(slug);
            // If the store still holds the matching record, the earlier attempt never committed:
            // it is rolled back and this call starts a fresh uninstall. Otherwise the record is
            // gone and only the earlier cleanup is finished.
            if (pending is not null && !TryRollbackUncommittedUninstall(pending, records))
                return await CleanupCommittedUninstallAsync(pending, cancellationToken).ConfigureAwait(false);
            var record = records.SingleOrDefault(item => item.GameSlug == slug)
                ?? throw new GameLibraryException("game_not_installed");
            if (record.ExternalInstallDirectory is { } external)
            {
                records.Remove(record);
                _store.Save(records);
                // Files of an external install are left on disk; the result returns that
                // directory.
                return new GameUninstallResult(slug, external, false, true);
            }
            var root = record.ManagedLibraryRoot ?? LibraryRoot;
            var installPath = LibraryPathPolicy.ResolveWithinRoot(root, $"games/{slug}", false);
            if (!Directory.Exists(installPath))
                throw new GameLibraryException("game_install_missing");
            LibraryPathPolicy.RejectExistingReparsePoints(installPath);
            // The whole tree is walked before any change, so a reparse point or an entry outside
            // the folder aborts the uninstall with the install untouched.
            await Task.Run(() => InspectUninstallTree(installPath, cancellationToken), cancellationToken)
                .ConfigureAwait(false);
            var uninstall = PrepareUninstall(record, root);
            var payload = UninstallPayloadPath(uninstall);
            try
            {
                Directory.Move(installPath, payload);
                // Cancellation after the rename but before the save is handled by the catch below,
                // which restores the folder.
                cancellationToken.ThrowIfCancellationRequested();
                records.Remove(record);
                _store.Save(records);
            }
            catch (Exception exception)
            {
                try
                {
                    // The payload exists only if the rename succeeded; moving it back restores
                    // games/<slug> before the transaction files are removed.
                    if (Directory.Exists(payload))
                    {
                        LibraryPathPolicy.RejectExistingReparsePoints(installPath);
                        Directory.CreateDirectory(Path.GetDirectoryName(installPath)!);
                        Directory.Move(payload, installPath);
                    }
                    // Deletes owner.json, the container and the pending receipt, so no pending
                    // state is left that would mark the game as still being uninstalled.
                    RemoveEmptyUninstallTransaction(uninstall);
                }
                catch (Exception rollback)
                {
                    // If the rollback itself fails, both errors are kept together under
                    // game_uninstall_registry_restore_failed.
                    throw new GameLibraryException("game_uninstall_registry_restore_failed",
                        new AggregateException(exception, rollback));
                }
                throw new GameLibraryException("game_uninstall_registry_failed", exception);
            }
            return await CleanupCommittedUninstallAsync(uninstall, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (GameLibraryException) { throw; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or DownloadEngineException)
        {
            throw new GameLibraryException("game_uninstall_failed", exception);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Public launch that disposes and drops the launch witness, so callers only get the result.
    /// </summary>
    public GameLaunchExecutionResult LaunchPortable(string gameSlug)
        => WithoutLaunchWitness(LaunchPortable(gameSlug, null));

    /// <summary>
    /// Launches a client game after the release and readiness checks. For dayz, a launch lock on
    /// the executable's directory is held for the whole call. Just before the process starts, the
    /// callback checks the release again, runs the caller's hook, and for dayz takes the
    /// linked-identity lease and checks for a known identity mismatch, running the hook again
    /// between these steps. The lease is disposed after the launcher returns.
    /// </summary>
    internal GameLaunchExecutionResult LaunchPortable(string gameSlug, Action? beforeProcessStart,
        string? freshVerifiedSteamIdentity = null,
        CancellationToken accountOperationToken = default)
    {
        RequireCurrentRelease(gameSlug);
        var inspection = RequireReady(gameSlug);
        using var mutation = string.Equals(gameSlug, "dayz", StringComparison.Ordinal)
            ? DayZModMutationCoordinator.AcquireLaunch(Path.GetDirectoryName(inspection.ExecutablePath)!)
            : null;
        IDisposable? identityLease = null;
        try
        {
            return _portableLauncher.Launch(inspection.InstallPath!, inspection.ExecutablePath!,
                inspection.Record?.RequiresSteam ?? false, () => {
                    // Checking the release again inside the callback blocks a launch if a catalog
                    // update arrived after the first check.
                    RequireCurrentRelease(gameSlug);
                    beforeProcessStart?.Invoke();
                    if (string.Equals(gameSlug, "dayz", StringComparison.Ordinal))
                    {
                        identityLease = _synchronizeLinkedIdentity(
                            inspection.ExecutablePath!, freshVerifiedSteamIdentity,
                            () => beforeProcessStart?.Invoke(), accountOperationToken);
                        beforeProcessStart?.Invoke();
                        DayZClaimedSteamIdentityPreflight.RequireNoKnownMismatch(
                            inspection.ExecutablePath!,
                            DayZClaimedSteamIdentityPolicy.HashCanonicalSteamId(
                                freshVerifiedSteamIdentity));
                        beforeProcessStart?.Invoke();
                    }
                }, gameSlug);
        }
        finally { identityLease?.Dispose(); }
    }

    public GameLaunchExecutionResult LaunchServer(string gameSlug, GameServerLaunchRequest request)
        => WithoutLaunchWitness(LaunchServer(gameSlug, request, null));

    /// <summary>
    /// Disposes any witness and returns a copy without it, so the public launch methods never hand
    /// out a live witness.
    /// </summary>
    private static GameLaunchExecutionResult WithoutLaunchWitness(GameLaunchExecutionResult result)
    {
        result.Witness?.Dispose();
        return result with { Witness = null };
    }

    /// <summary>
    /// Launches the dayz client against a server. The request is checked in order: maintenance
    /// status, launch error, descriptor, then dayz only. The status must be a fresh, non-stale
    /// online snapshot or one of unknown, unreachable and error. For example, an online status
    /// marked StatusStale fails with game_server_status_unavailable. Then the install, core
    /// scripts, executable name, player name, launch plan and mods are validated before the
    /// launcher runs.
    /// </summary>
    internal GameLaunchExecutionResult LaunchServer(
        string gameSlug, GameServerLaunchRequest request, Action? beforeProcessStart)
    {
        var slug = ValidateSlug(gameSlug);
        RequireCurrentServerRelease(slug);
        ArgumentNullException.ThrowIfNull(request);
        if (string.Equals(request.Status, "maintenance", StringComparison.Ordinal))
            throw new GameLibraryException("game_server_maintenance");
        if (request.LaunchError is not null)
            throw new GameLibraryException("game_server_launch_config_invalid");
        var descriptor = request.Descriptor
            ?? throw new GameLibraryException("game_server_launch_unavailable");
        if (!string.Equals(slug, "dayz", StringComparison.Ordinal))
            throw new GameLibraryException("game_server_launch_policy_unavailable");
        var freshOnline = string.Equals(request.Status, "online", StringComparison.Ordinal) &&
            !request.StatusStale &&
            GameServerSnapshotFreshnessPolicy.IsFresh(request.SnapshotFetchedAt, _clock());
        var retainedStatus = string.Equals(request.Status, "unknown", StringComparison.Ordinal) ||
            string.Equals(request.Status, "unreachable", StringComparison.Ordinal) ||
            string.Equals(request.Status, "error", StringComparison.Ordinal);
        if (!freshOnline && !retainedStatus)
            throw new GameLibraryException("game_server_status_unavailable");
        // Uses the same source order as InspectServerInstallation, so a saved selection or a Steam
        // install can be launched, not only the managed library.
        var inspection = InspectServerInstallation(slug);
        if (!inspection.IsReady) throw new GameLibraryException(inspection.ErrorCode ?? "game_server_install_not_found");
        // The launch lock on the install path is held until the method returns, covering the plan,
        // the mod checks and the process start.
        using var mutation = DayZModMutationCoordinator.AcquireLaunch(inspection.InstallPath!);
        // The core scripts are checked here and again in the pre-start callback, so a change
        // between the two still blocks the launch.
        RequireCoreScriptsReady(request.ServerId, inspection.InstallPath!);
        var executableName = Path.GetFileName(inspection.ExecutablePath!);
        // The server descriptor must name this slug and the same executable file name as the
        // install, compared case-insensitively.
        if (!string.Equals(descriptor.GameId, slug, StringComparison.Ordinal) ||
            !string.Equals(descriptor.ExecutableFileName, executableName, StringComparison.OrdinalIgnoreCase))
            throw new GameLibraryException("game_server_executable_mismatch");
        try
        {
            var playerName = GamePlayerNamePolicy.Normalize(request.PlayerName);
            var plan = new GameLaunchPlanParser(GameLaunchPolicy.DayZBriroBexCommunity())
                .Create(descriptor, inspection.ExecutablePath!, playerName);
            ValidateDayZMods(inspection.InstallPath!, plan.Mods);
            var password = request.NativeServerPassword;
            // The password is bound to the server id, or to Guid.Empty when the request has none,
            // using the injected clock.
            if (password is not null)
                plan = plan.WithServerPassword(request.ServerId ?? Guid.Empty, password, _clock());
            // A plan that loads the admission mod needs an admission handoff; without one it fails
            // with dayz_launcher_update_required unless admission is explicitly disabled.
            if (plan.Mods.Contains("@LandeRiaAdmission", StringComparer.Ordinal))
            {
                if (request.AdmissionHandoff is { } admission) plan = plan.WithAdmissionHandoff(admission);
                else if (!request.AdmissionExplicitlyDisabled) throw new GameLibraryException("dayz_launcher_update_required");
            }
            IDisposable? identityLease = null;
            try
            {
                // The callback repeats the release and core-script checks, takes the identity
                // lease and checks for a mismatch with the request's precomputed hash, running the
                // caller's hook between steps.
                return _serverLauncher.Launch(plan, () =>
                {
                    RequireCurrentServerRelease(slug);
                    RequireCoreScriptsReady(request.ServerId, inspection.InstallPath!);
                    beforeProcessStart?.Invoke();
                    identityLease = _synchronizeLinkedIdentity(
                        inspection.ExecutablePath!, request.FreshVerifiedSteamIdentity,
                        () => beforeProcessStart?.Invoke(), request.AccountOperationToken);
                    beforeProcessStart?.Invoke();
                    DayZClaimedSteamIdentityPreflight.RequireNoKnownMismatch(
                        inspection.ExecutablePath!,
                        request.FreshVerifiedSteamIdentityHash);
                    beforeProcessStart?.Invoke();
                });
            }
            finally { identityLease?.Dispose(); }
        }
        catch (GameLaunchPlanException exception) { throw new GameLibraryException(exception.Code, exception); }
        catch (GameLaunchExecutionException exception) { throw new GameLibraryException(exception.Code, exception); }
    }

    /// <summary>
    /// Checks each mod in the plan: the mod folder and its Addons subfolder must exist, and Addons
    /// must hold at least one non-empty .pbo file directly inside it. Reparse points are rejected
    /// throughout. For example, an Addons folder with only zero-byte .pbo files fails with
    /// game_server_mod_missing. Policy failures map to game_server_mod_unsafe and IO failures to
    /// game_server_mod_unreadable.
    /// </summary>
    private static void ValidateDayZMods(string installPath, IReadOnlyList<string> mods)
    {
        foreach (var mod in mods)
        {
            try
            {
                var modPath = DayZResourceLayout.ResolveModReadOnly(installPath, mod);
                var addonsPath = LibraryPathPolicy.ResolveWithinRoot(modPath, "Addons");
                if (!Directory.Exists(modPath) || !Directory.Exists(addonsPath))
                    throw new GameLibraryException("game_server_mod_missing");
                LibraryPathPolicy.RejectExistingReparsePoints(modPath);
                LibraryPathPolicy.RejectExistingReparsePoints(addonsPath);
                var hasAddon = false;
                foreach (var file in Directory.EnumerateFiles(addonsPath, "*.pbo", SearchOption.TopDirectoryOnly))
                {
                    LibraryPathPolicy.RejectExistingReparsePoints(file);
                    var fileInfo = new FileInfo(file);
                    // The attribute test checks each file for a reparse point in addition to the
                    // policy call and maps it to game_server_mod_unsafe.
                    if ((fileInfo.Attributes & FileAttributes.ReparsePoint) != 0)
                        throw new GameLibraryException("game_server_mod_unsafe");
                    if (fileInfo.Length > 0) hasAddon = true;
                }
                if (!hasAddon) throw new GameLibraryException("game_server_mod_missing");
            }
            catch (GameLibraryException) { throw; }
            catch (DownloadEngineException exception) { throw new GameLibraryException("game_server_mod_unsafe", exception); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw new GameLibraryException("game_server_mod_unreadable", exception);
            }
        }
    }

    /// <summary>
    /// Applies only to the server id equal to EmbeddedDayZCoreScriptsRepair.TorriRenServerId; other
    /// servers return at once. The patch service is built without a downloader and only inspects:
    /// Required maps to dayz_core_patch_required, and any other state that is not Ready maps to
    /// dayz_core_patch_conflict.
    /// </summary>
    internal static void RequireCoreScriptsReady(Guid? serverId, string installPath)
    {
        if (serverId != EmbeddedDayZCoreScriptsRepair.TorriRenServerId) return;
        try
        {
            var service = new DayZ130PatchService(
                downloader: null,
                cache: ProductPaths.DataDirectory);
            var health = service.Inspect(serverId.Value, installPath, CancellationToken.None);
            if (health == DayZCoreScriptsHealth.Required)
                throw new GameLibraryException("dayz_core_patch_required");
            if (health != DayZCoreScriptsHealth.Ready)
                throw new GameLibraryException("dayz_core_patch_conflict");
        }
        catch (DayZModManagerException exception)
        {
            throw new GameLibraryException(exception.Code, exception);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or DownloadEngineException)
        {
            throw new GameLibraryException("dayz_core_patch_conflict", exception);
        }
    }

    /// <summary>
    /// Maintenance step for that same server id only. If a ready dayz server install exists, it
    /// takes the mutation lock, requires the game to be stopped, and, only when the core patch is
    /// current, removes completed core-update leftovers. Failures of that removal are ignored.
    /// </summary>
    internal void PrepareDayZServerMaintenance(Guid serverId, CancellationToken token)
    {
        if (serverId != EmbeddedDayZCoreScriptsRepair.TorriRenServerId)
            return;
        token.ThrowIfCancellationRequested();
        var server = InspectServerInstallation("dayz");
        if (!server.IsReady) return;
        var installPath = server.InstallPath!;
        try
        {
            using var mutation = DayZModMutationCoordinator.AcquireMutation(installPath);
            new DayZModMutationGuard().EnsureGameStopped(installPath);
            if (!DayZ130PatchService.IsCurrent(installPath)) return;
            token.ThrowIfCancellationRequested();
            try { DayZInstallationCleanup.CompletedCoreUpdates(installPath); }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException or DownloadEngineException)
            {
                // Cleanup is non-essential.
            }
        }
        catch (DayZModManagerException exception)
        {
            throw new GameLibraryException(exception.Code, exception);
        }
    }

    /// <summary>
    /// Slugs are 2 to 64 characters, start with an ASCII letter or digit, and contain only ASCII
    /// letters, digits and hyphens. For example "dayz" and "meccha-chameleon" pass, while "a", "-x"
    /// and "game_1" fail. Uppercase letters are allowed.
    /// </summary>
    internal static bool IsSafeSlug(string? value) => value is { Length: >= 2 and <= 64 } &&
                                                       char.IsAsciiLetterOrDigit(value[0]) &&
                                                       value.All(character => char.IsAsciiLetterOrDigit(character) || character == '-');

    /// <summary>
    /// Every public entry point passes the slug through this before using it in paths such as
    /// games/&lt;slug&gt;.
    /// </summary>
    private static string ValidateSlug(string? value) =>
        IsSafeSlug(value) ? value! : throw new GameLibraryException("invalid_game_slug");

    /// <summary>
    /// Accepts only schema 1 game manifests for this slug with exactly one
    /// RegisterPortableExecutable step, whose Source ends in .exe (any case) and whose Target is
    /// exactly "&lt;slug&gt;/main". For slug "dayz" the target must be "dayz/main".
    /// </summary>
    private static void ValidateManifestForGame(string slug, VerifiedDownloadManifest manifest,
        out PackageInstallStep portableStep)
    {
        if (manifest.Schema != 1 || manifest.ArtifactKind != PackageArtifactKind.Game)
            throw new GameLibraryException("game_artifact_kind_invalid");
        if (!string.Equals(manifest.GameSlug, slug, StringComparison.Ordinal))
            throw new GameLibraryException("game_manifest_mismatch");
        var steps = manifest.InstallSteps.Where(step => step.Action == PackageInstallAction.RegisterPortableExecutable).ToArray();
        if (steps.Length != 1) throw new GameLibraryException("game_portable_registration_required");
        portableStep = steps[0];
        if (!portableStep.Source.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(portableStep.Target, $"{slug}/main", StringComparison.Ordinal))
            throw new GameLibraryException("game_portable_registration_invalid");
    }

    /// <summary>
    /// Turns an inspection into an exception: game_not_installed when no record exists, otherwise
    /// the inspection's error code or game_install_broken when it is not ready.
    /// </summary>
    private GameInstallationInspection RequireReady(string gameSlug)
    {
        var inspection = Inspect(gameSlug);
        if (inspection.Health == GameInstallHealth.NotInstalled) throw new GameLibraryException("game_not_installed");
        if (!inspection.IsReady) throw new GameLibraryException(inspection.ErrorCode ?? "game_install_broken");
        return inspection;
    }

    /// <summary>
    /// Resolves where a record's files should be and checks them without throwing. External
    /// installs use their validated directory and managed ones use games/&lt;slug&gt; under their
    /// root. The operator-trusted block is checked before any disk access, then the folder, the
    /// executable and reparse points. Policy errors become their code, and IO or argument errors
    /// become game_executable_missing.
    /// </summary>
    private GameInstallationInspection InspectRecord(InstalledGameRecord record)
    {
        try
        {
            var installPath = record.ExternalInstallDirectory is { } external
                ? LibraryPathPolicy.ValidateRoot(external)
                : LibraryPathPolicy.ResolveWithinRoot(
                    record.ManagedLibraryRoot ?? LibraryRoot, $"games/{record.GameSlug}", false);
            var executablePath = LibraryPathPolicy.ResolveWithinRoot(installPath, record.ExecutableRelativePath, false);
            if (record.TrustState == GamePackageTrustState.OperatorTrusted && !_allowOperatorTrustedZip)
                return Broken(record, installPath, executablePath, "operator_zip_blocked_for_release_channel");
            if (!Directory.Exists(installPath)) return Broken(record, installPath, executablePath, "game_install_missing");
            LibraryPathPolicy.RejectExistingReparsePoints(installPath);
            if (!File.Exists(executablePath)) return Broken(record, installPath, executablePath, "game_executable_missing");
            LibraryPathPolicy.RejectExistingReparsePoints(executablePath);
            if (record.GameSlug == "meccha-chameleon")
            {
                // meccha-chameleon also requires a second, shipping executable below the
                // launcher's directory; if it is missing the game counts as missing its
                // executable.
                var committed = LibraryPathPolicy.ResolveWithinRoot(
                    Path.GetDirectoryName(executablePath)!,
                    "Chameleon/Binaries/Win64/PenguinHotel-Win64-Shipping.exe",
                    false);
                if (!File.Exists(committed))
                    return Broken(record, installPath, executablePath, "game_executable_missing");
                LibraryPathPolicy.RejectExistingReparsePoints(committed);
            }
            // External installs must also pass InstallerGamePolicy; if it throws, the catch blocks
            // turn that into a Broken result.
            if (record.ExternalInstallDirectory is not null)
                InstallerGamePolicy.ValidateInstallation(record.GameSlug, installPath);
            return new(GameInstallHealth.Ready, record, installPath, executablePath, null, false);
        }
        catch (DownloadEngineException exception)
        {
            return Broken(record, null, null, exception.Code);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return Broken(record, null, null, "game_executable_missing");
        }
    }

    /// <summary>
    /// Builds a Broken inspection that keeps the record, so callers can still see what was
    /// installed.
    /// </summary>
    private static GameInstallationInspection Broken(InstalledGameRecord record,
        string? installPath, string? executablePath, string code) =>
        new(GameInstallHealth.Broken, record, installPath, executablePath, code, false);

    /// <summary>
    /// Resolves games/&lt;slug&gt; under LibraryRoot only, without any per-record root.
    /// </summary>
    private string InstallPath(string slug) => LibraryPathPolicy.ResolveWithinRoot(LibraryRoot, $"games/{slug}", false);
    /// <summary>
    /// Pending receipts live under _cacheRoot, one JSON file per slug, so an uninstall can be found
    /// whichever library root the game used.
    /// </summary>
    private string PendingUninstallPath(string slug) =>
        LibraryPathPolicy.ResolveWithinRoot(_cacheRoot, $".landeria-uninstall-pending/{ValidateSlug(slug)}.json", false);

    /// <summary>
    /// True while a receipt file exists. Check failures also return true, so a game with unclear
    /// cleanup state is treated as pending.
    /// </summary>
    private bool HasPendingUninstall(string slug)
    {
        try
        {
            var path = PendingUninstallPath(slug);
            LibraryPathPolicy.RejectExistingReparsePoints(path);
            return File.Exists(path);
        }
        // Malformed or ambiguous cleanup state must remain fail-closed in the Library.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or DownloadEngineException)
        {
            return true;
        }
    }

    /// <summary>
    /// Each uninstall gets its own container under the game's library root, keyed by slug and
    /// operation id, holding owner.json and the payload folder.
    /// </summary>
    private static string UninstallContainerPath(PendingGameUninstall receipt) =>
        LibraryPathPolicy.ResolveWithinRoot(
            receipt.LibraryRoot,
            $".landeria-uninstalled/{receipt.GameSlug}/{receipt.OperationId:N}",
            false);

    private static string UninstallPayloadPath(PendingGameUninstall receipt) =>
        LibraryPathPolicy.ResolveWithinRoot(
            UninstallContainerPath(receipt),
            "payload",
            false);

    private static string UninstallOwnerPath(PendingGameUninstall receipt) =>
        LibraryPathPolicy.ResolveWithinRoot(
            UninstallContainerPath(receipt),
            "owner.json",
            false);

    /// <summary>
    /// Reads and checks the slug's pending receipt; no file gives null. The receipt must be schema
    /// 1 for this slug with non-empty ids, a set InstalledAt, and a LibraryRoot that ValidateRoot
    /// returns unchanged apart from case. Its container must also pass ValidateUninstallOwner. Any
    /// failure becomes game_uninstall_receipt_invalid.
    /// </summary>
    private PendingGameUninstall? ReadPendingUninstall(string slug)
    {
        try
        {
            var path = PendingUninstallPath(slug);
            LibraryPathPolicy.RejectExistingReparsePoints(path);
            if (!File.Exists(path))
                return null;
            var receipt = ReadUninstallReceipt(path);
            if (receipt.Schema != 1 ||
                receipt.GameSlug != slug ||
                receipt.OperationId == Guid.Empty ||
                receipt.ArtifactId == Guid.Empty ||
                receipt.InstalledAt == default ||
                !string.Equals(LibraryPathPolicy.ValidateRoot(receipt.LibraryRoot), receipt.LibraryRoot, StringComparison.OrdinalIgnoreCase))
                throw new GameLibraryException("game_uninstall_receipt_invalid");
            ValidateUninstallOwner(receipt);
            return receipt;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            System.Text.Json.JsonException or DownloadEngineException or ArgumentException or NotSupportedException)
        {
            // Never fall back to the live product path merely because the
            // transaction receipt is malformed or ambiguous.
            throw new GameLibraryException("game_uninstall_receipt_invalid", exception);
        }
    }

    /// <summary>
    /// Receipts must be between 1 byte and 16 KiB; empty, larger or null-deserializing files are
    /// rejected.
    /// </summary>
    private static PendingGameUninstall ReadUninstallReceipt(string path)
    {
        LibraryPathPolicy.RejectExistingReparsePoints(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length is <= 0 or > 16 * 1024)
            throw new GameLibraryException("game_uninstall_receipt_invalid");
        return System.Text.Json.JsonSerializer.Deserialize<PendingGameUninstall>(stream) ??
               throw new GameLibraryException("game_uninstall_receipt_invalid");
    }

    /// <summary>
    /// CreateNew fails if the file already exists, so a receipt is never overwritten; Flush(true)
    /// writes it to disk before the next step.
    /// </summary>
    private static void WriteUninstallReceipt(string path, PendingGameUninstall receipt)
    {
        LibraryPathPolicy.RejectExistingReparsePoints(path);
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        System.Text.Json.JsonSerializer.Serialize(stream, receipt);
        stream.Flush(true);
    }

    /// <summary>
    /// Checks that a container matches its receipt. A missing container is accepted, but a file in
    /// its place is not. A container without owner.json must be empty. With an owner, its content
    /// must equal the receipt, it may hold only owner.json and payload, and payload must not be a
    /// file.
    /// </summary>
    private static void ValidateUninstallOwner(PendingGameUninstall receipt)
    {
        var container = UninstallContainerPath(receipt);
        LibraryPathPolicy.RejectExistingReparsePoints(container);
        if (!Directory.Exists(container))
        {
            if (File.Exists(container))
                throw new GameLibraryException("game_uninstall_receipt_invalid");
            return;
        }
        var owner = UninstallOwnerPath(receipt);
        var hasCommittedOwner = File.Exists(owner);
        if (!hasCommittedOwner)
        {
            if (Directory.EnumerateFileSystemEntries(container).Any())
                throw new GameLibraryException("game_uninstall_receipt_invalid");
            return;
        }
        // Record equality compares all six receipt fields, so an owner from another operation or
        // root is rejected.
        if (ReadUninstallReceipt(owner) != receipt)
            throw new GameLibraryException("game_uninstall_receipt_invalid");
        var payload = UninstallPayloadPath(receipt);
        foreach (var item in Directory.EnumerateFileSystemEntries(container))
        {
            LibraryPathPolicy.RejectExistingReparsePoints(item);
            if (!string.Equals(item, owner, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(item, payload, StringComparison.OrdinalIgnoreCase))
                throw new GameLibraryException("game_uninstall_receipt_invalid");
        }
        if (File.Exists(payload))
            throw new GameLibraryException("game_uninstall_receipt_invalid");
    }

    /// <summary>
    /// Starts an uninstall transaction with a new operation id: it creates the container, writes
    /// owner.json into it, and then writes the pending receipt. Because the owner comes first, a
    /// pending receipt found later can be compared with its container's owner file.
    /// </summary>
    private PendingGameUninstall PrepareUninstall(InstalledGameRecord record, string root)
    {
        var receipt = new PendingGameUninstall(
            1, record.GameSlug, Guid.NewGuid(), LibraryPathPolicy.ValidateRoot(root),
            record.ArtifactId, record.InstalledAt);
        var receiptPath = PendingUninstallPath(record.GameSlug);
        var container = UninstallContainerPath(receipt);
        Directory.CreateDirectory(Path.GetDirectoryName(receiptPath)!);
        LibraryPathPolicy.RejectExistingReparsePoints(receiptPath);
        // A container for a brand-new operation id must not already exist.
        if (File.Exists(container) || Directory.Exists(container))
            throw new GameLibraryException("game_uninstall_receipt_invalid");
        Directory.CreateDirectory(container);
        LibraryPathPolicy.RejectExistingReparsePoints(container);
        WriteUninstallReceipt(UninstallOwnerPath(receipt), receipt);
        WriteUninstallReceipt(receiptPath, receipt);
        return receipt;
    }

    /// <summary>
    /// Undoes an uninstall that never committed: the store still has a managed record with the
    /// receipt's artifact, install time and root. The payload is moved back to games/&lt;slug&gt;
    /// (an occupied target throws) and the transaction files are removed, giving true. Any mismatch
    /// gives false, meaning the record removal was committed.
    /// </summary>
    private bool TryRollbackUncommittedUninstall(
        PendingGameUninstall receipt, IReadOnlyList<InstalledGameRecord> records)
    {
        var current = records.SingleOrDefault(item => item.GameSlug == receipt.GameSlug);
        if (current is null ||
            current.ExternalInstallDirectory is not null ||
            current.ArtifactId != receipt.ArtifactId ||
            current.InstalledAt != receipt.InstalledAt ||
            !string.Equals(current.ManagedLibraryRoot ?? LibraryRoot, receipt.LibraryRoot, StringComparison.OrdinalIgnoreCase))
            return false;
        var installPath = LibraryPathPolicy.ResolveWithinRoot(
            receipt.LibraryRoot, $"games/{receipt.GameSlug}", false);
        var payload = UninstallPayloadPath(receipt);
        if (Directory.Exists(payload))
        {
            LibraryPathPolicy.RejectExistingReparsePoints(installPath);
            if (Directory.Exists(installPath) || File.Exists(installPath))
                throw new GameLibraryException("game_uninstall_registry_restore_failed");
            Directory.CreateDirectory(Path.GetDirectoryName(installPath)!);
            Directory.Move(payload, installPath);
        }
        RemoveEmptyUninstallTransaction(receipt);
        return true;
    }

    /// <summary>
    /// Finishes a committed uninstall: it rechecks the owner, deletes the payload and removes the
    /// transaction files. The work runs with CancellationToken.None so it is not skipped before it
    /// starts, while the deletion still checks the caller's token. Failures or cancellation return
    /// a result pointing at the container and keep the receipt for a later uninstall.
    /// </summary>
    private async Task<GameUninstallResult> CleanupCommittedUninstallAsync(
        PendingGameUninstall receipt, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Run(() =>
            {
                ValidateUninstallOwner(receipt);
                var payload = UninstallPayloadPath(receipt);
                if (Directory.Exists(payload)) DeleteOwnedUninstallTree(payload, cancellationToken);
                RemoveEmptyUninstallTransaction(receipt);
            }, CancellationToken.None).ConfigureAwait(false);
            return new GameUninstallResult(receipt.GameSlug, null, false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or DownloadEngineException or GameLibraryException or OperationCanceledException)
        {
            // The game and its registration are already committed; the pending
            // transaction is retained so a later uninstall can finish the cleanup.
            return new GameUninstallResult(receipt.GameSlug, UninstallContainerPath(receipt), true);
        }
    }

    /// <summary>
    /// Removes the transaction files only when no payload is left, throwing
    /// game_uninstall_cleanup_pending otherwise. The container is deleted non-recursively, so any
    /// unexpected entry makes the removal fail.
    /// </summary>
    private void RemoveEmptyUninstallTransaction(PendingGameUninstall receipt)
    {
        ValidateUninstallOwner(receipt);
        var container = UninstallContainerPath(receipt);
        if (Directory.Exists(UninstallPayloadPath(receipt)))
            throw new GameLibraryException("game_uninstall_cleanup_pending");
        if (Directory.Exists(container))
        {
            File.Delete(UninstallOwnerPath(receipt));
            Directory.Delete(container, false);
        }
        var receiptPath = PendingUninstallPath(receipt.GameSlug);
        LibraryPathPolicy.RejectExistingReparsePoints(receiptPath);
        File.Delete(receiptPath);
    }

    /// <summary>
    /// Deletes a payload tree from the inspected list: files first, clearing read-only attributes,
    /// then directories from last found to first. Since the walk is breadth-first, children are
    /// deleted before their parents and each non-recursive delete meets an empty folder.
    /// </summary>
    private static void DeleteOwnedUninstallTree(string payload, CancellationToken cancellationToken)
    {
        var (directories, files) = InspectUninstallTree(payload, cancellationToken);
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            LibraryPathPolicy.RejectExistingReparsePoints(file);
            var attributes = File.GetAttributes(file);
            if ((attributes & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
            File.Delete(file);
        }

        for (var index = directories.Count - 1; index >= 0; index--)
        {
            cancellationToken.ThrowIfCancellationRequested();
            LibraryPathPolicy.RejectExistingReparsePoints(directories[index]);
            Directory.Delete(directories[index], false);
        }
    }

    /// <summary>
    /// Breadth-first walk that appends subfolders to the list it is iterating. Every entry must
    /// resolve under the root plus a separator, and reparse points are rejected both by policy and
    /// by attribute. The result lists the root first and files separately.
    /// </summary>
    private static (List<string> Directories, List<string> Files) InspectUninstallTree(string payload,
        CancellationToken cancellationToken)
    {
        var root = LibraryPathPolicy.ValidateRoot(payload);
        List<string> directories = [root];
        var files = new List<string>();
        for (var index = 0; index < directories.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            LibraryPathPolicy.RejectExistingReparsePoints(directories[index]);
            foreach (var item in Directory.EnumerateFileSystemEntries(directories[index]))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var fullItem = Path.GetFullPath(item);
                if (!fullItem.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new GameLibraryException("game_uninstall_receipt_invalid");
                LibraryPathPolicy.RejectExistingReparsePoints(fullItem);
                var attributes = File.GetAttributes(fullItem);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new DownloadEngineException("reparse_point_rejected");
                if ((attributes & FileAttributes.Directory) != 0) directories.Add(fullItem);
                else files.Add(fullItem);
            }
        }
        return (directories, files);
    }

    // Reports the completed stage only once the installation has been committed.
    private sealed class InstallationCommitProgress : IProgress<PackageTransferProgress>
    {
        /// <summary>
        /// Caller's progress sink; when null, reports are still recorded for Complete but not
        /// forwarded.
        /// </summary>
        private readonly IProgress<PackageTransferProgress>? _next;
        /// <summary>
        /// Last report seen, read by Complete to build the final Completed report.
        /// </summary>
        private PackageTransferProgress? _last;

        public InstallationCommitProgress(IProgress<PackageTransferProgress>? next)
        {
            _next = next;
        }

        /// <summary>
        /// Records each report and forwards it with Completed rewritten as Activating, so callers
        /// do not see completion before the record is committed.
        /// </summary>
        public void Report(PackageTransferProgress value)
        {
            Volatile.Write(ref _last, value);
            if (_next is null) return;
            _next.Report(value.Stage == PackageTransferStage.Completed
                ? value with { Stage = PackageTransferStage.Activating }
                : value);
        }

        /// <summary>
        /// Emits the real Completed stage with file name "installed", based on the last report. If
        /// nothing was reported, it builds one for the artifact with fallbackSize in the four size
        /// fields and 0 in the last.
        /// </summary>
        public void Complete(Guid artifactId, long fallbackSize = 0)
        {
            var last = Volatile.Read(ref _last);
            _next?.Report(last is null
                ? new(
                    artifactId,
                    PackageTransferStage.Completed,
                    "installed",
                    fallbackSize,
                    fallbackSize,
                    fallbackSize,
                    fallbackSize,
                    0)
                : last with
                {
                    Stage = PackageTransferStage.Completed,
                    FileName = "installed"
                });
        }
    }

    /// <summary>
    /// Uninstall receipt, written both as the pending receipt under _cacheRoot and as owner.json in
    /// the container; its value equality is what ties the two together.
    /// </summary>
    private sealed record PendingGameUninstall(
        int Schema,
        string GameSlug,
        Guid OperationId,
        string LibraryRoot,
        Guid ArtifactId,
        DateTimeOffset InstalledAt);
}
