using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Windows;
using BelneDor.Core.Distribution;
using BelneDor.Core.Games;
using BelneDor.Services;
using BelneDor.Services.Api;
using BelneDor.Services.Beshkan;
using BelneDor.Services.Commerce;
using BelneDor.Services.Downloads;
using BelneDor.Services.Games;
using BelneDor.Services.Portal;
using BelneDor.Services.Social;
using BelneDor.Services.Support;
using BelneDor.Services.Updates;
using BelneDor.ViewModels;
using BelneDor.Views;

namespace BelneDor;

/// <summary>
/// The entry point. A helper start (the Beshkan or DNS broker, the update guardian) runs before any
/// window and exits with its code. A launcher start claims the single instance (a second start
/// hands its deep link to the first and exits), walks the splash through its phases, composes the
/// services and the main view model, and owns what lives as long as the process: the chat hub, the
/// game overlay, the notification poller. The window closes to the tray; only an explicit exit ends
/// the process, after everything created here is disposed.
/// </summary>
public partial class App : Application
{
    private const string BeshkanBrokerSwitch = "--beshkan-broker";
    private const string UpdateGuardianSwitch = "--update-guardian";
    private const int StartupPhaseCount = 6;
    /// <summary>A deep link is at most 256 characters; the hand-off allows their UTF-8 form.</summary>
    private const int MaximumForwardedBytes = 1024;

    private readonly CancellationTokenSource _lifetime = new();
    private Mutex? _instance;
    private string _instanceName = string.Empty;
    private string? _pendingLink;
    private LocalizationService _localizer = new();
    private ThemeService _theme = new();
    private AppSettingsStore _settingsStore = new();
    private AppSettings _settings = new();
    private LauncherBuildInfo? _build;
    private LauncherApiOptions? _apiOptions;
    private LauncherHttpApiTransport? _transport;
    private LauncherApiClient? _api;
    private LauncherAuthService? _auth;
    private LauncherUpdateRecoveryManager? _recovery;
    private WindowsDnsConfigurationService? _dns;
    private GameBoosterService? _booster;
    private GameBoosterOperationResult? _boosterRecovery;
    private AdvancedDownloadManager? _downloads;
    private ResumablePackageDownloader? _packageDownloader;
    private OperatorTrustedZipDownloader? _operatorDownloader;
    private DayZModManager? _dayZMods;
    private AuthorizedLauncherSessionAdapter? _session;
    private SocialPreferenceState? _socialPreferences;
    private LauncherSocialRealtimeApi? _realtime;
    private NativeNotificationCenterViewModel? _notifications;
    private SocialNotificationPoller? _poller;
    private SocialPresencePublisher? _presencePublisher;
    private MainViewModel? _model;
    private MainWindow? _window;
    private GameOverlayWindow? _overlay;
    private bool _exiting;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        try
        {
            // Helper starts: this same executable, started again by the launcher with a switch and
            // the path of a protected request (or the update transaction id).
            if (args.Length == 2 && args[0] == BeshkanBrokerSwitch)
            {
                Shutdown(await BeshkanBrokerProtocol.ExecuteAsync(args[1]));
                return;
            }

            if (args.Length == 2 && args[0] == ElevatedDnsBrokerCommandRunner.BrokerSwitch)
            {
                Shutdown(DnsBrokerProtocol.ExecuteProtectedRequest(args[1]));
                return;
            }

            if (args.Length == 2 && args[0] == UpdateGuardianSwitch)
            {
                Shutdown(Guid.TryParseExact(args[1], "D", out var transaction)
                    ? await LauncherUpdateRecoveryManager.CreateProduction(LauncherBuildInfo.Current())
                        .RunGuardianAsync(transaction, CancellationToken.None)
                    : 30);
                return;
            }
        }
        catch (Exception)
        {
            Shutdown(1);
            return;
        }

        // A launcher start takes at most one argument: the deep link the system hands over.
        var link = args.Length == 1 ? args[0] : null;
        switch (ClaimSingleInstance(link))
        {
            case LauncherSingleInstanceDisposition.Forwarded:
                Shutdown(0);
                return;
            case LauncherSingleInstanceDisposition.Unavailable:
                Shutdown(1);
                return;
        }

