/*
 * Maintains the game center screen state: three observable collections (library games, store
 * catalog cards and servers) are rebuilt from the latest launcher snapshot, local installation
 * inspections, the managed application catalog and the library membership set. ICollectionView
 * filters and comparers sit over those collections. Background work, namely community summaries,
 * server preferences and the managed catalog, runs under replace-and-cancel token sources whose
 * results are dropped once a newer call supersedes them. A two-second dispatcher timer and a
 * download queue observer keep running and installed state current. Rebuilds wait while any item
 * is busy or the library is being interacted with, and run once that activity ends.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using BelneDor.Core.Distribution;
using BelneDor.Core.Games;
using BelneDor.Services;
using BelneDor.Services.Api;
using BelneDor.Services.Commerce;
using BelneDor.Services.Downloads;
using BelneDor.Services.Games;
using BelneDor.Services.Portal;
using BelneDor.Services.Social;

namespace BelneDor.ViewModels;

public sealed class GameCenterViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Queue being watched for completions. It stays null when no download manager was passed in,
    /// and StopQueueCompletionSync sets it back to null.
    /// </summary>
    private BelneDor.Services.Downloads.AdvancedDownloadManager? _observedDownloadQueue;
    /// <summary>
    /// Last state seen for each queue work id. RefreshCompletedQueueInstallations compares against
    /// it so that only a transition into Completed counts as new. Work that was already completed
    /// when last observed is ignored.
    /// </summary>
    private readonly Dictionary<Guid, BelneDor.Services.Downloads.DownloadQueueState> _observedQueueStates = new();
    /// <summary>
    /// Holds 0 or 1. A burst of QueueChanged events leads to at most one queued dispatcher refresh
    /// until that refresh starts and resets it.
    /// </summary>
    private int _queueCompletionDispatchPending;

    /// <summary>
    /// The current queue states are recorded before subscribing. Work that was already completed at
    /// construction therefore becomes the baseline and never triggers an installation refresh. A
    /// null queue leaves completion sync off for the object's whole lifetime.
    /// </summary>
    private void InitializeQueueCompletionSync(BelneDor.Services.Downloads.AdvancedDownloadManager? queue)
    {
        if (queue is null) return;
        _observedDownloadQueue = queue;
        foreach (BelneDor.Services.Downloads.DownloadQueueSnapshot item in queue.GetSnapshot())
            _observedQueueStates[item.WorkId] = item.State;
        queue.QueueChanged += DownloadQueueCompletionChanged;
    }

    private void DownloadQueueCompletionChanged(object? sender, EventArgs args)
    {
        // The event can fire on any thread. The exchange sets the flag and reads the old value, so
        // when a refresh is already queued this event is absorbed into it.
        if (_disposed || Interlocked.Exchange(ref _queueCompletionDispatchPending, 1) != 0) return;
        try
        {
            // A dispatcher that is shutting down will not run queued work. The flag is reset so
            // the handler is not left blocked.
            if (_viewDispatcher.HasShutdownStarted || _viewDispatcher.HasShutdownFinished)
            {
                Interlocked.Exchange(ref _queueCompletionDispatchPending, 0);
                return;
            }
            // Background priority lets the refresh run after more urgent UI work. The refresh
            // itself resets the flag when it starts.
            _viewDispatcher.BeginInvoke(DispatcherPriority.Background, RefreshCompletedQueueInstallations);
        }
        catch (InvalidOperationException)
        {
            // If BeginInvoke throws, no refresh is queued. Clearing the flag lets the next queue
            // event try again.
            Interlocked.Exchange(ref _queueCompletionDispatchPending, 0);
        }
    }

    private void RefreshCompletedQueueInstallations()
    {
        // The flag is cleared before reading the queue. Changes that arrive while this pass runs
        // then schedule another pass instead of being lost.
        Interlocked.Exchange(ref _queueCompletionDispatchPending, 0);
        if (_disposed || _observedDownloadQueue is null) return;
        IReadOnlyList<DownloadQueueSnapshot> current = _observedDownloadQueue.GetSnapshot();
        // An artifact counts as newly completed when some work item is Completed now and was not
        // Completed, or was unknown, at the last pass. Example: A went Downloading to Completed
        // (counts), B was Completed both times (skipped), C appears already Completed (counts).
        // Distinct is used because several work items can share one artifact.
        Guid[] completedArtifacts = current
            .Where(item => item.State == DownloadQueueState.Completed &&
                           !(_observedQueueStates.TryGetValue(item.WorkId, out DownloadQueueState previous) &&
                             previous == DownloadQueueState.Completed))
            .Select(item => item.ArtifactId)
            .Distinct()
            .ToArray();
        // The baseline is replaced wholesale, so work that has left the queue is forgotten. If it
        // reappears later as Completed it counts again.
        _observedQueueStates.Clear();
        foreach (DownloadQueueSnapshot item in current) _observedQueueStates[item.WorkId] = item.State;
        foreach (Guid artifact in completedArtifacts)
        {
            // Candidate slugs come from two places: snapshot base-installation downloads for this
            // artifact, and library items that match it themselves. Either source alone is enough.
            string[] slugs = (_snapshot?.Downloads ?? [])
                .Where(download => download.ArtifactId == artifact &&
                                   download.ArtifactKind == LauncherDownloadArtifactKind.BaseInstallation &&
                                   download.GameSlug is not null)
                .Select(download => download.GameSlug!)
                .Concat(Games.Where(game => game.MatchesBaseInstallationArtifact(artifact)).Select(game => game.Slug))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            foreach (string slug in slugs)
            {
                GameCenterGameItemViewModel? item = Games.FirstOrDefault(game => game.Slug == slug);
                // A busy item is running its own install operation, and that operation applies its
                // own result.
                if (item?.IsBusy == true) continue;
                GameInstallationInspection inspection;
                // A slug whose inspection fails is skipped quietly. The next queue change or
                // rebuild gets another chance.
                try { inspection = _library.Inspect(slug); }
                catch (GameLibraryException) { continue; }
                if (!inspection.IsReady) continue;
                // The installation is applied only when the inspected record was produced by this
                // exact artifact for this slug. A ready install from some other artifact does not
                // get relabelled.
                if (inspection.Record is not { } record || record.ArtifactId != artifact || record.GameSlug != slug) continue;
                item?.ApplyCompletedQueueInstallation(inspection);
                // The matching store card is updated too. Servers for the game refresh as well
                // unless they are in the middle of a launch.
                CatalogGames.FirstOrDefault(game => game.Slug == slug)?.ApplyInstallation(inspection);
                foreach (GameServerItemViewModel server in Servers.Where(server => server.GameSlug == slug))
                    if (!server.IsLaunchBusy) server.RefreshState();
            }
        }
        // The library view is re-sorted only when something completed, even if no slug ended up
        // qualifying. A pass with no completions changes nothing visible.
        if (completedArtifacts.Length == 0) return;
        RefreshLibraryPresentation(explicitChange: false);
    }

    /// <summary>
    /// Unsubscribes and forgets the queue. Called from Dispose so the queue no longer holds a
    /// reference to this object through the handler.
    /// </summary>
    private void StopQueueCompletionSync()
    {
        if (_observedDownloadQueue is not null) _observedDownloadQueue.QueueChanged -= DownloadQueueCompletionChanged;
        _observedDownloadQueue = null;
    }

    /// <summary>
    /// Reports false for every game until InitializeRunningState installs the injected or default
    /// probe.
    /// </summary>
    private Func<string, string, string, bool> _runningProbe = static (_, _, _) => false;
    /// <summary>
    /// True only when no probe was injected. In that case the shared process tracker must be
    /// refreshed before its answers change.
    /// </summary>
    private bool _usesDefaultRunningProbe;
    private DispatcherTimer? _runningTimer;
    /// <summary>
    /// 0 or 1 flag. It keeps RefreshRunningGamesAsync to one pass at a time across timer ticks and
    /// explicit calls.
    /// </summary>
    private int _runningRefresh;

    private void InitializeRunningState(Func<string, string, string, bool>? runningProbe)
    {
        // The probe is installed even without an application object, so IsGameRunning works either
        // way. Only the timer is skipped.
        _usesDefaultRunningProbe = runningProbe is null;
        _runningProbe = runningProbe ?? DefaultRunningProbe;
        // Without a WPF application no timer is created. Running state then refreshes only through
        // explicit calls such as Rebuild and RefreshLaunchState.
        if (Application.Current is null) return;
        _runningTimer = new DispatcherTimer(DispatcherPriority.Background, _viewDispatcher)
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        _runningTimer.Tick += RunningTimerTick;
        _runningTimer.Start();
    }

    /// <summary>
    /// Blank paths mean no executable is known, and that is treated as not running. Errors of the
    /// listed types from the shared tracker also read as not running, so a probe failure never
    /// breaks a card refresh.
    /// </summary>
    private static bool DefaultRunningProbe(string directory, string executable, string slug)
    {
        if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(executable)) return false;
        try { return GameRunningProcessTracker.Shared.QueryStatus(directory, executable, slug).IsActive; }
        catch (Exception exception) when (exception is GameLaunchExecutionException or ArgumentException
            or IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Passed to each server item, so every card asks the same probe as the library and catalog.
    /// </summary>
    internal bool IsGameRunning(string directory, string executable, string slug) =>
        _runningProbe(directory, executable, slug);

    /// <summary>
    /// Fire and forget: the task swallows its expected failures, and the flag prevents overlapping
    /// passes.
    /// </summary>
    private void RunningTimerTick(object? sender, EventArgs args) => _ = RefreshRunningGamesAsync();

    /// <summary>
    /// Cards are refreshed once from cached state for a quick update. The shared tracker is then
    /// re-queried, only when using the default probe, and the cards refresh again if not disposed.
    /// ConfigureAwait(true) resumes on the captured context. Listed exception types are swallowed,
    /// and the flag is always cleared in finally.
    /// </summary>
    internal async Task RefreshRunningGamesAsync()
    {
        if (_disposed || Interlocked.Exchange(ref _runningRefresh, 1) != 0) return;
        try
        {
            RefreshRunningCards();
            if (_usesDefaultRunningProbe)
                await GameRunningProcessTracker.Shared.RefreshAsync(CancellationToken.None).ConfigureAwait(true);
            if (!_disposed) RefreshRunningCards();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidOperationException or System.ComponentModel.Win32Exception
            or GameLaunchExecutionException or ArgumentException) { }
        finally { Interlocked.Exchange(ref _runningRefresh, 0); }
    }

    private void RefreshRunningCards()
    {
        if (_disposed) return;
        // Card collections belong to the UI thread. A call from elsewhere re-posts itself to the
        // view dispatcher and returns.
        if (!_viewDispatcher.CheckAccess())
        {
            _viewDispatcher.BeginInvoke(RefreshRunningCards);
            return;
        }
        foreach (GameCenterGameItemViewModel item in Games) item.RefreshRunningState();
        foreach (GameCatalogCardViewModel item in CatalogGames) item.RefreshRunningState(_runningProbe);
        foreach (GameServerItemViewModel item in Servers) item.RefreshRunningState();
    }

    /// <summary>
    /// The tick handler is detached along with stopping the timer, so a tick already in flight
    /// cannot reach a disposed instance through a new registration.
    /// </summary>
    private void StopRunningState()
    {
        if (_runningTimer is null) return;
        _runningTimer.Stop();
        _runningTimer.Tick -= RunningTimerTick;
        _runningTimer = null;
    }
    /// <summary>
    /// Server preferences keyed by server id. Filled by RefreshPreferencesAsync, updated by the
    /// single-server calls and cleared on session change.
    /// </summary>
    private readonly Dictionary<Guid, LauncherGameServerPreference> _preferences = new();
    /// <summary>
    /// Community summaries keyed by slug. Rebuild applies them to newly created cards, so a summary
    /// survives a card being recreated.
    /// </summary>
    private readonly Dictionary<string, LauncherGameCommunitySnapshot> _catalogCommunity = new(StringComparer.Ordinal);

    private readonly LocalizationService _localizer;
    private readonly IGameLibraryOperations _library;
    private readonly LauncherAuthService? _auth;
    private readonly ILauncherGameServerPreferenceApi? _preferenceApi;
    private readonly IDayZModManagerOperations? _dayZModManager;
    private readonly IGamePlaytimeObserver? _playtimeObserver;
    private readonly ILauncherManagedApplicationCatalogApi? _managedApplicationCatalogApi;
    private readonly IManagedApplicationMediaAssetResolver? _managedApplicationMediaAssets;
    private readonly ILauncherGameCommunityApi? _gameCommunityApi;
    /// <summary>
    /// Local library membership. Only slugs passing IsSafeGameSlug are ever added, with at most
    /// 2,000 taken from any one source.
    /// </summary>
    private readonly HashSet<string> _libraryGameSlugs;
    private readonly Action<IReadOnlyList<string>>? _saveLibraryGameSlugs;
    private readonly Action? _openManagedRoutes;
    private readonly Func<string, bool>? _openGameCommunity;
    private readonly Func<string, bool>? _openBrowserGame;
    private readonly Action? _requestSignIn;
    private readonly Action<GameInstallationInspection>? _installationCompleted;
    /// <summary>
    /// True when the caller supplied initial slugs or a save callback. Rebuild then shows the
    /// membership set instead of every catalog and download slug.
    /// </summary>
    private readonly bool _usesExplicitLibrary;
    private readonly bool _allowOperatorTrustedZip;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Latest snapshot after ApplySnapshot. ReleaseCatalogRefreshed may swap in newer downloads.
    /// </summary>
    private LauncherCompositionSnapshot? _snapshot;
    /// <summary>
    /// Account generation captured with an authenticated snapshot. SessionChanged uses it to decide
    /// whether cached playtime still belongs to the signed-in user.
    /// </summary>
    private long? _snapshotAccountGeneration;
    /// <summary>
    /// Newer download list pushed by the release catalog. It is kept so an older snapshot that
    /// arrives later cannot overwrite it. Cleared when the account generation changes.
    /// </summary>
    private GameReleaseCatalogRefresh? _lastLiveReleaseRefresh;
    private string _dayZPlayerName = string.Empty;
    /// <summary>
    /// Pending deep link. It is re-resolved after every rebuild and language change until a new
    /// request replaces it or ReportInvalidDeepLink clears it.
    /// </summary>
    private LauncherDeepLink? _requestedDeepLink;
    private string _statusMessage = string.Empty;
    private bool _isPreferencesLoading;
    private CancellationTokenSource? _preferenceRefreshCancellation;
    /// <summary>
    /// Dispatcher of the constructing thread. All collection and view updates are marshalled to it.
    /// </summary>
    private readonly Dispatcher _viewDispatcher = Dispatcher.CurrentDispatcher;
    private CancellationTokenSource? _managedCatalogRefreshCancellation;
    private CancellationTokenSource? _catalogCommunityRefreshCancellation;
    /// <summary>
    /// Raw managed catalog entries from the last successful page. RebuildManagedCatalog and Rebuild
    /// derive cards and game entries from it.
    /// </summary>
    private IReadOnlyList<LauncherManagedApplication> _managedCatalogModels = Array.Empty<LauncherManagedApplication>();
    private ManagedApplicationGalleryViewModel? _selectedManagedApplication;
    private bool _isManagedCatalogLoading;
    private string _managedCatalogError = string.Empty;
    private LauncherRemoteState? _catalogSyncState;
    private string _serverSearchText = string.Empty;
    private string _selectedGameFilter = "all";
    private string _selectedRegionFilter = "all";
    private string _selectedStatusFilter = "all";
    private string _selectedPingFilter = "all";
    private string _selectedCapacityFilter = "all";
    private string _selectedScopeFilter = "all";
    private string _selectedServerSort = "recommended";
    private string _catalogSearchText = string.Empty;
    private string _preferenceErrorCode = string.Empty;
    private string _preferenceStatusMessage = string.Empty;
    private bool _disposed;

    public ObservableCollection<GameCenterGameItemViewModel> Games { get; } = new();
    public ObservableCollection<GameCatalogCardViewModel> CatalogGames { get; } = new();
    public ObservableCollection<GameServerItemViewModel> Servers { get; } = new();
    /// <summary>
    /// Set when Rebuild had to wait for busy items or library interaction. ApplyPendingRebuild and
    /// SetLibraryInteraction(false) replay the rebuild.
    /// </summary>
    private bool _rebuildPending;
    private string _librarySearchText = string.Empty;
    public ObservableCollection<GameServerFilterOption> GameFilterOptions { get; } = new();
    public ObservableCollection<GameServerFilterOption> RegionFilterOptions { get; } = new();
    public ObservableCollection<GameServerFilterOption> StatusFilterOptions { get; } = new();
    public ObservableCollection<GameServerFilterOption> PingFilterOptions { get; } = new();
    public ObservableCollection<GameServerFilterOption> CapacityFilterOptions { get; } = new();
    public ObservableCollection<GameServerFilterOption> ScopeFilterOptions { get; } = new();
    public ObservableCollection<GameServerFilterOption> SortOptions { get; } = new();
    public ObservableCollection<ManagedApplicationGalleryViewModel> ManagedApplications { get; } = new();

    /// <summary>
    /// Only the localizer and library are required. Every other dependency is optional, and leaving
    /// one out switches off its feature: sign-in, preferences, the managed catalog, community
    /// summaries, membership persistence, queue sync and so on.
    /// </summary>
    public GameCenterViewModel(
        LocalizationService localizer,
        IGameLibraryOperations library,
        string? initialDayZPlayerName = null,
        Action<string>? saveDayZPlayerName = null,
        LauncherAuthService? auth = null,
        ILauncherGameServerPreferenceApi? preferenceApi = null,
        IDayZModManagerOperations? dayZModManager = null,
        bool? allowOperatorTrustedZip = null,
        IGamePlaytimeObserver? playtimeObserver = null,
        ILauncherManagedApplicationCatalogApi? managedApplicationCatalogApi = null,
        IManagedApplicationMediaAssetResolver? managedApplicationMediaAssets = null,
        ILauncherGameCommunityApi? gameCommunityApi = null,
        IEnumerable<string>? initialLibraryGameSlugs = null,
        Action<IReadOnlyList<string>>? saveLibraryGameSlugs = null,
        Action? openManagedRoutes = null,
        Func<string, bool>? openGameCommunity = null,
        Func<DateTimeOffset>? clock = null,
        Action? requestSignIn = null,
        Action<GameInstallationInspection>? installationCompleted = null,
        Func<string, string, string, bool>? isGameRunning = null,
        AdvancedDownloadManager? downloadManager = null,
        Func<string, bool>? openBrowserGame = null)
    {
        _localizer = localizer;
        _library = library;
        _auth = auth;
        _preferenceApi = preferenceApi;
        _dayZModManager = dayZModManager;
        _playtimeObserver = playtimeObserver;
        _managedApplicationCatalogApi = managedApplicationCatalogApi;
        _managedApplicationMediaAssets = managedApplicationMediaAssets;
        _gameCommunityApi = gameCommunityApi;
        // Take comes before ToHashSet, so the 2,000 cap counts raw entries including duplicates
        // and entries that fail the slug check.
        _libraryGameSlugs = (initialLibraryGameSlugs ?? [])
            .Where(IsSafeGameSlug)
            .Take(2_000)
            .ToHashSet(StringComparer.Ordinal);
        _saveLibraryGameSlugs = saveLibraryGameSlugs;
        _openManagedRoutes = openManagedRoutes;
        _openGameCommunity = openGameCommunity;
        _openBrowserGame = openBrowserGame;
        _requestSignIn = requestSignIn;
        _installationCompleted = installationCompleted;
        // Passing either the initial slugs or the save callback turns on explicit-library mode.
        // Passing neither lets Rebuild show every catalog slug by default.
        _usesExplicitLibrary = initialLibraryGameSlugs is not null || saveLibraryGameSlugs is not null;
        // An explicit argument wins. Otherwise the flag is read from the library when it is one of
        // the two known library types, and it is false for anything else.
        _allowOperatorTrustedZip = allowOperatorTrustedZip ?? library is GameLibraryService { AllowsOperatorTrustedZip: true }
            or AuthenticatedGameLibraryOperations { AllowsOperatorTrustedZip: true };
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _dayZPlayerName = string.Empty;
        _localizer.PropertyChanged += LocalizationChanged;
        if (_auth is not null) _auth.SessionChanged += SessionChanged;
        if (_library is IGameReleaseCatalogNotifications releaseNotifications)
            releaseNotifications.ReleaseCatalogRefreshed += ReleaseCatalogRefreshed;
        // The comparer reads SelectedServerSort through a lambda on each sort, so changing the
        // sort only needs a view refresh.
        ServerView = CollectionViewSource.GetDefaultView(Servers);
        ServerView.Filter = FilterServer;
        if (ServerView is ListCollectionView listCollectionView)
            listCollectionView.CustomSort = new GameServerItemComparer(() => SelectedServerSort);
        CatalogGameView = CollectionViewSource.GetDefaultView(CatalogGames);
        CatalogGameView.Filter = FilterCatalogGame;
        LibraryGamesView = CollectionViewSource.GetDefaultView(Games);
        LibraryGamesView.Filter = item => item is GameCenterGameItemViewModel game &&
                                        (LibrarySearchText.Length == 0 ||
                                         game.DisplayName.Contains(LibrarySearchText, StringComparison.CurrentCultureIgnoreCase) ||
                                         game.Slug.Contains(LibrarySearchText, StringComparison.OrdinalIgnoreCase));
        // Sets LibraryGamesView's comparer and its filter to FilterLibraryGame, and fills the
        // library sort and filter option lists.
        InitializeLibraryPresentation();
        RefreshPreferencesCommand = new AsyncRelayCommand(
            _ => RefreshPreferencesAsync(),
            _ => CanRefreshPreferences);
        RefreshManagedCatalogCommand = new AsyncRelayCommand(_ => RefreshManagedCatalogAsync(), _ => CanRefreshManagedCatalog);
        // Only items currently in ManagedApplications can be selected. This keeps a stale gallery
        // instance from a previous catalog rebuild from becoming the selection.
        SelectManagedApplicationCommand = new RelayCommand(parameter =>
        {
            if (parameter is ManagedApplicationGalleryViewModel application && ManagedApplications.Contains(application))
                SelectedManagedApplication = application;
        });
        SignInCommand = new RelayCommand(_ => RequestSignIn(), _ => !IsSignedIn);
        BuildFilterOptions();
        // Runs before any snapshot. ApplySnapshot and Rebuild later replace this message.
        StatusMessage = _localizer["GameCenterWaitingForCatalog"];
        InitializeRunningState(isGameRunning);
        // Queue sync starts last, after the collections and views it touches exist.
        InitializeQueueCompletionSync(downloadManager);
    }

    public LocalizationService L => _localizer;
    public event EventHandler? OpenDownloadsRequested;
    public event EventHandler? OpenLibraryRequested;
    internal event EventHandler? OpenServersRequested;

    public void RequestOpenDownloads() => OpenDownloadsRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Sets the game filter to one fixed slug and resets every other server filter to "all". Each
    /// setter refreshes the view, and then the servers page is asked to open.
    /// </summary>
    internal void OpenDayZServers()
    {
        SelectedGameFilter = "dayz";
        SelectedRegionFilter = "all";
        SelectedStatusFilter = "all";
        SelectedPingFilter = "all";
        SelectedCapacityFilter = "all";
        SelectedScopeFilter = "all";
        OpenServersRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Drops any pending navigation, so a later membership update does not open the library on its
    /// own after this feedback has been shown.
    /// </summary>
    public void SetCloudLibraryFeedback(string resourceKey)
    {
        _pendingLibraryNavigationSlug = null;
        StatusMessage = _localizer[resourceKey];
    }
    /// <summary>
    /// Store cards are updated for any inspection that has a record. The completion callback fires
    /// only for ready installations.
    /// </summary>
    internal void ReportInstallation(GameInstallationInspection inspection)
    {
        if (inspection.Record is { } record)
            CatalogGames.FirstOrDefault(item => item.Slug == record.GameSlug)?.ApplyInstallation(inspection);
        if (inspection.IsReady && inspection.Record is not null) _installationCompleted?.Invoke(inspection);
    }
    internal void UpdateCatalogOperation(string slug, string status, double percent, bool busy) =>
        CatalogGames.FirstOrDefault(item => item.Slug == slug)?.ApplyOperation(status, percent, busy);

    public ICollectionView ServerView { get; }
    public ICollectionView CatalogGameView { get; }
    public ICollectionView LibraryGamesView { get; }
    /// <summary>
    /// Input is trimmed and null becomes empty. Whitespace-only text therefore clears the search,
    /// and an unchanged value does not refresh the view.
    /// </summary>
    public string LibrarySearchText
    {
        get => _librarySearchText;
        set { if (SetProperty(ref _librarySearchText, value?.Trim() ?? string.Empty)) LibraryGamesView.Refresh(); }
    }
    /// <summary>
    /// A fresh unordered array on each read, so callers cannot change the internal set.
    /// </summary>
    public IReadOnlyList<string> LibraryMembership => _libraryGameSlugs.ToArray();
    private bool _hasRemoteLibrary;
    private string? _pendingLibraryNavigationSlug;

    /// <summary>Projects the authenticated per-user membership collection without owning network I/O.</summary>
    public void ApplyRemoteLibraryMembership(IReadOnlyList<string> slugs)
    {
        // The same slug check and 2,000 cap as the constructor. A remote list cannot add invalid
        // slugs either.
        HashSet<string> replacement = slugs
            .Where(IsSafeGameSlug)
            .Take(2_000)
            .ToHashSet(StringComparer.Ordinal);
        // The first remote projection always applies, even when it equals the local set, because
        // it switches on remote mode. After that an identical set is a no-op.
        if (_hasRemoteLibrary && _libraryGameSlugs.SetEquals(replacement)) return;
        _hasRemoteLibrary = true;
        _libraryGameSlugs.Clear();
        _libraryGameSlugs.UnionWith(replacement);
        Rebuild();
        // A slug added through ToggleLibraryMembership opens the library once the server confirms
        // its membership here. Otherwise the pending slug stays.
        string? pendingSlug = _pendingLibraryNavigationSlug;
        if (pendingSlug is not null && replacement.Contains(pendingSlug))
        {
            _pendingLibraryNavigationSlug = null;
            OpenLibraryRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// When this has a subscriber, membership changes go through it, meaning the remote library.
    /// The local set then changes only through ApplyRemoteLibraryMembership.
    /// </summary>
    public event Action<string, bool>? LibraryMembershipChangeRequested;

    /// <summary>
    /// With a subscriber, the request is forwarded and true is returned without touching local
    /// state. Without one, the slug is removed locally, the sorted set is saved (even when nothing
    /// was removed) and the lists are rebuilt. In that case the result is whether the slug had been
    /// present.
    /// </summary>
    public bool RemoveLibraryGame(string slug)
    {
        if (!IsSafeGameSlug(slug)) return false;
        if (LibraryMembershipChangeRequested is not null)
        {
            LibraryMembershipChangeRequested(slug, false);
            return true;
        }
        bool removed = _libraryGameSlugs.Remove(slug);
        _saveLibraryGameSlugs?.Invoke(_libraryGameSlugs.OrderBy(static value => value, StringComparer.Ordinal).ToArray());
        Rebuild();
        return removed;
    }

    public AsyncRelayCommand RefreshPreferencesCommand { get; }
    public AsyncRelayCommand RefreshManagedCatalogCommand { get; }
    public RelayCommand SelectManagedApplicationCommand { get; }
    public RelayCommand SignInCommand { get; }
    public string LibraryRoot => _library.LibraryRoot;
    internal bool AllowsOperatorTrustedZip => _allowOperatorTrustedZip;
    public bool HasGames => Games.Count > 0;
    public bool HasCatalogGames => CatalogGames.Count > 0;
    public bool HasVisibleCatalogGames => !CatalogGameView.IsEmpty;
    public bool HasSingleGame => Games.Count == 1;
    public bool HasServers => Servers.Count > 0;
    public bool HasVisibleServers => !ServerView.IsEmpty;
    public bool IsSignedIn => _auth?.IsSignedIn == true;
    public bool RequiresSignIn => !IsSignedIn;
    public string SignInLabel => _localizer.IsPersian ? "ورود برای نصب و بازی" : "Sign in to install & play";
    public string SignInHint => _localizer.IsPersian
        ? "بازی‌ها را ببینید و به کتابخانه اضافه کنید؛ برای دانلود، نصب و اجرا حساب خود را متصل کنید."
        : "Browse games and build your library. Connect your account to download, install, and play.";
    /// <summary>
    /// Preferences need a signed-in user, a snapshot and no refresh already running. The command's
    /// CanExecute uses this.
    /// </summary>
    public bool CanRefreshPreferences => IsSignedIn && _snapshot is not null && !IsPreferencesLoading;
    public bool HasPreferenceError => PreferenceErrorCode.Length > 0;
    public bool IsManagedCatalogAvailable => _managedApplicationCatalogApi is not null;
    /// <summary>
    /// The managed gallery section shows when a managed catalog source exists and either there are
    /// no store cards or an application is selected.
    /// </summary>
    public bool ShowManagedCatalogSection => IsManagedCatalogAvailable &&
                                             (!HasCatalogGames || HasSelectedManagedApplication);
    public bool ShowManagedCatalogBrowse => !HasCatalogGames;
    public bool ShowManagedCatalogCards => !HasCatalogGames && HasManagedApplications;
    public bool HasManagedApplications => ManagedApplications.Count > 0;
    public bool IsManagedCatalogEmpty => IsManagedCatalogAvailable && !IsManagedCatalogLoading &&
                                         !HasManagedCatalogError && ManagedApplications.Count == 0;
    public bool HasManagedCatalogError => ManagedCatalogError.Length > 0;
    public bool CanRefreshManagedCatalog => IsManagedCatalogAvailable && !IsManagedCatalogLoading;
    public string ManagedCatalogTitle => _localizer.IsPersian ? "بازی‌ها و برنامه‌های PS Play" : "PS Play games & apps";
    public string ManagedCatalogSubtitle => _localizer.IsPersian
        ? "تصاویر، ویدئو، قابلیت آنلاین، LAN و توضیحات هر عنوان را بدون خروج از لانچر ببینید."
        : "Browse media, online and LAN capabilities, and details without leaving the launcher.";
    public string ManagedCatalogRefreshLabel => _localizer.IsPersian ? "به‌روزرسانی فهرست" : "Refresh catalog";
    public string ManagedCatalogEmptyLabel => _localizer.IsPersian ? "هنوز عنوان فعالی در فهرست منتشر نشده است." : "No active catalog titles have been published yet.";
    public string CatalogStoreTitle => _localizer.IsPersian ? "فروشگاه و کتابخانهٔ بازی" : "Game store & library";

    public string CatalogStoreSubtitle => _localizer.IsPersian
        ? "بازی مورد علاقه‌تان را پیدا کنید و به کتابخانه اضافه کنید. برای نصب و بازی وارد حساب خود شوید."
        : "Discover a game and add it to your library. Sign in to install and play.";

    /// <summary>
    /// Only stale, failed and unavailable states produce a message. A null state, which
    /// ApplySnapshot sets, hides it.
    /// </summary>
    public bool HasCatalogSyncMessage => _catalogSyncState is LauncherRemoteState.Stale or LauncherRemoteState.Failed
        or LauncherRemoteState.Unavailable;

    public string CatalogSyncMessage => _catalogSyncState switch
    {
        LauncherRemoteState.Stale => _localizer.IsPersian
            ? "فهرست ذخیره‌شده نمایش داده می‌شود. برای دریافت آخرین بازی‌ها دوباره تلاش کنید."
            : "Showing your saved catalog. Refresh to get the latest games.",
        LauncherRemoteState.Failed or LauncherRemoteState.Unavailable => _localizer.IsPersian
            ? "ارتباط با فهرست بازی‌ها برقرار نشد. اتصال اینترنت را بررسی و فهرست را دوباره دریافت کنید."
            : "The game catalog could not be reached. Check your connection and refresh the catalog.",
        _ => string.Empty
    };
    public string CatalogSearchPlaceholder => _localizer.IsPersian ? "جست‌وجوی نام بازی…" : "Search games…";
    /// <summary>
    /// Counts by enumerating the filtered view against the full collection, for example "3 of 12
    /// games". Each read walks the view.
    /// </summary>
    public string CatalogCountLabel => _localizer.IsPersian
        ? $"{CatalogGameView.Cast<object>().Count():N0} از {CatalogGames.Count:N0} بازی"
        : $"{CatalogGameView.Cast<object>().Count():N0} of {CatalogGames.Count:N0} games";
    public string CatalogEmptySearchLabel => _localizer.IsPersian ? "بازی‌ای با این جست‌وجو پیدا نشد." : "No game matches this search.";
    public string PreferenceAuthMessage => _localizer[IsSignedIn ? "GameServerPreferencesSignedIn" : "GameServerPreferencesGuest"];
    /// <summary>
    /// Visible servers over total servers, for example "4 / 10", counted the same way.
    /// </summary>
    public string VisibleServerCount => $"{ServerView.Cast<object>().Count():N0} / {Servers.Count:N0}";

    public string CatalogSearchText
    {
        get => _catalogSearchText;
        // Stored untrimmed, since FilterCatalogGame trims on each check. The count and visibility
        // flags are re-raised after the refresh.
        set { if (!SetProperty(ref _catalogSearchText, value ?? string.Empty)) return; CatalogGameView.Refresh(); OnPropertyChanged(nameof(HasVisibleCatalogGames)); OnPropertyChanged(nameof(CatalogCountLabel)); }
    }
    public bool IsManagedCatalogLoading
    {
        get => _isManagedCatalogLoading;
        // Dependent flags and the refresh command's CanExecute are re-raised, so the button
        // disables while loading.
        private set { if (!SetProperty(ref _isManagedCatalogLoading, value)) return; OnPropertyChanged(nameof(IsManagedCatalogEmpty)); OnPropertyChanged(nameof(CanRefreshManagedCatalog)); RefreshManagedCatalogCommand.RaiseCanExecuteChanged(); }
    }
    public string ManagedCatalogError
    {
        get => _managedCatalogError;
        private set { if (!SetProperty(ref _managedCatalogError, value)) return; OnPropertyChanged(nameof(HasManagedCatalogError)); OnPropertyChanged(nameof(IsManagedCatalogEmpty)); }
    }
    public ManagedApplicationGalleryViewModel? SelectedManagedApplication
    {
        get => _selectedManagedApplication;
        // Choosing an application starts its community refresh without waiting. Clearing the
        // selection starts nothing.
        set { if (SetProperty(ref _selectedManagedApplication, value)) { OnPropertyChanged(nameof(HasSelectedManagedApplication)); OnPropertyChanged(nameof(ShowManagedCatalogSection)); _ = value?.RefreshCommunityAsync(); } }
    }
    public bool HasSelectedManagedApplication => SelectedManagedApplication is not null;
    public string ServerSearchText
    {
        get => _serverSearchText;
        set { if (SetProperty(ref _serverSearchText, value ?? string.Empty)) RefreshServerView(); }
    }
    /// <summary>
    /// All seven filter and sort setters go through SetFilter, which maps a blank value to "all"
    /// and refreshes the server view.
    /// </summary>
    public string SelectedGameFilter
    {
        get => _selectedGameFilter;
        set => SetFilter(ref _selectedGameFilter, value);
    }
    public string SelectedRegionFilter
    {
        get => _selectedRegionFilter;
        set => SetFilter(ref _selectedRegionFilter, value);
    }
    public string SelectedStatusFilter
    {
        get => _selectedStatusFilter;
        set => SetFilter(ref _selectedStatusFilter, value);
    }
    public string SelectedPingFilter
    {
        get => _selectedPingFilter;
        set => SetFilter(ref _selectedPingFilter, value);
    }
    public string SelectedCapacityFilter
    {
        get => _selectedCapacityFilter;
        set => SetFilter(ref _selectedCapacityFilter, value);
    }
    public string SelectedScopeFilter
    {
        get => _selectedScopeFilter;
        set => SetFilter(ref _selectedScopeFilter, value);
    }
    public string SelectedServerSort
    {
        get => _selectedServerSort;
        set => SetFilter(ref _selectedServerSort, value);
    }
    /// <summary>
    /// The private setter re-raises CanRefreshPreferences and the command's CanExecute, so the
    /// refresh button follows the loading state.
    /// </summary>
    public bool IsPreferencesLoading
    {
        get => _isPreferencesLoading;
        private set
        {
            if (!SetProperty(ref _isPreferencesLoading, value)) return;
            OnPropertyChanged(nameof(CanRefreshPreferences));
            RefreshPreferencesCommand.RaiseCanExecuteChanged();
        }
    }
    /// <summary>
    /// A non-empty code marks a failed preference load. Clearing it on a new attempt hides the
    /// error.
    /// </summary>
    public string PreferenceErrorCode
    {
        get => _preferenceErrorCode;
        private set { if (SetProperty(ref _preferenceErrorCode, value)) OnPropertyChanged(nameof(HasPreferenceError)); }
    }
    public string PreferenceStatusMessage
    {
        get => _preferenceStatusMessage;
        private set => SetProperty(ref _preferenceStatusMessage, value);
    }
    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public void ApplySnapshot(LauncherCompositionSnapshot? snapshot)
    {
        // A live release refresh is dropped when no snapshot is supplied or the account generation
        // moved on. Downloads from another sign-in are never carried over.
        if (snapshot is null || _auth?.CaptureAccount().Generation != _lastLiveReleaseRefresh?.AccountGeneration)
            _lastLiveReleaseRefresh = null;
        // An authenticated snapshot fetched before the live refresh was requested keeps the newer
        // live downloads. Example: snapshot fetched at t=10, live requested at t=15, so the live
        // downloads win. A snapshot fetched at t=20 discards the live refresh instead.
        if (snapshot?.Authenticated == true && _lastLiveReleaseRefresh is { } live &&
            snapshot.FetchedAt < live.RequestedAt)
            snapshot = snapshot with { Downloads = live.Downloads };
        else if (snapshot?.Authenticated == true) _lastLiveReleaseRefresh = null;
        // The release policy sees the same download list that this snapshot will expose.
        if (snapshot?.Authenticated == true && _library is IGameReleasePolicy releasePolicy)
            releasePolicy.ApplyReleaseCatalog(snapshot.Downloads);
        _snapshot = snapshot;
        // The generation is recorded only for authenticated snapshots. SessionChanged compares
        // against it before trusting cached playtime.
        _snapshotAccountGeneration = snapshot?.Authenticated == true ? _auth?.CaptureAccount().Generation : null;
        // A fresh snapshot clears any sync warning. If ApplySynchronizationResult is called after
        // this, its state shows again.
        _catalogSyncState = null;
        OnPropertyChanged(nameof(HasCatalogSyncMessage));
        OnPropertyChanged(nameof(CatalogSyncMessage));
        // The player name comes from the authenticated username only when GamePlayerNamePolicy
        // accepts it. Otherwise it is empty and servers get no account name.
        _dayZPlayerName = snapshot?.Authenticated == true &&
                          GamePlayerNamePolicy.TryNormalize(
                              snapshot.User?.Username,
                              out string normalized,
                              out _) ? normalized : string.Empty;
        foreach (GameServerItemViewModel server in Servers)
            server.ApplyAccountPlayerName(_dayZPlayerName);
        // Managed gallery items depend on the snapshot's games and install counts, so they are
        // rebuilt before the main lists.
        RebuildManagedCatalog();
        Rebuild();
        // Once signed in, every ready local installation is reported through the completion
        // callback. A registry failure just skips this reporting.
        if (snapshot?.Authenticated == true && _installationCompleted is not null)
        {
            try
            {
                foreach (GameInstallationInspection installation in _library.InspectAll().Where(item => item.IsReady))
                    ReportInstallation(installation);
            }
            catch (GameLibraryException) { }
        }
        // The three refreshes run without waiting. Each cancels its own earlier run and ignores
        // results that arrive too late.
        _ = RefreshCatalogCommunityAsync();
        _ = RefreshPreferencesAsync();
        _ = RefreshManagedCatalogAsync();
    }

    private void ReleaseCatalogRefreshed(GameReleaseCatalogRefresh refresh)
    {
        // Applies a live download list only when still signed in with a snapshot and the same
        // account generation. A refresh requested earlier than the one already applied is ignored,
        // so events arriving out of order cannot roll downloads back.
        void Apply()
        {
            if (_disposed || _auth?.IsSignedIn != true || _snapshot is null ||
                _auth.CaptureAccount().Generation != refresh.AccountGeneration ||
                _lastLiveReleaseRefresh?.RequestedAt > refresh.RequestedAt) return;
            _lastLiveReleaseRefresh = refresh;
            _snapshot = _snapshot with { Downloads = refresh.Downloads };
            Rebuild();
        }
        // Notifications can come from any thread. Off-thread ones are posted to the view
        // dispatcher and dropped once shutdown has started.
        if (_viewDispatcher.CheckAccess()) Apply(); else if (!_viewDispatcher.HasShutdownStarted) _viewDispatcher.BeginInvoke(Apply);
    }

    public void ApplySynchronizationResult(LauncherCompositionResult result)
    {
        // The sync outcome is kept even when a snapshot accompanies it. A following ApplySnapshot
        // clears it again.
        _catalogSyncState = result.State;
        OnPropertyChanged(nameof(HasCatalogSyncMessage));
        OnPropertyChanged(nameof(CatalogSyncMessage));
        // With no snapshot, the sync message becomes the status line and the managed catalog is
        // retried on its own, since it does not depend on the composition snapshot.
        if (result.Snapshot is null)
        {
            StatusMessage = CatalogSyncMessage;
            _ = RefreshManagedCatalogAsync();
        }
    }

    public void RequestDeepLink(LauncherDeepLink deepLink)
    {
        ArgumentNullException.ThrowIfNull(deepLink);
        // The request is stored before resolving, so a link that arrives before the catalog is
        // retried after each later Rebuild.
        _requestedDeepLink = deepLink;
        ResolveRequestedDeepLink();
    }

    public void ReportInvalidDeepLink(string errorCode)
    {
        _requestedDeepLink = null;
        ClearDeepLinkTargets();
        StatusMessage = _localizer["GameDeepLinkInvalid"];
    }

    /// <summary>
    /// The action is validated first. SingleOrDefault throws if two servers share the id. A server
    /// that is missing or belongs to a different game than the invite only gets a not-found status.
    /// Otherwise only this server is marked as the deep-link target and launched.
    /// </summary>
    public async Task LaunchManagedInviteAsync(ManagedGameServerInviteAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        action.Validate();
        GameServerItemViewModel? server = Servers.SingleOrDefault(server => server.ServerId == action.ServerId);
        if (server is null || !string.Equals(server.GameSlug, action.GameId, StringComparison.Ordinal))
        {
            StatusMessage = _localizer["GameDeepLinkServerNotFound"];
            return;
        }
        ClearDeepLinkTargets();
        server.IsDeepLinkTarget = true;
        await server.LaunchFromInviteAsync();
    }

    /// <summary>
    /// Busy items keep their own state and their errors are left in place. Store cards and servers
    /// always refresh, and running state is re-queried afterwards.
    /// </summary>
    internal void RefreshLaunchState()
    {
        foreach (GameCenterGameItemViewModel item in Games)
            if (!item.IsBusy) item.RefreshInstallation(clearOperationError: false);
        foreach (GameCatalogCardViewModel item in CatalogGames) item.RefreshInstallation();
        foreach (GameServerItemViewModel server in Servers)
            server.RefreshState();
        RefreshLibraryPresentation(explicitChange: false);
        _ = RefreshRunningGamesAsync();
    }

    private void Rebuild()
    {
        // Replacing view models would disrupt a download, pause, launch or mod operation in
        // progress, or a library interaction. The rebuild is recorded as pending instead, and
        // ApplyPendingRebuild or SetLibraryInteraction(false) replays it.
        if (_libraryInteractionActive || Games.Any(game => game.IsBusy || game.IsPaused) ||
            Servers.Any(server => server.IsLaunchBusy || server.ModManager is { } mod && (mod.HasActiveOperation || mod.IsBusy || mod.IsPaused)))
        {
            _rebuildPending = true;
            return;
        }
        _rebuildPending = false;
        // Errors on existing games are remembered by slug, so a game item recreated below gets its
        // error back.
        Dictionary<string, string> gameErrors = Games
            .Where(game => game.HasError)
            .ToDictionary(game => game.Slug, game => game.ErrorCode, StringComparer.Ordinal);
        Dictionary<string, GameCenterGameItemViewModel> existingGames = Games.ToDictionary(
            game => game.Slug, StringComparer.Ordinal);
        Dictionary<string, GameCatalogCardViewModel> existingCatalogGames = CatalogGames.ToDictionary(
            game => game.Slug, StringComparer.Ordinal);
        List<GameCenterGameItemViewModel> nextGames = [];
        List<GameCatalogCardViewModel> nextCatalogGames = [];
        // Servers, unlike games and cards, are rebuilt from scratch every time. Old ones are
        // unhooked from readiness events and disposed first.
        foreach (GameServerItemViewModel server in Servers)
        {
            if (server.ModManager is { } mod) mod.ReadinessChanged -= PendingOperationStateChanged;
            server.Dispose();
        }
        Servers.Clear();

        Dictionary<string, LauncherGameSummary> catalog = (_snapshot?.Games ?? [])
            .ToDictionary(game => game.Slug, StringComparer.Ordinal);
        string? inspectionError = null;
        IReadOnlyList<GameInstallationInspection> nextInstallations;
        try
        {
            // A registry failure leaves an empty installation list and keeps the error code. The
            // status line reports it at the end.
            nextInstallations = _library.InspectAll();
        }
        catch (GameLibraryException exception)
        {
            nextInstallations = Array.Empty<GameInstallationInspection>();
            inspectionError = exception.Code;
        }
        // Default visible set: every catalog slug, every slug with a base-installation download
        // and every published managed game slug. Duplicates are removed below.
        IEnumerable<string> completedDownloadSlugs = catalog.Keys
            .Concat((_snapshot?.Downloads ?? [])
                .Where(download => download.ArtifactKind == LauncherDownloadArtifactKind.BaseInstallation && download.GameSlug is not null)
                .Select(download => download.GameSlug!))
            .Concat(_managedCatalogModels.Where(IsPublishedGameCenterApplication).Select(application => application.Slug));
        // The default set applies only when the library is neither explicit nor remote. Otherwise
        // the membership set decides.
        IEnumerable<string> visibleSlugs = !_usesExplicitLibrary && !_hasRemoteLibrary ? completedDownloadSlugs : _libraryGameSlugs;
        // Installed games are added to the library unless membership is remote. Example: remote
        // membership {a} with b installed shows only a, while local membership {a} with b
        // installed shows a and b.
        IReadOnlyList<GameInstallationInspection> visibleInstallations = _hasRemoteLibrary
            ? Array.Empty<GameInstallationInspection>() : nextInstallations;
        var desiredSlugs = visibleSlugs
            .Concat(visibleInstallations.Where(item => item.Record is not null).Select(item => item.Record!.GameSlug))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(slug => slug, StringComparer.Ordinal)
            .ToArray();
        // Only published game-center games are kept, keyed by slug, so each catalog or library
        // slug can find its managed entry.
        Dictionary<string, LauncherManagedApplication> managedByGame = _managedCatalogModels
            .Where(IsPublishedGameCenterApplication)
            .ToDictionary(application => application.Slug, StringComparer.Ordinal);
        HashSet<string> catalogSlugs = new(StringComparer.Ordinal);
        // Cards are built in localized name order, Persian name or English name falling back to
        // Persian. The final order is set by GameCatalogOrdering when reconciling.
        foreach (LauncherGameSummary game in catalog.Values.OrderBy(
                     game => _localizer.IsPersian ? game.NameFa : game.NameEn ?? game.NameFa,
                     StringComparer.CurrentCultureIgnoreCase))
        {
            catalogSlugs.Add(game.Slug);
            managedByGame.TryGetValue(game.Slug, out var managed);
            // An existing card is reused when its definition still matches. Only its online
            // players and installation state refresh, which keeps its UI state across rebuilds.
            if (existingCatalogGames.TryGetValue(game.Slug, out GameCatalogCardViewModel? existing) &&
                existing.MatchesDefinition(game, LatestDownloadFor(game.Slug), managed, IsGameInLibrary(game.Slug), IsSignedIn))
            {
                existing.ApplyOnlinePlayers(game.OnlinePlayers, game.OnlinePlayersComplete);
                existing.RefreshInstallation();
                nextCatalogGames.Add(existing);
            }
            else
            {
                // A new card gets the cached community summary and this user's playtime straight
                // away, since those are not part of its definition.
                var card = new GameCatalogCardViewModel(_localizer, _library, game,
                    LatestDownloadFor(game.Slug), managed, _allowOperatorTrustedZip,
                    IsGameInLibrary(game.Slug), ToggleLibraryMembership, ExecuteCatalogPrimaryAction,
                    OpenCatalogGameCommunity, IsSignedIn);
                if (_catalogCommunity.TryGetValue(game.Slug, out LauncherGameCommunitySnapshot? community))
                    card.ApplyCommunity(community);
                card.ApplyPlaytime(PlaytimeFor(card.Slug));
                nextCatalogGames.Add(card);
            }
        }
        // IsPublishedGameCenterApplication requires a snapshot game with the same slug whenever a
        // snapshot exists. This loop therefore only adds cards while no snapshot has arrived.
        foreach (LauncherManagedApplication application in managedByGame.Values
                     .Where(candidate => !catalogSlugs.Contains(candidate.Slug))
                     .OrderBy(game => _localizer.IsPersian ? game.NameFa : game.NameEn ?? game.NameFa,
                         StringComparer.CurrentCultureIgnoreCase))
        {
            // Placeholder summary for a managed-only game: id 0, the managed names, no online
            // players and zero installs, so it sorts after games with installs.
            var catalogEntry = new LauncherGameSummary(
                0, application.Slug, application.NameFa, application.NameEn,
                null, null, null, null, null, 0, null, false);
            if (existingCatalogGames.TryGetValue(catalogEntry.Slug, out GameCatalogCardViewModel? existing) &&
                existing.MatchesDefinition(
                    catalogEntry,
                    LatestDownloadFor(catalogEntry.Slug),
                    application,
                    IsGameInLibrary(catalogEntry.Slug),
                    IsSignedIn))
            {
                existing.ApplyOnlinePlayers(catalogEntry.OnlinePlayers, catalogEntry.OnlinePlayersComplete);
                existing.RefreshInstallation();
                nextCatalogGames.Add(existing);
            }
            else
            {
                var card = new GameCatalogCardViewModel(_localizer, _library, catalogEntry,
                    LatestDownloadFor(catalogEntry.Slug), application, _allowOperatorTrustedZip,
                    IsGameInLibrary(catalogEntry.Slug), ToggleLibraryMembership, ExecuteCatalogPrimaryAction,
                    OpenCatalogGameCommunity, IsSignedIn);
                if (_catalogCommunity.TryGetValue(catalogEntry.Slug, out LauncherGameCommunitySnapshot? community))
                    card.ApplyCommunity(community);
                card.ApplyPlaytime(PlaytimeFor(card.Slug));
                nextCatalogGames.Add(card);
            }
        }
        // Ordered by GameCatalogOrdering using the snapshot install counts, where a missing game
        // counts 0. It is then applied in place so reused card instances keep their position
        // state.
        Reconcile(CatalogGames, GameCatalogOrdering.Order(nextCatalogGames, static card => card.Slug, card =>
            catalog.GetValueOrDefault(card.Slug)?.InstallCount ?? 0).ToArray());

        foreach (string slug in desiredSlugs)
        {
            LauncherGameSummary? apiGame = catalog.GetValueOrDefault(slug);
            LauncherManagedApplication? managedApplication = managedByGame.GetValueOrDefault(slug);
            LauncherDownloadSummary? download = LatestDownloadFor(slug);
            // Library items follow the same reuse rule as cards, but they also compare the latest
            // add-on and keep any operation error on refresh.
            if (existingGames.TryGetValue(slug, out GameCenterGameItemViewModel? existing) &&
                existing.MatchesDefinition(apiGame, download, LatestAddonFor(slug), managedApplication))
            {
                existing.ApplyOnlinePlayers(apiGame?.OnlinePlayers, apiGame?.OnlinePlayersComplete ?? false);
                existing.RefreshInstallation(clearOperationError: false);
                nextGames.Add(existing);
                continue;
            }
            var item = new GameCenterGameItemViewModel(_localizer, _library, this, slug, apiGame, download,
                LatestAddonFor(slug), managedApplication, _playtimeObserver);
            if (gameErrors.TryGetValue(slug, out string? errorCode))
                item.RestoreOperationError(errorCode);
            nextGames.Add(item);
        }
        // Every previous item not carried forward is disposed. This includes items replaced
        // because their definition changed.
        foreach (GameCenterGameItemViewModel stale in existingGames.Values.Where(game => !nextGames.Contains(game)))
            stale.Dispose();
        Reconcile(Games, nextGames);
        // Safe to run here without deferral: Rebuild already returned early while library
        // interaction was active.
        RefreshLibraryPresentation();

        // This loop only runs with a snapshot, which is why the null-forgiving FetchedAt below
        // holds. CatalogPosition records each server's index in snapshot order for HomeServers.
        foreach (LauncherGameServerSummary apiServer in _snapshot?.GameServers ?? [])
        {
            LauncherGameSummary? game = catalog.GetValueOrDefault(apiServer.GameSlug);
            Guid id = Guid.Parse(apiServer.Id);
            _preferences.TryGetValue(id, out LauncherGameServerPreference? preference);
            Servers.Add(new GameServerItemViewModel(_localizer, _library, apiServer, game, _dayZPlayerName,
                null, preference, IsSignedIn, UpdatePreferenceAsync, MarkRecentAsync, RefreshServerView,
                _dayZModManager, _snapshot?.Downloads ?? Array.Empty<LauncherDownloadSummary>(),
                _playtimeObserver, _snapshot!.FetchedAt, _clock, IsGameRunning) { CatalogPosition = Servers.Count });
            // Readiness changes on a mod manager can end an operation that blocked a rebuild, so
            // they trigger ApplyPendingRebuild.
            if (Servers[^1].ModManager is { } mod) mod.ReadinessChanged += PendingOperationStateChanged;
        }
        // Filter options are regenerated from the new servers. Selected filter values are kept
        // even if their option has disappeared.
        BuildFilterOptions();
        RefreshServerView();
        OnPropertyChanged(nameof(HomeServers));
        // Status precedence: registry error, then sync warning, then waiting for the catalog, then
        // ready.
        StatusMessage = inspectionError is not null
            ? _localizer["GameLibraryRegistryError"]
            : HasCatalogSyncMessage ? CatalogSyncMessage : _snapshot is null
            ? _localizer["GameCenterWaitingForCatalog"]
            : _localizer["GameCenterCatalogReady"];
        // Deep-link targets were held by view models that may have just been replaced, so
        // resolution runs again against the new items.
        if (_requestedDeepLink is not null) ResolveRequestedDeepLink();
        OnPropertyChanged(nameof(HasGames));
        OnPropertyChanged(nameof(HasCatalogGames));
        OnPropertyChanged(nameof(ShowManagedCatalogSection));
        OnPropertyChanged(nameof(ShowManagedCatalogBrowse));
        OnPropertyChanged(nameof(ShowManagedCatalogCards));
        OnPropertyChanged(nameof(HasVisibleCatalogGames));
        OnPropertyChanged(nameof(CatalogCountLabel));
        OnPropertyChanged(nameof(HasSingleGame));
        OnPropertyChanged(nameof(HasServers));
        // Refresh Home liveness immediately rather than waiting for the next dispatcher tick.
        _ = RefreshRunningGamesAsync();
    }

    private void PendingOperationStateChanged(object? sender, EventArgs args) => ApplyPendingRebuild();

    /// <summary>
    /// No-op unless a rebuild was deferred. Calls from other threads are posted to the view
    /// dispatcher first, because Rebuild touches UI collections.
    /// </summary>
    internal void ApplyPendingRebuild()
    {
        if (_disposed || !_rebuildPending) return;
        if (!_viewDispatcher.CheckAccess())
        {
            _viewDispatcher.BeginInvoke(ApplyPendingRebuild);
            return;
        }
        Rebuild();
    }

    /// <summary>
    /// Picks the highest base-installation version for the slug, or null when there is none. A
    /// candidate replaces the current pick only when the comparer returns greater than zero, so
    /// equal versions keep the earlier entry.
    /// </summary>
    private LauncherDownloadSummary? LatestDownloadFor(string slug) => (_snapshot?.Downloads ?? [])
        .Where(download => download.ArtifactKind == LauncherDownloadArtifactKind.BaseInstallation &&
                           string.Equals(download.GameSlug, slug, StringComparison.Ordinal))
        .Aggregate((LauncherDownloadSummary?)null, (latest, candidate) => (
            latest == null ||
            SemanticVersionComparer.Compare(candidate.Version, latest.Version) > 0
                ? candidate : latest));

    /// <summary>
    /// The same selection over add-on downloads.
    /// </summary>
    private LauncherDownloadSummary? LatestAddonFor(string slug) => (_snapshot?.Downloads ?? [])
        .Where(download => download.ArtifactKind == LauncherDownloadArtifactKind.GameAddon &&
                           string.Equals(download.GameSlug, slug, StringComparison.Ordinal))
        .Aggregate((LauncherDownloadSummary?)null, (latest, candidate) => (
            latest == null ||
            SemanticVersionComparer.Compare(candidate.Version, latest.Version) > 0
                ? candidate : latest));

    private bool FilterCatalogGame(object? value)
    {
        if (value is not GameCatalogCardViewModel game) return false;
        // An empty or whitespace query shows every card. Otherwise the card's SearchText must
        // contain the query, ignoring case under the current culture.
        string query = CatalogSearchText.Trim();
        return query.Length == 0 || game.SearchText.Contains(query, StringComparison.CurrentCultureIgnoreCase);
    }

    private async Task RefreshCatalogCommunityAsync()
    {
        // Nothing to fetch without a community API or cards. Any earlier run keeps its own token
        // in that case.
        if (_gameCommunityApi is null || _disposed || CatalogGames.Count == 0) return;
        CancellationTokenSource current = new();
        // The new source is installed before cancelling the old one. The old run's results then
        // fail the current-source check even if they finish.
        CancellationTokenSource? previous = Interlocked.Exchange(ref _catalogCommunityRefreshCancellation, current);
        previous?.Cancel();
        previous?.Dispose();
        // Works on a copy, so reconciling CatalogGames during the awaits cannot break the
        // enumeration.
        GameCatalogCardViewModel[] cards = CatalogGames.ToArray();
        // At most four slug requests are in flight at once. The semaphore is disposed after all of
        // them finish.
        using var concurrency = new SemaphoreSlim(4, 4);
        try
        {
            await Task.WhenAll(cards.Select(async card =>
            {
                await concurrency.WaitAsync(current.Token);
                try
                {
                    // Signed-in users get the member view through an authorized call. Everyone
                    // else gets the public view.
                    LauncherGameCommunitySnapshot snapshot = _auth?.IsSignedIn == true
                        ? await _auth.ExecuteAuthorizedAsync(
                            (accessToken, token) => _gameCommunityApi.GetMemberAsync(card.Slug, accessToken, token),
                            current.Token)
                        : await _gameCommunityApi.GetPublicAsync(card.Slug, current.Token);
                    // A result is discarded once a newer run has replaced this source or it was
                    // cancelled. Stale summaries never overwrite fresh ones.
                    if (!ReferenceEquals(_catalogCommunityRefreshCancellation, current) || current.IsCancellationRequested) return;
                    // The card is looked up again by slug because a rebuild may have replaced the
                    // instance captured in the copy.
                    _catalogCommunity[card.Slug] = snapshot;
                    CatalogGames.FirstOrDefault(item => string.Equals(item.Slug, card.Slug, StringComparison.Ordinal))
                        ?.ApplyCommunity(snapshot);
                }
                catch (LauncherApiException)
                {
                    // An API failure marks only that card as unavailable. The other slugs keep
                    // going.
                    CatalogGames.FirstOrDefault(item => string.Equals(item.Slug, card.Slug, StringComparison.Ordinal))
                        ?.MarkCommunityUnavailable();
                }
                finally { concurrency.Release(); }
            }).ToArray()).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (current.IsCancellationRequested) { }
    }

    /// <summary>
    /// A language change relabels every item and option and recomputes the status line. It
    /// re-resolves a pending deep link and rebuilds the managed gallery with localized items.
    /// </summary>
    private void LocalizationChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        BuildLibraryPresentationOptions();
        foreach (GameCatalogCardViewModel game in CatalogGames) game.RefreshLocalization();
        foreach (GameCenterGameItemViewModel game in Games) game.RefreshLocalization();
        foreach (GameServerItemViewModel server in Servers) server.RefreshLocalization();
        BuildFilterOptions();
        RefreshLibraryPresentation();
        RefreshServerView();
        StatusMessage = HasCatalogSyncMessage ? CatalogSyncMessage : _snapshot is null
            ? _localizer["GameCenterWaitingForCatalog"]
            : _localizer["GameCenterCatalogReady"];
        if (_requestedDeepLink is not null) ResolveRequestedDeepLink();
        OnPropertyChanged(nameof(ManagedCatalogTitle));
        OnPropertyChanged(nameof(ManagedCatalogSubtitle));
        OnPropertyChanged(nameof(ManagedCatalogRefreshLabel));
        OnPropertyChanged(nameof(ManagedCatalogEmptyLabel));
        OnPropertyChanged(nameof(CatalogStoreTitle));
        OnPropertyChanged(nameof(CatalogStoreSubtitle));
        OnPropertyChanged(nameof(CatalogSearchPlaceholder));
        OnPropertyChanged(nameof(CatalogCountLabel));
        OnPropertyChanged(nameof(CatalogEmptySearchLabel));
        OnPropertyChanged(nameof(CatalogSyncMessage));
        OnPropertyChanged(nameof(SignInLabel));
        OnPropertyChanged(nameof(SignInHint));
        CatalogGameView.Refresh();
        RebuildManagedCatalog();
    }

    /// <summary>
    /// Fetches page 1 of the managed catalog with a 45-second limit. A newer call supersedes an
    /// earlier one, and ClearPrivateState or Dispose cancels it.
    /// </summary>
    private async Task RefreshManagedCatalogAsync()
    {
        if (_managedApplicationCatalogApi is null || _disposed) return;
        CancellationTokenSource cancellation = new();
        cancellation.CancelAfter(TimeSpan.FromSeconds(45));
        // Same swap-then-cancel pattern as the community refresh. The previous run fails its
        // current-source checks from here on.
        CancellationTokenSource? previous = Interlocked.Exchange(ref _managedCatalogRefreshCancellation, cancellation);
        previous?.Cancel();
        previous?.Dispose();
        // The error is cleared and the loading flag set before awaiting, so the UI shows loading
        // rather than the previous error.
        ManagedCatalogError = string.Empty;
        IsManagedCatalogLoading = true;
        try
        {
            // ManagedApplications is a UI-thread collection, so the continuations stay on the dispatcher.
            LauncherManagedApplicationCatalogPage catalog = _auth?.IsSignedIn == true
                ? await _auth.ExecuteAuthorizedAsync(
                        (accessToken, token) => _managedApplicationCatalogApi.GetMemberPageAsync(1, accessToken, token),
                        cancellation.Token)
                    .WaitAsync(cancellation.Token)
                : await _managedApplicationCatalogApi.GetPublicPageAsync(1, cancellation.Token)
                    .WaitAsync(cancellation.Token);
            // Results from a superseded or cancelled run are dropped before touching any shared
            // state.
            if (!ReferenceEquals(_managedCatalogRefreshCancellation, cancellation) || cancellation.IsCancellationRequested) return;
            _managedCatalogModels = catalog.Applications;
            RebuildManagedCatalog();
            // Rebuild runs because library and store lists include published managed games.
            Rebuild();
            // Card assets load one at a time over a copy. A later rebuild of the gallery does not
            // disturb this loop.
            foreach (ManagedApplicationGalleryViewModel item in ManagedApplications.ToArray())
                await item.LoadCardAssetsAsync(cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Cancellation here means either the 45-second timeout or a newer run. The timeout
            // message is shown only when this run is still current and the object is not disposed.
            if (ReferenceEquals(_managedCatalogRefreshCancellation, cancellation) && !_disposed)
                ManagedCatalogError = _localizer.IsPersian
                    ? "دریافت فهرست بازی‌ها بیش از حد طول کشید. دوباره تلاش کنید."
                    : "The game catalog took too long to respond. Please try again.";
        }
        catch (Exception)
        {
            // Refresh remains available without ever exposing transport/TLS internals to players.
            if (ReferenceEquals(_managedCatalogRefreshCancellation, cancellation))
                ManagedCatalogError = _localizer.IsPersian
                    ? "فهرست بازی‌ها دریافت نشد. اتصال را بررسی و دوباره تلاش کنید."
                    : "The games catalog could not be loaded. Check your connection and try again.";
        }
        finally
        {
            // Only the current run clears loading. A newer run has already set it, and
            // ClearPrivateState sets it false itself.
            if (ReferenceEquals(_managedCatalogRefreshCancellation, cancellation))
                IsManagedCatalogLoading = false;
        }
    }

    internal Task RefreshManagedCatalogForTestsAsync() => RefreshManagedCatalogAsync();

    /// <summary>
    /// Drops account-specific catalog data, meaning managed entries, the selection and community
    /// summaries, after cancelling their in-flight refreshes. It then rebuilds the lists without
    /// them.
    /// </summary>
    public void ClearPrivateState()
    {
        CancellationTokenSource? managed = Interlocked.Exchange(ref _managedCatalogRefreshCancellation, null);
        managed?.Cancel();
        managed?.Dispose();
        _managedCatalogModels = Array.Empty<LauncherManagedApplication>();
        SelectedManagedApplication = null;
        ManagedApplications.Clear();
        ManagedCatalogError = string.Empty;
        IsManagedCatalogLoading = false;
        CancellationTokenSource? community = Interlocked.Exchange(ref _catalogCommunityRefreshCancellation, null);
        community?.Cancel();
        community?.Dispose();
        _catalogCommunity.Clear();
        Rebuild();
        OnPropertyChanged(nameof(HasManagedApplications));
        OnPropertyChanged(nameof(ShowManagedCatalogSection));
        OnPropertyChanged(nameof(ShowManagedCatalogCards));
        OnPropertyChanged(nameof(IsManagedCatalogEmpty));
    }

    private void RebuildManagedCatalog()
    {
        // The selection is remembered by application id, because every gallery item is recreated
        // below.
        Guid? selectedApplicationId = SelectedManagedApplication?.ApplicationId;
        var installCounts = (_snapshot?.Games ?? []).ToDictionary(
            static game => game.Slug,
            static game => game.InstallCount,
            StringComparer.Ordinal);
        ManagedApplications.Clear();
        // Published games are ordered the same way as store cards, by GameCatalogOrdering with
        // snapshot install counts.
        foreach (LauncherManagedApplication application in GameCatalogOrdering.Order(
                     _managedCatalogModels.Where(IsPublishedGameCenterApplication),
                     static item => item.Slug,
                     application => installCounts.GetValueOrDefault(application.Slug)))
        {
            ManagedApplications.Add(new ManagedApplicationGalleryViewModel(application, _localizer.IsPersian,
                _managedApplicationMediaAssets, _openManagedRoutes, _auth, _gameCommunityApi,
                IsApplicationInLibrary(application), () => ToggleLibraryMembership(application)));
        }
        // The new item with the same id becomes the selection. If it is gone the selection clears,
        // which also hides the section when store cards exist.
        SelectedManagedApplication = selectedApplicationId is { } id
            ? ManagedApplications.FirstOrDefault(item => item.ApplicationId == id)
            : null;
        OnPropertyChanged(nameof(HasManagedApplications));
        OnPropertyChanged(nameof(ShowManagedCatalogSection));
        OnPropertyChanged(nameof(ShowManagedCatalogCards));
        OnPropertyChanged(nameof(IsManagedCatalogEmpty));
    }

    /// <summary>
    /// Published means type "game" with the game-center catalog identity flag. Once a snapshot
    /// exists, the snapshot must also list the same slug.
    /// </summary>
    private bool IsPublishedGameCenterApplication(LauncherManagedApplication application)
        => application.Type == "game" && application.ProductSurfaces?.GameCenter.CatalogIdentity == true &&
           (_snapshot is null || _snapshot.Games.Any(game =>
               string.Equals(game.Slug, application.Slug, StringComparison.Ordinal)));
    private bool IsApplicationInLibrary(LauncherManagedApplication application)
        => application.Type == "game" && IsGameInLibrary(application.Slug);
    /// <summary>
    /// Membership counts first. With a remote library only membership counts. Otherwise any
    /// inspected install other than NotInstalled also counts, and inspection errors read as not in
    /// library.
    /// </summary>
    private bool IsGameInLibrary(string slug)
    {
        if (_libraryGameSlugs.Contains(slug)) return true;
        if (_hasRemoteLibrary) return false;
        try { return _library.Inspect(slug).Health != GameInstallHealth.NotInstalled; }
        catch (GameLibraryException) { return false; }
    }
    private bool ToggleLibraryMembership(LauncherManagedApplication application)
    {
        // Non-game applications never join the library.
        if (application.Type != "game") return false;
        return ToggleLibraryMembership(application.Slug);
    }

    /// <summary>
    /// Returns true when the slug is or becomes part of the local library and false otherwise. A
    /// remote add also returns false because it is only requested here.
    /// </summary>
    private bool ToggleLibraryMembership(string slug)
    {
        if (!IsSafeGameSlug(slug)) return false;
        // A game already in the library is not removed. The library is opened instead.
        if (IsGameInLibrary(slug))
        {
            OpenLibraryRequested?.Invoke(this, EventArgs.Empty);
            return true;
        }
        if (LibraryMembershipChangeRequested is not null)
        {
            // Remote membership needs an account. Guests are sent to sign in and nothing is
            // requested.
            if (!IsSignedIn)
            {
                RequestSignIn();
                return false;
            }
            // Remembered so that ApplyRemoteLibraryMembership opens the library once the server
            // confirms the add.
            _pendingLibraryNavigationSlug = slug;
            LibraryMembershipChangeRequested(slug, true);
            return false;
        }
        bool hasInstallation;
        // Inspection errors count as no installation.
        try { hasInstallation = _library.Inspect(slug).Health != GameInstallHealth.NotInstalled; }
        catch (GameLibraryException) { hasInstallation = false; }
        bool removed = _libraryGameSlugs.Contains(slug);
        if (removed && hasInstallation) return true;
        if (removed) _libraryGameSlugs.Remove(slug);
        else _libraryGameSlugs.Add(slug);
        // The sorted membership is saved and the lists rebuilt. An add also shows a status line
        // and opens the library.
        _saveLibraryGameSlugs?.Invoke(_libraryGameSlugs.OrderBy(static value => value, StringComparer.Ordinal).ToArray());
        Rebuild();
        StatusMessage = _localizer[removed ? "GameRemovedFromLibrary" : "GameAddedToLibrary"];
        if (!removed) OpenLibraryRequested?.Invoke(this, EventArgs.Empty);
        return !removed;
    }

    /// <summary>
    /// Sign-in is required. A game not yet in the library is added first, and a remote add returns
    /// false and stops here until the server confirms. A busy game opens the downloads page.
    /// Otherwise the game's primary command runs if it can execute.
    /// </summary>
    private bool ExecuteCatalogPrimaryAction(string slug)
    {
        if (!IsSignedIn)
        {
            RequestSignIn();
            return false;
        }
        if (!IsGameInLibrary(slug) && !ToggleLibraryMembership(slug)) return false;
        GameCenterGameItemViewModel? game = Games.FirstOrDefault(item =>
            string.Equals(item.Slug, slug, StringComparison.Ordinal));
        if (game?.IsBusy == true)
        {
            RequestOpenDownloads();
            return true;
        }
        if (game is null || !game.PrimaryCommand.CanExecute(null)) return false;
        game.PrimaryCommand.Execute(null);
        return true;
    }

    internal bool OpenBrowserGame(string slug)
    {
        // Browser play needs a signed-in, authenticated snapshot whose user has completed the
        // profile. Otherwise the user is sent to sign in.
        if (!CanPlayBrowserGame)
        {
            RequestSignIn();
            return false;
        }
        LauncherGameSummary? catalogGame = _snapshot?.Games.FirstOrDefault(item => item.Slug == slug);
        // The catalog's browser play path must pass LauncherBrowserGamePolicy for this slug before
        // anything is opened.
        if (!LauncherBrowserGamePolicy.IsAllowedPath(slug, catalogGame?.BrowserPlayPath)) return false;
        // Without an opener the result is false. Listed opener exceptions also become false rather
        // than propagating.
        try { return _openBrowserGame?.Invoke(slug) == true; }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IOException)
        { return false; }
    }

    internal bool CanPlayBrowserGame => IsSignedIn && _snapshot is { Authenticated: true } snapshot &&
        snapshot.User is { } user && !user.RequiresProfileCompletion;

    /// <summary>
    /// The sign-in hint is shown as status before the callback runs, so the reason stays visible.
    /// </summary>
    private void RequestSignIn()
    {
        StatusMessage = SignInHint;
        _requestSignIn?.Invoke();
    }
    /// <summary>
    /// An in-launcher gallery page for the slug is preferred. Otherwise the browser opener is tried
    /// and reported, and with no opener a message says the summary already sits on the card.
    /// </summary>
    private void OpenCatalogGameCommunity(string slug)
    {
        ManagedApplicationGalleryViewModel? nativePage = ManagedApplications.FirstOrDefault(item =>
            string.Equals(item.Slug, slug, StringComparison.Ordinal));
        if (nativePage is not null)
        {
            SelectedManagedApplication = nativePage;
            return;
        }
        if (_openGameCommunity is not null)
        {
            bool opened = _openGameCommunity(slug);
            StatusMessage = opened
                ? _localizer.IsPersian
                    ? "صفحهٔ بازی برای دیدن یا ثبت نظر در مرورگر باز شد."
                    : "The game page was opened in your browser for ratings and reviews."
                : _localizer.IsPersian
                    ? "مرورگر صفحهٔ بازی را باز نکرد؛ دوباره تلاش کنید."
                    : "The browser did not open the game page. Try again.";
        }
        else StatusMessage = _localizer.IsPersian ? "خلاصهٔ نظرها روی همین کارت همگام شده است." : "The reviews summary is synchronized on this card.";
    }
    /// <summary>
    /// Accepts 2 to 100 characters of lowercase ASCII letters, digits and hyphens, where the first
    /// character must be a letter or digit. Examples: "a1" passes, "x" is too short, "-ab" starts
    /// with a hyphen, "Ab" has an uppercase letter.
    /// </summary>
    private static bool IsSafeGameSlug(string? value) =>
        value is { Length: >= 2 and <= 100 } &&
        value[0] is >= 'a' and <= 'z' or >= '0' and <= '9' &&
        value.All(character =>
            character is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');

    private void ResolveRequestedDeepLink()
    {
        // Old targets are cleared first, so at most one game or server is highlighted after each
        // resolution.
        ClearDeepLinkTargets();
        LauncherDeepLink? request = _requestedDeepLink;
        if (request is null) return;
        // Without a snapshot the request stays stored and the status says it is waiting. Rebuild
        // retries it.
        if (_snapshot is null)
        {
            StatusMessage = _localizer["GameDeepLinkWaiting"];
            return;
        }
        // Resolution works only against the slugs and server ids currently loaded, so a link to an
        // item not in the lists reports not found.
        GameCenterDeepLinkResolution? resolution = GameCenterDeepLinkResolver.Resolve(
            request,
            Games.Select(game => game.Slug),
            Servers.Select(server => server.Id));
        if (resolution is null)
        {
            StatusMessage = _localizer[request.Kind == LauncherDeepLinkKind.Game
                ? "GameDeepLinkGameNotFound"
                : "GameDeepLinkServerNotFound"];
            return;
        }
        if (resolution.GameSlug is not null)
        {
            // Single assumes the resolver only returns slugs and ids from the sequences it was
            // given.
            GameCenterGameItemViewModel game = Games.Single(game => game.Slug == resolution.GameSlug);
            game.IsDeepLinkTarget = true;
            StatusMessage = string.Format(CultureInfo.CurrentCulture, _localizer["GameDeepLinkGameReady"], game.DisplayName);
            return;
        }
        GameServerItemViewModel server = Servers.Single(server => server.Id == resolution.ServerId);
        server.IsDeepLinkTarget = true;
        StatusMessage = string.Format(CultureInfo.CurrentCulture, _localizer["GameDeepLinkServerReady"], server.Name);
    }

    private void ClearDeepLinkTargets()
    {
        foreach (GameCenterGameItemViewModel game in Games)
            game.IsDeepLinkTarget = false;
        foreach (GameServerItemViewModel server in Servers)
            server.IsDeepLinkTarget = false;
    }

    private async Task RefreshPreferencesAsync()
    {
        if (_disposed) return;
        // Each call cancels the previous one and owns a fresh token. Only the newest call may
        // update the shared state.
        _preferenceRefreshCancellation?.Cancel();
        _preferenceRefreshCancellation?.Dispose();
        _preferenceRefreshCancellation = new CancellationTokenSource();
        CancellationToken cancellationToken = _preferenceRefreshCancellation.Token;
        PreferenceErrorCode = string.Empty;
        // Without a signed-in user, the API, or a snapshot, cached preferences are cleared and
        // pushed to the cards. The auth message becomes the status.
        if (!IsSignedIn || _auth is null || _preferenceApi is null || _snapshot is null)
        {
            IsPreferencesLoading = false;
            _preferences.Clear();
            ApplyPreferencesToCards();
            PreferenceStatusMessage = PreferenceAuthMessage;
            return;
        }
        IsPreferencesLoading = true;
        PreferenceStatusMessage = _localizer["GameServerPreferencesLoading"];
        try
        {
            IReadOnlyList<LauncherGameServerPreference> preferences = await _auth.ExecuteAuthorizedAsync(
                (accessToken, token) => _preferenceApi.GetGameServerPreferencesAsync(accessToken, token),
                cancellationToken).ConfigureAwait(true);
            cancellationToken.ThrowIfCancellationRequested();
            // Preferences must all refer to servers in the current catalog. One unknown id rejects
            // the whole response as a mismatch.
            HashSet<Guid> catalogIds = Servers.Select(server => server.ServerId).ToHashSet();
            if (preferences.Any(preference => !catalogIds.Contains(preference.ServerId)))
                throw new LauncherApiException("game_server_preference_catalog_mismatch");
            // Cleared only after the response is validated, so a failed load keeps the previous
            // preferences on the cards.
            _preferences.Clear();
            foreach (LauncherGameServerPreference preference in preferences)
                _preferences.Add(preference.ServerId, preference);
            ApplyPreferencesToCards();
            PreferenceStatusMessage = _localizer["GameServerPreferencesReady"];
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (LauncherApiException exception)
        {
            // The server's own error code wins over the client-side code when present.
            PreferenceErrorCode = exception.ServerCode ?? exception.Code;
            PreferenceStatusMessage = _localizer["GameServerPreferencesFailed"];
        }
        catch
        {
            // Any other failure gets a fixed generic code, so the error flag is always set.
            PreferenceErrorCode = "game_server_preferences_failed";
            PreferenceStatusMessage = _localizer["GameServerPreferencesFailed"];
        }
        finally
        {
            // A cancelled call leaves the loading flag to the newer call that replaced it.
            if (!cancellationToken.IsCancellationRequested) IsPreferencesLoading = false;
        }
    }

    /// <summary>
    /// Called by server items. Unknown servers and missing sign-in throw, and a response for a
    /// different server is rejected before it is cached.
    /// </summary>
    private async Task<LauncherGameServerPreference> UpdatePreferenceAsync(
        Guid serverId,
        LauncherGameServerPreferenceChange change,
        CancellationToken cancellationToken)
    {
        EnsureKnownServer(serverId);
        if (_auth is null || _preferenceApi is null || !IsSignedIn)
            throw new LauncherApiException("auth_required");
        LauncherGameServerPreference saved = await _auth.ExecuteAuthorizedAsync(
            (accessToken, token) => _preferenceApi.UpdateGameServerPreferenceAsync(serverId, change, accessToken, token),
            cancellationToken).ConfigureAwait(true);
        if (saved.ServerId != serverId) throw new LauncherApiException("game_server_preference_response_mismatch");
        _preferences[serverId] = saved;
        return saved;
    }

    /// <summary>
    /// Returns null for guests instead of throwing. Otherwise the server-issued launch time is
    /// merged into the cached preference, or into an all-false preference when none existed.
    /// </summary>
    private async Task<DateTimeOffset?> MarkRecentAsync(Guid serverId, CancellationToken cancellationToken)
    {
        EnsureKnownServer(serverId);
        if (_auth is null || _preferenceApi is null || !IsSignedIn) return null;
        DateTimeOffset lastLaunchedAt = await _auth.ExecuteAuthorizedAsync(
            (accessToken, token) => _preferenceApi.MarkGameServerRecentAsync(serverId, accessToken, token),
            cancellationToken).ConfigureAwait(true);
        LauncherGameServerPreference current = _preferences.TryGetValue(serverId, out LauncherGameServerPreference? existing)
            ? existing
            : new LauncherGameServerPreference(serverId, false, false, false, null, null);
        _preferences[serverId] = current with { LastLaunchedAt = lastLaunchedAt };
        return lastLaunchedAt;
    }

    private void EnsureKnownServer(Guid serverId)
    {
        if (!Servers.Any(server => server.ServerId == serverId))
            throw new LauncherApiException("unknown_game_server_id");
    }

    /// <summary>
    /// Pushes cached preferences and sign-in state to every server card. It then re-raises every
    /// sign-in dependent property and command, because a session change reaches the UI through this
    /// method.
    /// </summary>
    private void ApplyPreferencesToCards()
    {
        foreach (GameServerItemViewModel server in Servers)
        {
            _preferences.TryGetValue(server.ServerId, out LauncherGameServerPreference? preference);
            server.ApplyPreference(preference, IsSignedIn);
        }
        RefreshServerView();
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(RequiresSignIn));
        SignInCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(PreferenceAuthMessage));
        OnPropertyChanged(nameof(CanRefreshPreferences));
        RefreshPreferencesCommand.RaiseCanExecuteChanged();
    }

    private void BuildFilterOptions()
    {
        // One option per game slug, labelled with the first server's game name and sorted by
        // label, after the fixed "all" entry.
        ReplaceOptions(GameFilterOptions, [new("all", _localizer["GameServerFilterAllGames"]), .. Servers
            .GroupBy(server => server.GameSlug, StringComparer.Ordinal)
            .Select(group => new GameServerFilterOption(group.Key, group.First().GameName))
            .OrderBy(option => option.Label, StringComparer.CurrentCultureIgnoreCase)]);
        // Regions are de-duplicated ignoring case, blank codes are skipped, and labels are
        // upper-cased. Filtering compares case-insensitively as well.
        ReplaceOptions(RegionFilterOptions, [new("all", _localizer["GameServerFilterAllRegions"]), .. Servers
            .Select(server => server.RegionCode)
            .Where(region => region.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(region => region, StringComparer.OrdinalIgnoreCase)
            .Select(region => new GameServerFilterOption(region, region.ToUpperInvariant()))]);
        // The remaining lists are fixed. Their values are the strings FilterServer and the server
        // comparer test for.
        ReplaceOptions(StatusFilterOptions, [
            new("all", _localizer["GameServerFilterAnyStatus"]),
            new GameServerFilterOption("online", _localizer["GameServerFilterOnline"]),
            new GameServerFilterOption("offline", _localizer["GameServerFilterOffline"]),
            new GameServerFilterOption("stale", _localizer["GameServerFilterStale"])]);
        ReplaceOptions(PingFilterOptions, [
            new("all", _localizer["GameServerFilterAnyPing"]),
            new GameServerFilterOption("50", _localizer["GameServerFilterPing50"]),
            new GameServerFilterOption("100", _localizer["GameServerFilterPing100"]),
            new GameServerFilterOption("200", _localizer["GameServerFilterPing200"])]);
        ReplaceOptions(CapacityFilterOptions, [
            new("all", _localizer["GameServerFilterAnyCapacity"]),
            new GameServerFilterOption("slots", _localizer["GameServerFilterHasSlots"]),
            new GameServerFilterOption("full", _localizer["GameServerFilterFull"]),
            new GameServerFilterOption("occupied", _localizer["GameServerFilterOccupied"]),
            new GameServerFilterOption("empty", _localizer["GameServerFilterEmpty"])]);
        ReplaceOptions(ScopeFilterOptions, [
            new("all", _localizer["GameServerFilterAll"]),
            new GameServerFilterOption("favorites", _localizer["GameServerFilterFavorites"]),
            new GameServerFilterOption("recent", _localizer["GameServerFilterRecent"])]);
        ReplaceOptions(SortOptions, [
            new("recommended", _localizer["GameServerSortRecommended"]),
            new GameServerFilterOption("ping", _localizer["GameServerSortPing"]),
            new GameServerFilterOption("players", _localizer["GameServerSortPlayers"]),
            new GameServerFilterOption("recent", _localizer["GameServerSortRecent"]),
            new GameServerFilterOption("name", _localizer["GameServerSortName"])]);
    }

    /// <summary>
    /// The target is cleared and refilled, so bound selectors see a reset followed by adds.
    /// </summary>
    private static void ReplaceOptions(ObservableCollection<GameServerFilterOption> target, IEnumerable<GameServerFilterOption> values)
    {
        target.Clear();
        foreach (GameServerFilterOption option in values) target.Add(option);
    }

    /// <summary>
    /// "offline" means neither online nor stale. A ping filter drops servers with unknown latency,
    /// so "100" keeps 80 ms and drops both 120 ms and no reading. "occupied" needs more than zero
    /// players, and "empty" needs exactly zero. A search keeps servers whose SearchText holds it,
    /// ignoring case.
    /// </summary>
    private bool FilterServer(object candidate)
    {
        if (candidate is not GameServerItemViewModel server) return false;
        if (ServerSearchText.Trim() is { Length: > 0 } query &&
            !server.SearchText.Contains(query, StringComparison.CurrentCultureIgnoreCase)) return false;
        // The game filter compares slugs exactly, while the region filter ignores case.
        if (SelectedGameFilter != "all" && server.GameSlug != SelectedGameFilter) return false;
        if (SelectedRegionFilter != "all" && !string.Equals(server.RegionCode, SelectedRegionFilter, StringComparison.OrdinalIgnoreCase)) return false;
        if (SelectedStatusFilter == "online" && !server.IsOnline ||
            SelectedStatusFilter == "offline" && (server.IsOnline || server.IsStale) ||
            SelectedStatusFilter == "stale" && !server.IsStale) return false;
        // A non-numeric ping value fails TryParse and hides every server.
        if (SelectedPingFilter != "all" &&
            (!int.TryParse(SelectedPingFilter, out int maxPing) || server.LatencyMilliseconds is null || server.LatencyMilliseconds > maxPing)) return false;
        if (SelectedCapacityFilter == "slots" && !server.HasAvailableSlot ||
            SelectedCapacityFilter == "full" && !server.IsFull ||
            SelectedCapacityFilter == "occupied" && server.Players is not > 0 ||
            SelectedCapacityFilter == "empty" && server.Players is not 0) return false;
        // Favorites need the preference flag. "recent" needs any recorded launch time, which only
        // signed-in users get.
        if (SelectedScopeFilter == "favorites" && !server.IsFavorite ||
            SelectedScopeFilter == "recent" && server.LastLaunchedAt is null) return false;
        return true;
    }

    private void SetFilter(ref string field, string value, [CallerMemberName] string? propertyName = null)
    {
        // Any blank value becomes "all". Other values are stored as given, and FilterServer
        // ignores ones it does not know, except ping.
        string normalized = string.IsNullOrWhiteSpace(value) ? "all" : value;
        if (SetProperty(ref field, normalized, propertyName)) RefreshServerView();
    }
    /// <summary>
    /// The view refresh and both dependent properties are always raised together, because the
    /// counts derive from the view.
    /// </summary>
    private void RefreshServerView()
    {
        ServerView.Refresh();
        OnPropertyChanged(nameof(HasVisibleServers));
        OnPropertyChanged(nameof(VisibleServerCount));
    }

    private void SessionChanged(object? sender, EventArgs eventArgs)
    {
        void Update()
        {
            // Per-user caches are dropped on every session change. They are refetched below for
            // the new session.
            _pendingLibraryNavigationSlug = null;
            _preferences.Clear();
            _catalogCommunity.Clear();
            // A signed-out or second same-identity sign-in has a new account generation. Clear
            // the private playtime cache until that generation's snapshot or activity authorizes it again.
            bool ownerPlaytimeProved = _auth?.IsSignedIn == true &&
                _snapshotAccountGeneration == _auth.CaptureAccount().Generation &&
                _snapshot is { Authenticated: true, User: not null } &&
                string.Equals(_snapshot.User.PublicId, _auth.CurrentSession?.Identity?.PublicId, StringComparison.OrdinalIgnoreCase);
            if (!ownerPlaytimeProved) _playtime.Clear();
            // The player name follows the same proof as playtime, so a new session never inherits
            // the previous account's name.
            _dayZPlayerName = ownerPlaytimeProved && GamePlayerNamePolicy.TryNormalize(_snapshot?.User?.Username,
                out string normalized, out _) ? normalized : string.Empty;
            foreach (GameServerItemViewModel server in Servers)
                server.ApplyAccountPlayerName(_dayZPlayerName);
            Rebuild();
            ApplyPreferencesToCards();
            _ = RefreshCatalogCommunityAsync();
            _ = RefreshPreferencesAsync();
            _ = RefreshManagedCatalogAsync();
        }
        // Session events may arrive off the UI thread. They are posted to the application
        // dispatcher without waiting, and run inline when already on it or when there is no
        // application.
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            _ = dispatcher.InvokeAsync(Update);
            return;
        }
        Update();
    }

    public void Dispose()
    {
        // Idempotent. After the flag is set, every timer, queue and dispatched callback checks it
        // and does nothing.
        if (_disposed) return;
        _disposed = true;
        StopRunningState();
        StopQueueCompletionSync();
        _localizer.PropertyChanged -= LocalizationChanged;
        if (_auth is not null) _auth.SessionChanged -= SessionChanged;
        if (_library is IGameReleaseCatalogNotifications releaseNotifications)
            releaseNotifications.ReleaseCatalogRefreshed -= ReleaseCatalogRefreshed;
        _preferenceRefreshCancellation?.Cancel();
        _preferenceRefreshCancellation?.Dispose();
        _managedCatalogRefreshCancellation?.Cancel();
        _managedCatalogRefreshCancellation?.Dispose();
        _managedCatalogRefreshCancellation = null;
        _catalogCommunityRefreshCancellation?.Cancel();
        _catalogCommunityRefreshCancellation?.Dispose();
        _catalogCommunityRefreshCancellation = null;
        _catalogCommunity.Clear();
        _managedCatalogModels = Array.Empty<LauncherManagedApplication>();
        // Collections are not cleared. Their items are only disposed.
        foreach (GameCenterGameItemViewModel game in Games)
            game.Dispose();
        foreach (GameServerItemViewModel server in Servers)
            server.Dispose();
    }

    // ---------------------------------------------------------------- Library management

    private readonly Dictionary<string, SocialGameActivity> _playtime = new(StringComparer.Ordinal);
    /// <summary>
    /// Library sort and filter keys. Their setters accept only the listed values and ignore
    /// anything else.
    /// </summary>
    private string _librarySort = "ready";
    private string _libraryFilter = "all";

    public ObservableCollection<GameServerFilterOption> LibrarySortOptions { get; } = new();
    public ObservableCollection<GameServerFilterOption> LibraryFilterOptions { get; } = new();

    public string LibrarySort
    {
        get => _librarySort;
        // An explicit sort change bypasses the interaction deferral in RefreshLibraryPresentation,
        // so the user's choice applies at once.
        set { if (value is "ready" or "playtime" or "recent" or "name" && SetProperty(ref _librarySort, value)) RefreshLibraryPresentation(explicitChange: true); }
    }

    public string LibraryFilter
    {
        get => _libraryFilter;
        set { if (value is "all" or "ready" or "web" or "not_installed" && SetProperty(ref _libraryFilter, value)) RefreshLibraryPresentation(explicitChange: true); }
    }

    public bool HasVisibleLibraryGames => !LibraryGamesView.IsEmpty;
    /// <summary>
    /// Up to four ready games, most recently played first, then by playtime, then by name.
    /// </summary>
    public IReadOnlyList<GameCenterGameItemViewModel> HomeGames => Games.Where(game => game.ReadyForLibrarySort)
        .OrderByDescending(game => game.LastPlayedAt).ThenByDescending(game => game.PlaytimeSeconds)
        .ThenBy(game => game.DisplayName, StringComparer.CurrentCultureIgnoreCase).Take(4).ToArray();
    public bool HasHomeGames => HomeGames.Count > 0;
    /// <summary>
    /// Up to three servers. Those for one fixed slug come first in catalog order, then online
    /// servers, then lower latency with unknown latency last, then name.
    /// </summary>
    public IReadOnlyList<GameServerItemViewModel> HomeServers => Servers
        .OrderByDescending(server => string.Equals(server.GameSlug, "dayz", StringComparison.Ordinal))
        .ThenBy(server => string.Equals(server.GameSlug, "dayz", StringComparison.Ordinal) ? server.CatalogPosition : 0)
        .ThenByDescending(server => server.IsOnline)
        .ThenBy(server => server.LatencyMilliseconds ?? int.MaxValue)
        .ThenBy(server => server.Name, StringComparer.CurrentCultureIgnoreCase).Take(3).ToArray();

    private void InitializeLibraryPresentation()
    {
        if (LibraryGamesView is ListCollectionView list)
            list.CustomSort = new GameLibraryPresentationComparer(() => LibrarySort);
        // FilterLibraryGame combines the text search with LibraryFilter. It is the filter that
        // stays on the view.
        LibraryGamesView.Filter = FilterLibraryGame;
        BuildLibraryPresentationOptions();
    }

    private bool FilterLibraryGame(object? item)
    {
        if (item is not GameCenterGameItemViewModel game) return false;
        bool searchMatched = LibrarySearchText.Length == 0 ||
             game.DisplayName.Contains(LibrarySearchText, StringComparison.CurrentCultureIgnoreCase) ||
             game.Slug.Contains(LibrarySearchText, StringComparison.OrdinalIgnoreCase);
        // "not_installed" excludes browser games, since they never install. Unknown values fall
        // through to showing everything.
        return searchMatched && LibraryFilter switch
        {
            "ready" => game.ReadyForLibrarySort,
            "web" => game.IsBrowserGame,
            "not_installed" => !game.IsBrowserGame && !game.IsInstalled,
            _ => true
        };
    }

    private void BuildLibraryPresentationOptions()
    {
        LibrarySortOptions.Clear();
        foreach (string value in new[] { "ready", "playtime", "recent", "name" })
            LibrarySortOptions.Add(new GameServerFilterOption(value, _localizer["LibrarySort_" + value]));
        LibraryFilterOptions.Clear();
        foreach (string value in new[] { "all", "ready", "web", "not_installed" })
            LibraryFilterOptions.Add(new GameServerFilterOption(value, _localizer["LibraryFilter_" + value]));
    }

    /// <summary>
    /// True while the user is interacting with the library. Rebuilds and presentation refreshes
    /// wait until it turns false.
    /// </summary>
    private bool _libraryInteractionActive;
    public void SetLibraryInteraction(bool active)
    {
        _libraryInteractionActive = active;
        // A replayed rebuild refreshes the presentation itself and clears that pending flag. The
        // next line then only runs when no rebuild was pending.
        if (!active && _rebuildPending) Rebuild();
        if (!active && _presentationRefreshPending) RefreshLibraryPresentation();
    }

    private bool _presentationRefreshPending;
    internal void RefreshLibraryPresentation(bool explicitChange = false)
    {
        // Non-explicit refreshes wait during interaction so items do not jump under the pointer.
        if (_libraryInteractionActive && !explicitChange)
        {
            _presentationRefreshPending = true;
            return;
        }
        _presentationRefreshPending = false;
        LibraryGamesView.Refresh();
        CatalogGameView.Refresh();
        OnPropertyChanged(nameof(HasVisibleLibraryGames));
        OnPropertyChanged(nameof(HomeGames)); OnPropertyChanged(nameof(HasHomeGames)); OnPropertyChanged(nameof(HomeServers));
    }

    internal void ApplyOwnPlaytimeProfile(SocialProfile? profile)
    {
        // A non-null profile is applied only when it belongs to the signed-in user, checked by
        // parsed public id. A null profile passes and simply clears the cache.
        if (profile is not null && (_auth?.IsSignedIn != true ||
            !Guid.TryParse(_auth.CurrentSession?.Identity?.PublicId, out Guid ownPublicId) || ownPublicId != profile.PublicId)) return;
        _playtime.Clear();
        // Owner games are preferred over the public list. The first entry per slug wins, and
        // entries without a non-negative playtime are skipped.
        foreach (SocialGameActivity game in profile?.OwnerGames ?? profile?.Games ?? [])
            if (game.PlaytimeSeconds is >= 0 && !_playtime.ContainsKey(game.Slug)) _playtime.Add(game.Slug, game);
        foreach (GameCenterGameItemViewModel game in Games) game.RefreshPlaytime();
        foreach (GameCatalogCardViewModel game in CatalogGames) game.ApplyPlaytime(_playtime.GetValueOrDefault(game.Slug));
        RefreshLibraryPresentation();
    }

    internal SocialGameActivity? PlaytimeFor(string slug) => _playtime.GetValueOrDefault(slug);
    /// <summary>
    /// Seconds become fractional hours before formatting, for example 5400 becomes 1.5.
    /// </summary>
    internal string PlaytimeLabelFor(SocialGameActivity? game) => game?.PlaytimeSeconds is not { } seconds
        ? _localizer["LibraryPlaytimeNone"]
        : string.Format(CultureInfo.CurrentCulture, _localizer["LibraryPlaytimeHours"], seconds / 3600d);
    internal string LastPlayedLabelFor(SocialGameActivity? game) => game?.LastPlayedAt is not { } value
        ? _localizer["LibraryNeverPlayed"]
        : string.Format(CultureInfo.CurrentCulture, _localizer["LibraryLastPlayed"],
            CommerceUiDisplay.FormatDate(value, _localizer.IsPersian, false));

    internal static string DefinitionOf(LauncherGameSummary? game, LauncherDownloadSummary? download,
        LauncherDownloadSummary? addon, LauncherManagedApplication? managed, bool signedIn = true)
    {
        // Online player counts are blanked, so a player count change alone gives the same
        // definition string.
        LauncherGameSummary? stableGame = game is null
            ? null
            : game with { OnlinePlayers = null, OnlinePlayersComplete = false };
        // Serializes the parts that define an item into one JSON string: game, latest download,
        // add-on, managed names and capabilities, and sign-in state. Any change in these gives a
        // different string.
        return JsonSerializer.Serialize(new
        {
            Game = stableGame, Download = DownloadDefinition(download), Addon = DownloadDefinition(addon),
            managed?.NameFa, managed?.NameEn, managed?.Capabilities, signedIn
        });
    }

    /// <summary>
    /// Only identity, version, naming, channel, trust, error, kind and the signed manifest payload
    /// hash take part. Other download fields do not change the definition.
    /// </summary>
    private static object? DownloadDefinition(LauncherDownloadSummary? download) =>
        download is null ? null : new
        {
            download.ArtifactId, download.Version, download.DisplayNameFa, download.DisplayNameEn,
            download.Channel, download.TrustState, download.ErrorCode, download.ArtifactKind,
            download.OperatorTrustedPackage, verifiedManifestSigned = download.VerifiedManifest?.SignedPayloadSha256
        };

    /// <summary>
    /// Brings target into desired's order in place, keeping the same instances. Example: [A,B,C]
    /// with desired [C,A] moves C to 0, giving [C,A,B], keeps A, then trims B. Only the needed
    /// moves, inserts and removals are raised.
    /// </summary>
    private static void Reconcile<T>(ObservableCollection<T> target, IReadOnlyList<T> desired) where T : class
    {
        for (int index = 0; index < desired.Count; index++)
        {
            // An item already in the right position costs nothing. Otherwise it is moved from a
            // later position or inserted new, and leftovers end up past the end, where the final
            // loop trims them.
            if (index < target.Count && ReferenceEquals(target[index], desired[index])) continue;
            int existing = target.IndexOf(desired[index]);
            if (existing >= 0) target.Move(existing, index);
            else target.Insert(index, desired[index]);
        }

        while (target.Count > desired.Count) target.RemoveAt(target.Count - 1);
    }
}