        _pendingLink = link;
        await StartLauncherAsync();
    }

    /// <summary>
    /// The first start owns a per-session mutex and listens on a current-user pipe; a later start
    /// writes its link (or nothing, to bring the window back) to that pipe and ends.
    /// </summary>
    private LauncherSingleInstanceDisposition ClaimSingleInstance(string? link)
    {
        try
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                _instanceName = "PSPlay.Launcher." + identity.User?.Value;
            }

            _instance = new Mutex(true, @"Local\" + _instanceName, out var primary);
            if (primary)
            {
                _ = ListenForSecondStartsAsync(_lifetime.Token);
                return LauncherSingleInstanceDisposition.Primary;
            }

            _instance.Dispose();
            _instance = null;
            var bytes = Encoding.UTF8.GetBytes(link ?? string.Empty);
            if (bytes.Length > MaximumForwardedBytes) bytes = [];
            using var pipe = new NamedPipeClientStream(".", _instanceName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            pipe.Connect(5000);
            pipe.Write(bytes);
            pipe.Flush();
            return LauncherSingleInstanceDisposition.Forwarded;
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or
            UnauthorizedAccessException or WaitHandleCannotBeOpenedException)
        {
            return LauncherSingleInstanceDisposition.Unavailable;
        }
    }

    private async Task ListenForSecondStartsAsync(CancellationToken cancellationToken)
    {
        var buffer = new byte[MaximumForwardedBytes + 1];
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(_instanceName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(cancellationToken);
                var length = 0;
                int read;
                while (length < buffer.Length &&
                       (read = await pipe.ReadAsync(buffer.AsMemory(length), cancellationToken)) > 0)
                {
                    length += read;
                }

                // An over-long hand-off is dropped whole rather than cut into another link.
                if (length > MaximumForwardedBytes) continue;
                var text = Encoding.UTF8.GetString(buffer, 0, length);
                await Dispatcher.InvokeAsync(() => ActivateFromSecondStart(text));
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException)
            {
            }
        }
    }

    private void ActivateFromSecondStart(string link)
    {
        if (_window is null || _model is null)
        {
            // Still starting: the latest link is routed once the main window is up.
            if (link.Length > 0) _pendingLink = link;
            return;
        }

        _window.RestoreFromTray();
        if (link.Length > 0) RouteDeepLink(link);
    }

    /// <summary>The raw system string is parsed by the core parser; only a parsed link is routed.</summary>
    private void RouteDeepLink(string value)
    {
        if (LauncherDeepLinkParser.TryParse(value, out var deepLink, out var errorCode))
            _model!.HandleDeepLink(deepLink!);
        else
            _model!.HandleInvalidDeepLink(errorCode!);
    }

    private async Task StartLauncherAsync()
    {
        // A theme is in place before the first window, so every brush resolves; the saved one
        // replaces it once the settings are read.
        _theme.Apply("Dark");
        var splash = new SplashWindow();
        splash.ApplyLocalization(_localizer);
        splash.Show();
        var token = _lifetime.Token;
        var started =
            await RunPhaseAsync(splash, 1, "StartupPhaseData", () => Task.Run(() =>
            {
                ProductDataMigration.MigrateLegacyData();
                LegacyCustomNetworkDataMigration.Quarantine();
            }, token)) &&
            await RunPhaseAsync(splash, 2, "StartupPhaseSettings", () =>
            {
                _settings = _settingsStore.Load();
                _localizer.SetCulture(_settings.Language);
                _theme.Apply(_settings.Theme);
                splash.ApplyLocalization(_localizer);
                splash.SetMotionEnabled(!_settings.ReduceMotion);
                _build = LauncherBuildInfo.Current();
                _apiOptions = LauncherApiOptions.CreateProduction();
                _transport ??= new LauncherHttpApiTransport(_apiOptions);
                _api = new LauncherApiClient(_transport, _apiOptions);
                _auth ??= new LauncherAuthService(_api);
                return Task.CompletedTask;
            }) &&
            await RunPhaseAsync(splash, 3, "StartupPhaseUpdates", () => CheckUpdatesAsync(splash, token)) &&
            await RunPhaseAsync(splash, 4, "StartupPhaseRecovery", async () =>
            {
                _dns ??= new WindowsDnsConfigurationService();
                await _dns.RecoverPendingAsync(token);
                _booster ??= new GameBoosterService();
                _boosterRecovery = await _booster.RecoverPendingAsync(token);
            }) &&
            await RunPhaseAsync(splash, 5, "StartupPhaseServices", () => ComposeAsync(token)) &&
            await RunPhaseAsync(splash, 6, "StartupPhaseAccount", () => _model!.InitializeAsync());
        if (!started || _exiting)
        {
            splash.CloseForExit();
            await ShutdownServicesAsync();
            Shutdown(_exiting ? 0 : 1);
            return;
        }

        _window = new MainWindow { DataContext = _model };
        MainWindow = _window;
        // Without a tray icon the window really closes: the process then ends like a tray exit.
        _window.Closed += async (_, _) => await RequestUserExitAsync();
        _window.Show();
        splash.CloseForLaunch();
        _model!.GameOverlayEnabledChanged += GameOverlayEnabledChanged;
        StartCommunity();
        if (_pendingLink is { } link)
        {
            _pendingLink = null;
            RouteDeepLink(link);
        }
    }

    /// <summary>Runs one phase, offering retry or exit on each failure; false means exit.</summary>
    private async Task<bool> RunPhaseAsync(SplashWindow splash, int phase, string key, Func<Task> work)
    {
        while (true)
        {
            splash.ShowPhase(phase, StartupPhaseCount, _localizer[key], _localizer[key + "Detail"]);
            try
            {
                await work();
                // A phase may end the start on purpose (the update window's exit or hand-off).
                return !_exiting;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                if (!await splash.ShowFailureAsync(_localizer["StartupFailed"], exception.Message))
                    return false;
            }
        }
    }

    /// <summary>
    /// The update recovery handshake, then the update gate: a blocking gate shows the update window
    /// until the policy clears, the installer is handed off or the user exits.
    /// </summary>
    private async Task CheckUpdatesAsync(SplashWindow splash, CancellationToken cancellationToken)
    {
        _recovery ??= LauncherUpdateRecoveryManager.CreateProduction(_build!);
        var recovery = await _recovery.InspectStartupAsync(cancellationToken);
        // An update still being installed or a failed handshake stops the start; retry inspects again.
        if (recovery.Disposition != LauncherRecoveryStartupDisposition.Proceed)
            throw new InvalidOperationException(_localizer["UpdateRecoveryUnavailable"] + " [" + recovery.Code + "]");

        var policy = new LauncherUpdatePolicyService(
            _api!,
            PinnedPublishingTrust.CreateAppReleaseManifestParser(),
            new DpapiLauncherUpdateCheckpointStore(),
            _build!,
            forcedUpdateReadiness: _recovery,
            directApi: _api,
            directStore: new DpapiLauncherDirectUpdateCheckpointStore());
        var gate = await policy.CheckAsync(cancellationToken);
        if (!gate.BlocksLauncher) return;

        using var downloader = new ResumablePackageDownloader(
            new SafeEndpointPolicy(new DnsHostAddressResolver(), new ReleaseInstallerHosts()));
        using var coordinator = new LauncherUpdateCoordinator(
            downloader,
            _build!,
            new SecureInstallerHandoff(_build!, new WindowsAuthenticodeInstallerVerifier(),
                new FixedInnoInstallerProcessLauncher()),
            _recovery);
        var window = new UpdateRequiredWindow(_localizer, _build!, gate, coordinator, policy.CheckAsync,
            !_settings.ReduceMotion);
        splash.Hide();
        window.Show();
        var outcome = await window.WaitForOutcomeAsync();
        window.Close();
        if (outcome != UpdateRequiredWindowOutcome.PolicyCleared)
        {
            _exiting = true;
            return;
        }

        splash.Show();
    }

    /// <summary>Creates every service and the main view model with all its arguments.</summary>
    private async Task ComposeAsync(CancellationToken cancellationToken)
    {
        if (_model is not null) return;
        var options = _apiOptions!;
        var transport = _transport!;
        var api = _api!;
        var auth = _auth!;
        var build = _build!;
        ProfileImageSourceConverter.Configure(auth);
        var portal = new LauncherPortalService(LauncherPortalUriPolicy.CreateProduction());
        var tunnelProfiles = new DpapiTunnelProfileStore();
        _downloads ??= new AdvancedDownloadManager();
        var composition = new LauncherCompositionService(auth, api);
        var gameLibrary = CreateGameLibrary(api, auth, build, async token =>
        {
            // Launches rest on a fresh release catalog: a cached (stale) one does not count.
            var result = await composition.SynchronizeAsync(token);
            return result.ErrorCode is null && result.Snapshot is { } snapshot
                ? snapshot.Downloads
                : throw new LauncherApiException(result.ErrorCode ?? "release_catalog_unavailable");
        });
        _session = new AuthorizedLauncherSessionAdapter(auth);
        _realtime = new LauncherSocialRealtimeApi(transport);
        _socialPreferences = new SocialPreferenceState(_session, _realtime);
        _notifications = new NativeNotificationCenterViewModel(_localizer, portal, Dispatcher);
        var presence = new SocialPresenceStateController();
        _presencePublisher = new SocialPresencePublisher(_session, presence, new ProtectedSocialPresenceSequenceStore(), _realtime);
        var discord = OfficialDiscordSocialPresence.CreateProduction(
            await LoadDiscordConfigurationAsync(api, cancellationToken));
        var playtime = new OverlayOnLaunch(this, new GamePlaytimeObserver(auth, new LauncherPlaytimeApi(transport)));

        _model = new MainViewModel(
            _localizer,
            _theme,
            _settingsStore,
            tunnelProfiles,
            new TargetCatalogService(),
            new TargetActivationService(),
            new DnsProviderCatalog(),
            new DnsBenchmarkService(),
            _dns!,
            _booster!,
            _boosterRecovery!,
            new TeamSpeakLauncherService(),
            auth,
            composition,
            new ManagedCredentialProvisioningService(api, auth, tunnelProfiles: tunnelProfiles),
            api,
            api,
            new LauncherCommerceApi(transport),
            new CommercePaymentBrowser(),
            gameLibrary,
            _downloads,
            portal,
            new LauncherSocialApi(transport),
            new LauncherNativeChatApi(transport),
            discord,
            new SafeCommunityLinkLauncher(),
            new LauncherSupportApi(transport, transport),
            new WindowsSupportFileDialog(),
            api,
            playtimeObserver: playtime,
            gameServerPreferenceApi: api,
            dayZModManager: _dayZMods,
            socialPreferenceState: _socialPreferences,
            presenceState: presence,
            nativeNotifications: _notifications,
            beforeLogout: CloseAccountWindowsAsync,
            managedApplicationCatalogApi: new LauncherManagedApplicationCatalogApi(api, options),
            managedApplicationMediaAssets: new ManagedApplicationMediaAssetResolver(transport, auth, options,
                Path.Combine(ProductPaths.DataDirectory, "Media Cache")),
            gameCommunityApi: new LauncherGameCommunityApi(transport),
            beshkanApi: new LauncherBeshkanApi(transport));
        if (_model.GameOverlayEnabled) CreateOverlay();
    }

    /// <summary>
    /// The signed install chain and the DayZ mods download from the operator's download host
    /// through the shared queue; launches pass the account, admission, join and mod checks.
    /// </summary>
    private IGameLibraryOperations CreateGameLibrary(LauncherApiClient api, LauncherAuthService auth,
        LauncherBuildInfo build, Func<CancellationToken, Task<IReadOnlyList<LauncherDownloadSummary>>> releases)
    {
        var packages = new SafeEndpointPolicy(new DnsHostAddressResolver(), new BriroBexQuickZipHostPolicy());
        _packageDownloader = new ResumablePackageDownloader(packages, queue: _downloads);
        _operatorDownloader = new OperatorTrustedZipDownloader(packages);
        var library = new GameLibraryService(
            new PackageDeploymentService(_packageDownloader, new SafePackageInstaller(), build.Version),
            operatorTrustedDeployment: new OperatorTrustedZipDeploymentService(_operatorDownloader, build.Version),
            allowOperatorTrustedZip: build.AllowsOperatorTrustedZip);
        _dayZMods = new DayZModManager(new LauncherServerModManifestApi(api), library, _packageDownloader,
            _operatorDownloader, _downloads);
        var joins = new GameServerJoinCredentialService(auth, api);
        return new AuthenticatedGameLibraryOperations(
            library,
            new LauncherGameAccountAccess(auth),
            releases,
            _downloads,
            new DayzLaunchAdmissionService(auth, api),
            joins,
            _dayZMods,
            joins);
    }

    /// <summary>The presence configuration needs no sign-in; without an answer presence stays off.</summary>
    private static async Task<LauncherDiscordPresenceConfiguration> LoadDiscordConfigurationAsync(
        LauncherApiClient api, CancellationToken cancellationToken)
    {
        try
        {
            return await api.GetDiscordPresenceConfigurationAsync(cancellationToken)
                ?? LauncherDiscordPresenceConfiguration.Disabled;
        }
        catch (Exception exception) when (exception is LauncherApiException or HttpRequestException or
            IOException or TaskCanceledException)
        {
            return LauncherDiscordPresenceConfiguration.Disabled;
        }
    }

    /// <summary>
    /// The community parts that live with the main window: the chat hub follows the voice view
    /// model's chat requests, and the notification poller feeds the notification centre.
    /// </summary>
    private void StartCommunity()
    {
        CommunityHub.Attach(_model!.Voice);
        _poller = new SocialNotificationPoller(
            _session!,
            _realtime!,
            _socialPreferences!,
            NoObservedGameActivityState.Instance,
            _notifications!,
            () => _localizer.IsPersian);
    }

    /// <summary>
    /// Before a sign-out the windows this App owns stop showing the account: the chat hub closes
    /// (and opens again on the next chat request) and the overlay hides.
    /// </summary>
    private async Task CloseAccountWindowsAsync(CancellationToken cancellationToken)
    {
        await CommunityHub.ShutdownAsync();
        if (_model is not null && !_exiting) CommunityHub.Attach(_model.Voice);
        _overlay?.Hide();
    }

    private void GameOverlayEnabledChanged(object? sender, EventArgs e)
    {
        if (_model!.GameOverlayEnabled)
        {
            CreateOverlay();
            return;
        }

        _overlay?.CloseForShutdown();
        _overlay = null;
    }

    private void CreateOverlay()
    {
        _overlay ??= new GameOverlayWindow(new GameOverlayViewModel(
            _model!,
            () => _overlay?.Hide(),
            section =>
            {
                _overlay?.Hide();
                _window?.RestoreFromTray();
                _model!.NavigateCommand.Execute(section.ToString());
            }));
    }

    private void ShowOverlay()
    {
        if (_exiting || _overlay is null) return;
        _overlay.Show();
        _overlay.Activate();
    }

    /// <summary>The tray's and the window's exit: everything created here is disposed, then the process ends.</summary>
    internal async Task RequestUserExitAsync()
    {
        if (_exiting) return;
        _exiting = true;
        await ShutdownServicesAsync();
        Shutdown(0);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _lifetime.Cancel();
        _instance?.Dispose();
        _instance = null;
        base.OnExit(e);
    }

    private async Task ShutdownServicesAsync()
    {
        _lifetime.Cancel();
        if (_model is not null) _model.GameOverlayEnabledChanged -= GameOverlayEnabledChanged;
        _overlay?.CloseForShutdown();
        _overlay = null;
        await CommunityHub.ShutdownAsync();
        await DisposeQuietlyAsync(_poller);
        await DisposeQuietlyAsync(_presencePublisher);
        // The main view model disposes the booster and DNS services it was handed.
        if (_model is not null)
        {
            await DisposeQuietlyAsync(_model);
        }
        else
        {
            _dns?.Dispose();
            await DisposeQuietlyAsync(_booster);
        }

        _notifications?.Dispose();
        _socialPreferences?.Dispose();
        _session?.Dispose();
        _packageDownloader?.Dispose();
        _operatorDownloader?.Dispose();
        await DisposeQuietlyAsync(_downloads);
        ProfileImageSourceConverter.Shutdown();
        _auth?.Dispose();
        _transport?.Dispose();
    }

    private static async Task DisposeQuietlyAsync(IAsyncDisposable? disposable)
    {
        if (disposable is null) return;
        try
        {
            await disposable.DisposeAsync();
        }
        catch (Exception)
        {
            // Exit goes on: each part is released even when another fails.
        }
    }

    /// <summary>The hosts a signed launcher release may name for its installer.</summary>
    private sealed class ReleaseInstallerHosts : IDownloadHostPolicy
    {
        public bool IsAllowed(string idnHost) => AppReleaseManifestParser.IsAllowedInstallerHost(idnHost);
    }

    /// <summary>Reports every launch to the play-time observer and brings up the game overlay.</summary>
    private sealed class OverlayOnLaunch(App app, IGamePlaytimeObserver inner) : IGamePlaytimeObserver
    {
        public void ObserveLaunch(string gameSlug, GameLaunchExecutionResult execution)
        {
            inner.ObserveLaunch(gameSlug, execution);
            app.Dispatcher.BeginInvoke(app.ShowOverlay);
        }

        public ValueTask DisposeAsync() => inner.DisposeAsync();
    }
}
