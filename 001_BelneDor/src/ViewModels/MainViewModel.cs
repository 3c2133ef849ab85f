/*
 * Acts as the root view model of the WPF shell. The constructor turns the injected services into
 * child view models and wires their events together, so account snapshots and synchronization
 * results reach the game center, LAN rooms, voice, managed routes, the cloud library and the
 * access gate. One section value decides which page is selected and visible. While the access gate
 * is closed, navigation is refused for most sections. Settings are loaded once into _settings,
 * changed in place and written through SaveSettings after each change. Callers construct the
 * object, call InitializeAsync, and finally call DisposeAsync, which unhooks handlers and disposes
 * the children while collecting their failures.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using BelneDor.Services;
using BelneDor.Core.Models;
using System.Windows.Threading;
using Api = BelneDor.Services.Api;
using Commerce = BelneDor.Services.Commerce;
using Downloads = BelneDor.Services.Downloads;
using Games = BelneDor.Services.Games;
using Portal = BelneDor.Services.Portal;
using Social = BelneDor.Services.Social;
using Support = BelneDor.Services.Support;
using Updates = BelneDor.Services.Updates;

namespace BelneDor.ViewModels;

/// <summary>
/// Targets, TunnelProfiles and Activity are bound to the UI. Work that resumes after an awaited
/// service call returns to them through Application.Current.Dispatcher before it changes them or
/// their cards.
/// </summary>
public sealed class MainViewModel : ObservableObject, IAsyncDisposable
{
    private readonly ThemeService _themeService;
    private readonly AppSettingsStore _settingsStore;
    private readonly DpapiTunnelProfileStore _tunnelProfileStore;
    private readonly TargetActivationService _activationService;
    private readonly Api.ManagedCredentialProvisioningService _managedCredentialProvisioning;
    private readonly Games.IGamePlaytimeObserver _playtimeObserver;
    private readonly Social.SocialPresenceIdleMonitor _presenceIdle;
    private readonly Games.LauncherCloudLibraryCoordinator _cloudLibrary;
    private readonly Api.LauncherAuthService _launcherAuth;
    private readonly Portal.ILauncherPortalService _portal;
    /// <summary>
    /// Supplies CanUseLauncher from the sign-in state and the captured account.
    /// ValidateShellAccount and RefreshAccessGate feed it observations, and ValidateShellAccount
    /// also resets it.
    /// </summary>
    private readonly LauncherAccessGate _accessGate = new();
    /// <summary>
    /// Loaded once in the constructor. Every setter changes this instance in place and then
    /// persists it through SaveSettings.
    /// </summary>
    private AppSettings _settings;
    /// <summary>
    /// The shell starts on Home. Home shows the game center page, because IsGameCenterVisible is
    /// also true for Home.
    /// </summary>
    private ShellSection _section = ShellSection.Home;
    private CatalogFilter _filter;
    private bool _installedOnly;
    private string _searchText = string.Empty;
    private NetworkCoreState _coreState;
    private string _tunnelImportFeedback = string.Empty;
    private string _tunnelImportError = string.Empty;
    /// <summary>
    /// Set only by UpdateViewportWidth. While it is true, the sidebar is forced collapsed whatever
    /// the saved SidebarCollapsed value is.
    /// </summary>
    private bool _isCompactViewport;
    /// <summary>
    /// Only the Play group starts open. ExpandNavigationFor only ever sets one of these four flags
    /// to true; the bound setters are the only way to close them.
    /// </summary>
    private bool _isPlayNavigationExpanded = true;
    private bool _isCommunityNavigationExpanded;
    private bool _isNetworkNavigationExpanded;
    private bool _isMoreNavigationExpanded;

    /// <summary>
    /// Raised after GameOverlayEnabled has changed and has been saved.
    /// </summary>
    internal event EventHandler? GameOverlayEnabledChanged;
    /// <summary>
    /// Raised after a notification has switched the section, with the notification's own event args
    /// forwarded, so the window can be brought back.
    /// </summary>
    public event EventHandler<NativeNotificationNavigationEventArgs>? RestoreWindowRequested;

    /// <summary>
    /// The optional parameters default to null and turn features off. Without beshkanApi there is
    /// no BeshkanConnection, without gameCommunityApi there is no cloud library, and without
    /// presenceState there is no idle monitor. SocialSettings and NativeNotifications stay null
    /// when their arguments are null.
    /// </summary>
    internal MainViewModel(
        LocalizationService localizer,
        ThemeService themeService,
        AppSettingsStore settingsStore,
        DpapiTunnelProfileStore tunnelProfileStore,
        TargetCatalogService catalog,
        TargetActivationService activationService,
        DnsProviderCatalog dnsCatalog,
        DnsBenchmarkService dnsBenchmark,
        WindowsDnsConfigurationService dnsConfiguration,
        GameBoosterService gameBooster,
        GameBoosterOperationResult boosterRecovery,
        TeamSpeakLauncherService teamSpeak,
        Api.LauncherAuthService launcherAuth,
        Api.LauncherCompositionService launcherComposition,
        Api.ManagedCredentialProvisioningService managedCredentialProvisioning,
        Api.ILauncherAccountApi accountApi,
        Api.ILauncherManagedCredentialApi credentialApi,
        Commerce.ILauncherCommerceApi commerceApi,
        Commerce.ICommercePaymentBrowser commercePaymentBrowser,
        Games.IGameLibraryOperations gameLibrary,
        Downloads.AdvancedDownloadManager downloadManager,
        Portal.ILauncherPortalService portal,
        Social.ILauncherSocialApi socialApi,
        Social.ILauncherNativeChatApi nativeChatApi,
        Social.IDiscordSocialPresence discordPresence,
        Social.ICommunityLinkLauncher communityLinkLauncher,
        Support.ILauncherSupportApi supportApi,
        Support.ISupportFileDialog supportFileDialog,
        Api.ILauncherManagedRouteApi managedRouteApi,
        Games.IGamePlaytimeObserver? playtimeObserver = null,
        Api.ILauncherGameServerPreferenceApi? gameServerPreferenceApi = null,
        Games.IDayZModManagerOperations? dayZModManager = null,
        Social.ISocialPreferenceState? socialPreferenceState = null,
        Social.SocialPresenceStateController? presenceState = null,
        NativeNotificationCenterViewModel? nativeNotifications = null,
        Func<CancellationToken, Task>? beforeLogout = null,
        Api.ILauncherManagedApplicationCatalogApi? managedApplicationCatalogApi = null,
        Api.IManagedApplicationMediaAssetResolver? managedApplicationMediaAssets = null,
        Api.ILauncherGameCommunityApi? gameCommunityApi = null,
        Api.ILauncherBeshkanApi? beshkanApi = null,
        Social.IUserIdleTimeSource? userIdleTimeSource = null)
    {
        L = localizer;
        _launcherAuth = launcherAuth;
        _portal = portal;
        _themeService = themeService;
        _settingsStore = settingsStore;
        _tunnelProfileStore = tunnelProfileStore;
        _activationService = activationService;
        _managedCredentialProvisioning = managedCredentialProvisioning;
        _playtimeObserver = playtimeObserver;
        // This Load call is not wrapped, so a failing settings load propagates out of the
        // constructor. SaveSettings, by contrast, ignores failures.
        _settings = settingsStore.Load();
        // Seeds the state once. Later changes arrive through CoreStateChanged, which is subscribed
        // near the end of the constructor.
        _coreState = activationService.CoreState;

        NavigateCommand = new RelayCommand(parameter => Navigate(parameter));
        // Checks the access gate before anything else. The routes "Clans" and "Leaderboard" open
        // the portal; any other value, null included, goes to the Voice section through Navigate.
        OpenCommunityPortalCommand = new RelayCommand(parameter =>
        {
            if (!CanUseLauncher) return;
            var route = parameter?.ToString();
            if (route == "Clans")
            {
                portal.Open(Services.Portal.LauncherPortalDestination.Clans);
                return;
            }

            if (route == "Leaderboard")
            {
                portal.Open(Services.Portal.LauncherPortalDestination.Leaderboard);
                return;
            }

            Navigate("Voice");
        });
        // SetFilter parses the parameter case-insensitively. An unknown name leaves the current
        // filter unchanged.
        FilterCommand = new RelayCommand(parameter => SetFilter(parameter?.ToString()));
        ToggleThemeCommand = new RelayCommand(_ => ToggleTheme());
        ToggleLanguageCommand = new AsyncRelayCommand(_ => ToggleLanguageAsync());
        ToggleSidebarCommand = new RelayCommand(_ => ToggleSidebar());
        SetThemeCommand = new RelayCommand(parameter => SetTheme(parameter?.ToString()));
        SetLanguageCommand = new AsyncRelayCommand(parameter => SetLanguageAsync(parameter?.ToString()));
        StopAllCommand = new AsyncRelayCommand(_ => StopAllAsync());
        // Clearing raises CollectionChanged, and the handler subscribed below uses that to refresh
        // IsActivityEmpty.
        ClearActivityCommand = new RelayCommand(_ => Activity.Clear());
        ConnectionHelpCommand = new RelayCommand(_ =>
            portal.Open(Services.Portal.LauncherPortalDestination.Support));
        ConnectionUpdatesCommand = new RelayCommand(_ =>
            portal.Open(Services.Portal.LauncherPortalDestination.LauncherDownload));
        // Each onboarding command records completion and then navigates. Dismiss passes the
        // current section, so Navigate sees no change and raises nothing beyond the onboarding
        // notification.
        OpenGameCenterOnboardingCommand = new RelayCommand(_ => CompleteOnboarding(ShellSection.GameCenter));
        OpenBeshkanOnboardingCommand = new RelayCommand(_ => CompleteOnboarding(ShellSection.Catalog));
        DismissOnboardingCommand = new RelayCommand(_ => CompleteOnboarding(_section));

        // Discovery runs once, so Targets holds a fixed set of cards. Each card gets
        // ToggleTargetAsync as its toggle callback.
        var discoveredTargets = catalog.Discover();
        Targets = new ObservableCollection<TargetCardViewModel>(discoveredTargets.Select(target =>
            new TargetCardViewModel(target, L, ToggleTargetAsync)));
        // The default view of Targets is used, and FilterTarget decides which cards are shown. Its
        // result is re-evaluated only when Refresh is called, which SearchText, InstalledOnly,
        // SetFilter and LocalizationChanged do.
        FilteredTargets = CollectionViewSource.GetDefaultView(Targets);
        FilteredTargets.Filter = FilterTarget;

        Dns = new DnsToolsViewModel(L, dnsCatalog, dnsBenchmark, dnsConfiguration);
        // The initial memory-care values come from the saved settings. The object initializer runs
        // before PropertyChanged is subscribed on the next line, so these assignments do not
        // trigger BoosterSettingsChanged and do not save.
        Booster = new GameBoosterViewModel(L, gameBooster, Targets, boosterRecovery)
        {
            MemoryCareEnabled = _settings.MemoryCareEnabled,
            MemoryPressureThreshold = _settings.MemoryCarePressureThreshold,
            MemoryIntervalMinutes = _settings.MemoryCareIntervalMinutes
        };
        Booster.PropertyChanged += BoosterSettingsChanged;
        Voice = new SocialVoiceViewModel(
            L,
            teamSpeak,
            launcherAuth,
            socialApi,
            nativeChatApi,
            discordPresence,
            communityLinkLauncher,
            presenceState);
        Support = new SupportCenterViewModel(L, launcherAuth, supportApi, supportFileDialog);
        Commerce = new CommerceCenterViewModel(L, launcherAuth, commerceApi, commercePaymentBrowser);
        ManagedRoutes = new ManagedRouteRecommendationViewModel(L, launcherAuth, managedRouteApi);
        // The Plans portal page opens only when the managed route recommendation says a package
        // purchase should be offered; otherwise the command does nothing.
        OpenRoutePlansCommand = new RelayCommand(_ =>
        {
            if (ManagedRoutes.ShouldOfferPackagePurchase)
            {
                portal.Open(Services.Portal.LauncherPortalDestination.Plans);
            }
        });
        // Both Beshkan and GameCenter receive a callback that navigates to ManagedRoutes. That
        // call goes through the access gate like any other navigation.
        Beshkan = new BeshkanCatalogViewModel(
            L,
            launcherAuth,
            managedApplicationCatalogApi,
            managedApplicationMediaAssets,
            () => Navigate("ManagedRoutes"));
        // BeshkanConnection exists only when beshkanApi is supplied. Otherwise
        // HasBeshkanConnection is false and CatalogArtworkChanged returns early.
        if (beshkanApi is not null)
        {
            BeshkanConnection = new LauncherBeshkanViewModel(
                L,
                launcherAuth,
                beshkanApi,
                gameLibrary,
                new Services.Beshkan.BeshkanTunnelHost());
            BeshkanConnection.PropertyChanged += BeshkanConnectionChanged;
        }
        // The installationCompleted callback reads _cloudLibrary, which is assigned further down
        // and only when gameCommunityApi is given. Until then, and without that API, reports are
        // dropped by the null-conditional.
        GameCenter = new GameCenterViewModel(
            L,
            gameLibrary,
            _settings.DayZPlayerName,
            player =>
            {
                // Saves the player name chosen in the game center at once, with the same
                // best-effort SaveSettings used for every other setting.
                _settings.DayZPlayerName = player;
                SaveSettings();
            },
            launcherAuth,
            gameServerPreferenceApi,
            dayZModManager,
            playtimeObserver: playtimeObserver,
            managedApplicationCatalogApi: managedApplicationCatalogApi,
            managedApplicationMediaAssets: managedApplicationMediaAssets,
            gameCommunityApi: gameCommunityApi,
            openManagedRoutes: () => Navigate("ManagedRoutes"),
            openGameCommunity: slug => portal.OpenGame(slug).Success,
            requestSignIn: ConnectGameAccount,
            installationCompleted: inspection =>
                _cloudLibrary?.ReportInstallation(inspection),
            downloadManager: downloadManager,
            openBrowserGame: slug => portal.OpenBrowserGame(slug).Success);
        // Artwork is rebuilt when the catalog games change or the Beshkan artwork changes. The
        // direct call pushes the current map once, so BeshkanConnection does not start empty.
        GameCenter.CatalogGames.CollectionChanged += CatalogArtworkChanged;
        Beshkan.ArtworkChanged += CatalogArtworkChanged;
        CatalogArtworkChanged(this, EventArgs.Empty);
        if (gameCommunityApi is not null)
        {
            _cloudLibrary = new Games.LauncherCloudLibraryCoordinator(
                launcherAuth,
                gameCommunityApi,
                GameCenter.ApplyRemoteLibraryMembership,
                GameCenter.SetCloudLibraryFeedback,
                action =>
                {
                    // Callbacks from the cloud library coordinator are posted to the WPF
                    // dispatcher with BeginInvoke while it is not shutting down, so they never run
                    // synchronously on the calling thread.
                    var dispatcher = System.Windows.Application.Current?.Dispatcher;
                    if (dispatcher is not null &&
                        !dispatcher.HasShutdownStarted &&
                        !dispatcher.HasShutdownFinished)
                    {
                        dispatcher.BeginInvoke(action);
                        return;
                    }
                    // The action runs inline only when no WPF Application exists at all. When an
                    // application exists but its dispatcher has started or finished shutting down,
                    // the action is dropped.
                    if (System.Windows.Application.Current is null)
                    {
                        action();
                    }
                });
            // Membership change requests from the game center go to the coordinator. DisposeAsync
            // removes this handler before it disposes the coordinator.
            GameCenter.LibraryMembershipChangeRequested += _cloudLibrary.ChangeMembership;
        }
        Downloads = new DownloadManagerViewModel(L, downloadManager);
        GameCenter.OpenDownloadsRequested += OpenDownloadsRequested;
        // LAN rooms are available only when the account API object also implements
        // ILauncherLanRoomsApi. Otherwise LanRooms stays null and the LAN handlers below do
        // nothing.
        if (accountApi is Api.ILauncherLanRoomsApi lanRoomsApi)
        {
            LanRooms = new LauncherLanRoomsViewModel(
                L,
                launcherAuth,
                lanRoomsApi,
                gameLibrary,
                openManagedJoin: slug =>
                {
                    // Joining a managed room switches to GameCenter first and then hands the slug
                    // to the game center as a game deep link.
                    Navigate("GameCenter");
                    GameCenter.RequestDeepLink(new Core.Games.LauncherDeepLink(
                        Core.Games.LauncherDeepLinkKind.Game,
                        slug));
                },
                openConversation: OpenLanChat);
        }
        GameCenter.OpenLibraryRequested += OpenLibraryRequested;
        GameCenter.OpenServersRequested += OpenServersRequested;
        // Groups the server list view by each item's GameName property.
        GameCenter.ServerView.GroupDescriptions.Add(new PropertyGroupDescription("GameName"));
        Portal = new PortalHubViewModel(L, portal);
        // Account receives Dns.ReloadCatalog as a callback, ImportManagedCredentialAsync for
        // imports into TunnelProfiles, and the logout hook below.
        Account = new RemoteAccountViewModel(
            L,
            launcherAuth,
            launcherComposition,
            accountApi,
            credentialApi,
            dnsCatalog,
            () => Dns.ReloadCatalog(),
            ImportManagedCredentialAsync,
            async (token) =>
            {
                // On logout, private state in Support, GameCenter and Beshkan is cleared first,
                // and an existing Beshkan connection is awaited to disconnect. Only then does the
                // optional beforeLogout hook run with the token.
                Support.ClearPrivateState();
                GameCenter.ClearPrivateState();
                Beshkan.ClearPrivateState();
                if (BeshkanConnection is not null)
                {
                    await BeshkanConnection.DisconnectAsync();
                }

                if (beforeLogout is not null)
                {
                    await beforeLogout(token);
                }
            });
        Account.PropertyChanged += AccountPropertyChanged;
        // Preferences get a view model only when a preference state object is supplied.
        // HasSocialSettings reports which case applies.
        SocialSettings = socialPreferenceState is null
            ? null
            : new SocialPreferencesViewModel(L, socialPreferenceState);
        NativeNotifications = nativeNotifications;
        if (NativeNotifications is not null)
        {
            NativeNotifications.NavigationRequested += NativeNotificationNavigationRequested;
        }
        // Notification navigation from the account view model and from the native notification
        // center shares one handler.
        Account.NotificationNavigationRequested += NativeNotificationNavigationRequested;
        // Account is the hub. Snapshots feed the game center, LAN rooms and voice, and each
        // completed synchronization feeds the game center, the cloud library refresh, the shell
        // access gate and managed routes.
        Account.SnapshotChanged += GameCenter.ApplySnapshot;
        Account.SnapshotChanged += ApplyLanSnapshot;
        Account.SynchronizationCompleted += GameCenter.ApplySynchronizationResult;
        Account.SynchronizationCompleted += RefreshCloudLibrary;
        Account.SynchronizationCompleted += ValidateShellAccount;
        Account.SynchronizationCompleted += ManagedRoutes.ApplySynchronizationResult;
        Account.SnapshotChanged += Voice.ApplySnapshot;
        Voice.ManagedGameInviteAccepted += ManagedGameInviteAccepted;
        Voice.OwnProfileChanged += GameCenter.ApplyOwnPlaytimeProfile;
        // Profiles are loaded before CollectionChanged is subscribed, so the initial fill raises
        // no IsTunnelProfilesEmpty notifications.
        TunnelProfiles = [];
        LoadTunnelProfiles();
        TunnelProfiles.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsTunnelProfilesEmpty));
        Activity.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsActivityEmpty));
        // Activation events may fire off the UI thread, so their handlers marshal their work to
        // the dispatcher.
        _activationService.CoreStateChanged += CoreStateChanged;
        _activationService.TargetExited += TargetExited;
        L.PropertyChanged += LocalizationChanged;
        _themeService.PropertyChanged += ThemeChanged;
        // The idle monitor exists only with a presence state. Without an injected idle-time source
        // it falls back to WindowsUserIdleTimeSource.
        _presenceIdle = presenceState is null
            ? null
            : new Social.SocialPresenceIdleMonitor(
                presenceState,
                userIdleTimeSource ?? new Social.WindowsUserIdleTimeSource());
    }

    public LocalizationService L { get; }
    public ObservableCollection<TargetCardViewModel> Targets { get; }
    public ICollectionView FilteredTargets { get; }
    public ObservableCollection<TunnelProfileItemViewModel> TunnelProfiles { get; }
    public DnsToolsViewModel Dns { get; }
    public GameBoosterViewModel Booster { get; }
    public SocialVoiceViewModel Voice { get; }
    public SupportCenterViewModel Support { get; }
    public CommerceCenterViewModel Commerce { get; }
    public ManagedRouteRecommendationViewModel ManagedRoutes { get; }
    public BeshkanCatalogViewModel Beshkan { get; }
    public LauncherBeshkanViewModel? BeshkanConnection { get; }
    public bool HasBeshkanConnection => BeshkanConnection is not null;
    public GameCenterViewModel GameCenter { get; }
    public DownloadManagerViewModel Downloads { get; }
    public LauncherLanRoomsViewModel? LanRooms { get; }
    /// <summary>
    /// Built inline from L.IsPersian rather than looked up through L's indexer.
    /// </summary>
    public string LanRoomsLabel => L.IsPersian ? "اتاق\u200Cهای LAN" : "LAN rooms";
    public PortalHubViewModel Portal { get; }
    public RemoteAccountViewModel Account { get; }
    public SocialPreferencesViewModel? SocialSettings { get; }
    public NativeNotificationCenterViewModel? NativeNotifications { get; }
    public bool HasSocialSettings => SocialSettings is not null;
    public RelayCommand NavigateCommand { get; }
    public RelayCommand OpenCommunityPortalCommand { get; }
    public RelayCommand OpenRoutePlansCommand { get; }
    public RelayCommand FilterCommand { get; }
    public RelayCommand ToggleThemeCommand { get; }
    public AsyncRelayCommand ToggleLanguageCommand { get; }
    public RelayCommand ToggleSidebarCommand { get; }
    public RelayCommand SetThemeCommand { get; }
    public AsyncRelayCommand SetLanguageCommand { get; }
    public AsyncRelayCommand StopAllCommand { get; }
    public RelayCommand ClearActivityCommand { get; }
    public RelayCommand OpenGameCenterOnboardingCommand { get; }
    public RelayCommand OpenBeshkanOnboardingCommand { get; }
    public RelayCommand DismissOnboardingCommand { get; }
    public RelayCommand ConnectionHelpCommand { get; }
    public RelayCommand ConnectionUpdatesCommand { get; }

    /// <summary>
    /// Always false, whatever OnboardingVersion holds.
    /// </summary>
    public bool IsOnboardingVisible => false;
    /// <summary>
    /// Recomputed on every read from LauncherBuildInfo.Current().
    /// </summary>
    public string PublicVersionLabel => "PS PLAY " + Updates.LauncherBuildInfo.Current().DisplayVersion;
    /// <summary>
    /// Evaluated fresh on each read, and the captured account is fetched each time.
    /// RefreshAccessGate raises the change notification that bindings depend on.
    /// </summary>
    public bool CanUseLauncher => _accessGate.CanUse(
        Account.IsSignedIn,
        _launcherAuth.CaptureAccount().Account);
    public bool IsConnectionGateVisible => !CanUseLauncher;
    /// <summary>
    /// The retry option shows only for a signed-in account that does not still need profile
    /// completion.
    /// </summary>
    public bool IsConnectionGateRetryVisible =>
        Account.IsSignedIn && !Account.IsProfileRequired;

    public ShellSection CurrentSection => _section;
    public bool IsHomeSelected => _section == ShellSection.Home;
    public bool IsPortalSelected => _section == ShellSection.Portal;
    public bool IsCommerceSelected => _section == ShellSection.Commerce;
    public bool IsCatalogSelected => _section == ShellSection.Catalog;
    public bool IsGameCenterSelected => _section == ShellSection.GameCenter;
    public bool IsGameCatalogSelected => _section == ShellSection.GameCatalog;
    public bool IsServersSelected => _section == ShellSection.Servers;
    public bool IsDownloadsSelected => _section == ShellSection.Downloads;
    public bool IsLanRoomsSelected => _section == ShellSection.LanRooms;
    public bool IsDnsSelected => _section == ShellSection.Dns;
    public bool IsBoosterSelected => _section == ShellSection.Booster;
    public bool IsVoiceSelected => _section == ShellSection.Voice;
    public bool IsSupportSelected => _section == ShellSection.Support;
    public bool IsManagedRoutesSelected => _section == ShellSection.ManagedRoutes;
    public bool IsAccountSelected => _section == ShellSection.Account;
    public bool IsProfilesSelected => _section == ShellSection.Profiles;
    public bool IsActivitySelected => _section == ShellSection.Activity;
    public bool IsSettingsSelected => _section == ShellSection.Settings;
    public bool IsHelpSelected => _section == ShellSection.Help;
    public bool IsHelpVisible => IsHelpSelected;
    /// <summary>
    /// Groups LAN rooms, DNS and booster under one tools flag. Navigate raises it on every section
    /// change.
    /// </summary>
    public bool IsToolsSelected => IsLanRoomsSelected || IsDnsSelected || IsBoosterSelected;
    public bool IsPortalVisible => IsPortalSelected;
    public bool IsCommerceVisible => IsCommerceSelected;
    public bool IsCatalogVisible => IsCatalogSelected;
    /// <summary>
    /// GameCenter and Home both show the game center page.
    /// </summary>
    public bool IsGameCenterVisible => IsGameCenterSelected || IsHomeSelected;
    public bool IsGameCatalogVisible => IsGameCatalogSelected;
    public bool IsServersVisible => IsServersSelected;
    public bool IsDownloadsVisible => IsDownloadsSelected;
    public bool IsLanRoomsVisible => IsLanRoomsSelected;
    public bool IsDnsVisible => IsDnsSelected;
    public bool IsBoosterVisible => IsBoosterSelected;
    public bool IsVoiceVisible => IsVoiceSelected;
    public bool IsSupportVisible => IsSupportSelected;
    public bool IsManagedRoutesVisible => IsManagedRoutesSelected;
    public bool IsAccountVisible => IsAccountSelected;
    public bool IsProfilesVisible => IsProfilesSelected;
    public bool IsActivityVisible => IsActivitySelected;
    public bool IsSettingsVisible => IsSettingsSelected;
    public bool IsAllFilter => _filter == CatalogFilter.All;
    public bool IsLaunchersFilter => _filter == CatalogFilter.Launchers;
    public bool IsWindowsAppsFilter => _filter == CatalogFilter.WindowsApps;
    public bool IsGamesFilter => _filter == CatalogFilter.Games;

    public ObservableCollection<ActivityItemViewModel> Activity { get; } = [];

    /// <summary>
    /// Refresh runs only when SetProperty reports a real change, so setting the same text again
    /// does not refilter.
    /// </summary>
    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                FilteredTargets.Refresh();
            }
        }
    }

    public bool InstalledOnly
    {
        get => _installedOnly;
        set
        {
            if (SetProperty(ref _installedOnly, value))
            {
                FilteredTargets.Refresh();
            }
        }
    }

    /// <summary>
    /// Kept current by the CollectionChanged subscriptions made in the constructor.
    /// </summary>
    public bool IsTunnelProfilesEmpty => TunnelProfiles.Count == 0;
    public bool IsActivityEmpty => Activity.Count == 0;

    /// <summary>
    /// HasTunnelImportFeedback is raised only when the text actually changes. TunnelImportError
    /// below follows the same rule.
    /// </summary>
    public string TunnelImportFeedback
    {
        get => _tunnelImportFeedback;
        private set
        {
            if (SetProperty(ref _tunnelImportFeedback, value))
            {
                OnPropertyChanged(nameof(HasTunnelImportFeedback));
            }
        }
    }

    public string TunnelImportError
    {
        get => _tunnelImportError;
        private set
        {
            if (SetProperty(ref _tunnelImportError, value))
            {
                OnPropertyChanged(nameof(HasTunnelImportError));
            }
        }
    }

    public bool HasTunnelImportFeedback => TunnelImportFeedback.Length > 0;
    public bool HasTunnelImportError => TunnelImportError.Length > 0;
    public string ThemeGlyph => _themeService.ToggleGlyph;
    public bool IsDarkTheme => _themeService.IsDark;
    public bool IsLightTheme => !_themeService.IsDark;
    public bool IsPersian => L.IsPersian;
    public bool IsEnglish => !L.IsPersian;

    /// <summary>
    /// Persists on each real change, then notifies ReduceMotion and its inverse,
    /// IsAmbientMotionEnabled.
    /// </summary>
    public bool ReduceMotion
    {
        get => _settings.ReduceMotion;
        set
        {
            if (_settings.ReduceMotion == value) return;
            _settings.ReduceMotion = value;
            SaveSettings();
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsAmbientMotionEnabled));
        }
    }

    /// <summary>
    /// The internal event fires after the value has been saved, so listeners read the new value.
    /// </summary>
    public bool GameOverlayEnabled
    {
        get => _settings.GameOverlayEnabled;
        set
        {
            if (_settings.GameOverlayEnabled == value) return;
            _settings.GameOverlayEnabled = value;
            SaveSettings();
            OnPropertyChanged();
            GameOverlayEnabledChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsAmbientMotionEnabled => !ReduceMotion;
    public bool IsCompactViewport => _isCompactViewport;
    /// <summary>
    /// A compact viewport forces the sidebar collapsed. For example, at width 900 it is collapsed
    /// even if SidebarCollapsed is false.
    /// </summary>
    public bool IsSidebarCollapsed => _isCompactViewport || _settings.SidebarCollapsed;
    public bool IsSidebarExpanded => !IsSidebarCollapsed;
    /// <summary>
    /// The width is 84 in both states. Notifications are still raised for it when the state
    /// changes.
    /// </summary>
    public GridLength SidebarWidth => new(84);
    public HorizontalAlignment SidebarContentAlignment =>
        IsSidebarCollapsed ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
    public Thickness SidebarPadding => IsSidebarCollapsed
        ? new Thickness(0, 18, 0, 16)
        : new Thickness(18, 18, 18, 16);
    public Thickness ContentMargin => _isCompactViewport
        ? new Thickness(24, 20, 24, 28)
        : new Thickness(40, 28, 38, 28);
    public Thickness SidebarBorderThickness => new(0, 0, 1, 0);
    public string SidebarToggleLabel => L[IsSidebarCollapsed ? "SidebarExpand" : "SidebarCollapse"];
    /// <summary>
    /// For each collapse state, Persian uses the opposite glyph of the pair from English.
    /// </summary>
    public string SidebarToggleGlyph => IsPersian
        ? (IsSidebarCollapsed ? "\uE76B" : "\uE76C")
        : (IsSidebarCollapsed ? "\uE76C" : "\uE76B");

    public bool IsPlayNavigationExpanded
    {
        get => _isPlayNavigationExpanded;
        set => SetProperty(ref _isPlayNavigationExpanded, value);
    }

    public bool IsCommunityNavigationExpanded
    {
        get => _isCommunityNavigationExpanded;
        set => SetProperty(ref _isCommunityNavigationExpanded, value);
    }

    public bool IsNetworkNavigationExpanded
    {
        get => _isNetworkNavigationExpanded;
        set => SetProperty(ref _isNetworkNavigationExpanded, value);
    }

    public bool IsMoreNavigationExpanded
    {
        get => _isMoreNavigationExpanded;
        set => SetProperty(ref _isMoreNavigationExpanded, value);
    }

    public void UpdateViewportWidth(double width)
    {
        // Compact means 0 < width < 1050. A width of 0, as before the first layout, is not
        // compact; 1049.9 is compact, and 1050 is not.
        var compact = width > 0 && width < 1050;
        // Returns early when nothing changes, so a resize within one range raises no
        // notifications.
        if (_isCompactViewport == compact)
        {
            return;
        }

        _isCompactViewport = compact;
        OnPropertyChanged(nameof(IsCompactViewport));
        OnPropertyChanged(nameof(IsSidebarCollapsed));
        OnPropertyChanged(nameof(IsSidebarExpanded));
        OnPropertyChanged(nameof(SidebarWidth));
        OnPropertyChanged(nameof(SidebarContentAlignment));
        OnPropertyChanged(nameof(SidebarPadding));
        OnPropertyChanged(nameof(SidebarToggleLabel));
        OnPropertyChanged(nameof(SidebarToggleGlyph));
        OnPropertyChanged(nameof(ContentMargin));
    }

    public NetworkCoreState CoreState
    {
        get => _coreState;
        private set
        {
            // Dependent properties are notified only on a real state change.
            if (!SetProperty(ref _coreState, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CoreStateLabel));
            OnPropertyChanged(nameof(CoreStateGlyph));
            OnPropertyChanged(nameof(IsCoreOnline));
        }
    }

    /// <summary>
    /// Precedence, from first to last: a connected Beshkan session, then signed out, then an
    /// unreachable portal, then the core state. For example, a signed-in account with a reachable
    /// portal and Starting gives "AgentStarting", while a connected Beshkan session shows
    /// "AgentOnline" even when the core is in Error. Any state other than Online, Starting or Error
    /// maps to "PanelConnectedRouteReady".
    /// </summary>
    public string CoreStateLabel =>
        L[BeshkanConnection?.IsConnected == true
            ? "AgentOnline"
            : !Account.IsSignedIn
                ? "AgentOffline"
                : !Account.IsPortalReachable
                    ? "PanelConnectionUnavailable"
                    : CoreState switch
                    {
                        NetworkCoreState.Online => "AgentOnline",
                        NetworkCoreState.Starting => "AgentStarting",
                        NetworkCoreState.Error => "AgentError",
                        _ => "PanelConnectedRouteReady"
                    }];
    /// <summary>
    /// Depends only on CoreState, unlike CoreStateLabel, which also considers the account and
    /// Beshkan.
    /// </summary>
    public string CoreStateGlyph => CoreState switch
    {
        NetworkCoreState.Online => "✓",
        NetworkCoreState.Starting => "•",
        NetworkCoreState.Error => "!",
        _ => "○"
    };
    public bool IsCoreOnline => CoreState == NetworkCoreState.Online;

    /// <summary>
    /// Does nothing when no idle monitor was created.
    /// </summary>
    public void SetLauncherWindowActive(bool active) => _presenceIdle?.SetWindowActive(active);

    public void HandleDeepLink(Core.Games.LauncherDeepLink deepLink)
    {
        // When the gate is closed, the user is sent to Account and the link is dropped; it is not
        // kept for later.
        ArgumentNullException.ThrowIfNull(deepLink);
        if (!CanUseLauncher)
        {
            Navigate("Account");
            return;
        }

        // Server links open Servers and all other kinds open GameCenter. Navigation happens before
        // the link is handed over.
        Navigate(deepLink.Kind == Core.Games.LauncherDeepLinkKind.Server
            ? "Servers"
            : "GameCenter");
        GameCenter.RequestDeepLink(deepLink);
    }

    public void HandleInvalidDeepLink(string errorCode)
    {
        // Navigate refuses GameCenter while the gate is closed, but the error is still reported to
        // the game center in that case.
        Navigate("GameCenter");
        GameCenter.ReportInvalidDeepLink(errorCode);
    }

    private void Navigate(object? route)
    {
        // Unparseable routes are ignored silently. TryParse accepts both strings and other route
        // objects.
        if (!ShellNavigationContract.TryParse(route, out var destination)) return;
        // While the gate is closed, only Support, Account, Settings and Help can be reached; every
        // other destination returns here with no feedback.
        var unauthenticatedSecondaryRoute = !CanUseLauncher &&
            destination is not (ShellSection.Support or ShellSection.Account or
                ShellSection.Settings or ShellSection.Help);
        if (unauthenticatedSecondaryRoute) return;
        // Some destinations are websites. They open in the portal and leave the current section
        // unchanged.
        if (ShellNavigationContract.WebsiteDestination(destination) is { } destinationWebsite)
        {
            _portal.Open(destinationWebsite);
            return;
        }
        destination = ShellNavigationContract.Normalize(destination);
        // LAN rooms refresh whenever this route is requested and the command can run, even if
        // LanRooms is already the current section.
        if (destination == ShellSection.LanRooms &&
            LanRooms?.RefreshCommand.CanExecute(null) == true)
        {
            LanRooms.RefreshCommand.Execute(null);
        }
        // Re-selecting the current section after normalization raises nothing.
        if (_section == destination)
        {
            return;
        }

        // Every selected and visible flag depends on _section, so all of them are raised.
        // IsHomeSelected also changes IsGameCenterVisible, which is in the list.
        _section = destination;
        ExpandNavigationFor(destination);
        OnPropertyChanged(nameof(CurrentSection));
        OnPropertyChanged(nameof(IsHomeSelected));
        OnPropertyChanged(nameof(IsPortalSelected));
        OnPropertyChanged(nameof(IsCommerceSelected));
        OnPropertyChanged(nameof(IsCatalogSelected));
        OnPropertyChanged(nameof(IsGameCenterSelected));
        OnPropertyChanged(nameof(IsGameCatalogSelected));
        OnPropertyChanged(nameof(IsServersSelected));
        OnPropertyChanged(nameof(IsDownloadsSelected));
        OnPropertyChanged(nameof(IsLanRoomsSelected));
        OnPropertyChanged(nameof(IsDnsSelected));
        OnPropertyChanged(nameof(IsBoosterSelected));
        OnPropertyChanged(nameof(IsVoiceSelected));
        OnPropertyChanged(nameof(IsSupportSelected));
        OnPropertyChanged(nameof(IsManagedRoutesSelected));
        OnPropertyChanged(nameof(IsAccountSelected));
        OnPropertyChanged(nameof(IsProfilesSelected));
        OnPropertyChanged(nameof(IsActivitySelected));
        OnPropertyChanged(nameof(IsSettingsSelected));
        OnPropertyChanged(nameof(IsPortalVisible));
        OnPropertyChanged(nameof(IsCommerceVisible));
        OnPropertyChanged(nameof(IsCatalogVisible));
        OnPropertyChanged(nameof(IsGameCenterVisible));
        OnPropertyChanged(nameof(IsGameCatalogVisible));
        OnPropertyChanged(nameof(IsServersVisible));
        OnPropertyChanged(nameof(IsDownloadsVisible));
        OnPropertyChanged(nameof(IsLanRoomsVisible));
        OnPropertyChanged(nameof(IsDnsVisible));
        OnPropertyChanged(nameof(IsBoosterVisible));
        OnPropertyChanged(nameof(IsVoiceVisible));
        OnPropertyChanged(nameof(IsSupportVisible));
        OnPropertyChanged(nameof(IsManagedRoutesVisible));
        OnPropertyChanged(nameof(IsAccountVisible));
        OnPropertyChanged(nameof(IsProfilesVisible));
        OnPropertyChanged(nameof(IsActivityVisible));
        OnPropertyChanged(nameof(IsSettingsVisible));
        OnPropertyChanged(nameof(IsHelpSelected));
        OnPropertyChanged(nameof(IsHelpVisible));
        OnPropertyChanged(nameof(IsToolsSelected));
    }

    private void ExpandNavigationFor(ShellSection destination)
    {
        // Only opens groups and never closes the others. Any section not listed, such as Home,
        // Commerce, Support, Settings or Help, opens the More group.
        switch (destination)
        {
            case ShellSection.Portal:
            case ShellSection.GameCenter:
            case ShellSection.GameCatalog:
            case ShellSection.Servers:
            case ShellSection.Downloads:
            case ShellSection.LanRooms:
                IsPlayNavigationExpanded = true;
                break;
            case ShellSection.Voice:
            case ShellSection.Account:
                IsCommunityNavigationExpanded = true;
                break;
            case ShellSection.Catalog:
            case ShellSection.Dns:
            case ShellSection.Booster:
            case ShellSection.ManagedRoutes:
            case ShellSection.Profiles:
                IsNetworkNavigationExpanded = true;
                break;
            default:
                IsMoreNavigationExpanded = true;
                break;
        }
    }

    private void CompleteOnboarding(ShellSection destination)
    {
        // Records onboarding as completed and saves it before navigating, so completion is stored
        // even when the gate then refuses the destination.
        _settings.OnboardingVersion = 1;
        SaveSettings();
        OnPropertyChanged(nameof(IsOnboardingVisible));
        // Goes back through Navigate by enum name, so parsing, the gate and normalization all
        // still apply.
        Navigate(destination.ToString());
    }

    private void SetFilter(string? filter)
    {
        // Parsing ignores case, so "games" selects Games. A failed parse leaves the filter and the
        // view untouched.
        if (!Enum.TryParse<CatalogFilter>(filter, true, out var parsed))
        {
            return;
        }

        _filter = parsed;
        OnPropertyChanged(nameof(IsAllFilter));
        OnPropertyChanged(nameof(IsLaunchersFilter));
        OnPropertyChanged(nameof(IsWindowsAppsFilter));
        OnPropertyChanged(nameof(IsGamesFilter));
        FilteredTargets.Refresh();
    }

    /// <summary>
    /// Checks are applied in order: installed-only, then category, then search. For example, with
    /// the Games filter and search "steam", a Launcher card named "Steam" fails the category check
    /// and is hidden.
    /// </summary>
    private bool FilterTarget(object candidate)
    {
        if (candidate is not TargetCardViewModel target)
        {
            return false;
        }

        if (InstalledOnly && !target.IsInstalled)
        {
            return false;
        }

        var categoryMatches = _filter switch
        {
            CatalogFilter.Launchers => target.Category == TargetCategory.Launcher,
            CatalogFilter.WindowsApps => target.Category == TargetCategory.WindowsApp,
            CatalogFilter.Games => target.Category == TargetCategory.Game,
            _ => true
        };
        if (!categoryMatches)
        {
            return false;
        }

        // An empty search matches everything. Otherwise the match is a substring match under the
        // current culture, ignoring case.
        return SearchText.Length == 0 ||
            target.DisplayName.Contains(SearchText, StringComparison.CurrentCultureIgnoreCase);
    }

    private void LoadTunnelProfiles()
    {
        // Any exception, whether from Load or during enumeration, is logged as an error activity.
        // Profiles added before the failure stay in the list.
        try
        {
            foreach (var profile in _tunnelProfileStore.Load())
            {
                TunnelProfiles.Add(CreateTunnelProfileItem(profile));
            }
        }
        catch
        {
            AddActivity(L["TunnelStoreError"], true);
        }
    }

    /// <summary>
    /// Each item gets DeleteTunnelProfileAsync as its delete callback.
    /// </summary>
    private TunnelProfileItemViewModel CreateTunnelProfileItem(TunnelProfile model) => new(
        model,
        L,
        DeleteTunnelProfileAsync);

    private async Task ImportManagedCredentialAsync(
        Api.LauncherServiceInstanceSummary service,
        Api.LauncherManagedCredentialReference credential,
        CancellationToken cancellationToken)
    {
        var displayName = ManagedProfileDisplayName(service);
        // A credential with a zone id goes through the LAN import; without one, the plain import
        // is used. Exceptions from either import are not caught here and reach the account view
        // model.
        var imported = credential.ZoneId is { } zoneId
            ? await _managedCredentialProvisioning.ImportLanAndStoreAsync(
                service.Id,
                credential.Id,
                zoneId,
                displayName,
                cancellationToken)
            : await _managedCredentialProvisioning.ImportAndStoreAsync(
                service.Id,
                credential.Id,
                displayName,
                cancellationToken);
        // Reloads the whole store instead of appending the imported profile, so the list mirrors
        // what was actually persisted.
        var stored = _tunnelProfileStore.Load();
        // The collection and messages are bound to the UI, so they are replaced on the dispatcher.
        // Any earlier import error is cleared and the feedback text is set.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            TunnelProfiles.Clear();
            foreach (var profile in stored)
            {
                TunnelProfiles.Add(CreateTunnelProfileItem(profile));
            }

            TunnelImportFeedback = L["TunnelImportedNeedsBroker"];
            TunnelImportError = string.Empty;
            AddActivity(L["EventTunnelStored"] + " " + imported.Name, false);
        });
    }

    private string ManagedProfileDisplayName(Api.LauncherServiceInstanceSummary service)
    {
        // Uses a placeholder when the service has no server yet, and appends the region only when
        // it is non-blank.
        var server = service.Server?.DisplayName ?? L["ManagedServiceServerPending"];
        var label = string.IsNullOrWhiteSpace(service.Server?.Region)
            ? server
            : server + " · " + service.Server.Region;
        // Slashes become dashes, control and bidirectional formatting characters are removed, and
        // at most 80 characters are kept before trimming. For example, "Frankfurt/2" in region
        // "EU" becomes "Frankfurt-2 · EU".
        var bounded = new string(label
            .Select(character => character is '/' or '\\' ? '-' : character)
            .Where(character => !char.IsControl(character) && !IsBidiControl(character))
            .Take(80)
            .ToArray())
            .Trim();
        // If nothing is left after cleaning, a fixed name is used.
        return bounded.Length == 0 ? "PS Play managed access" : bounded;
    }

    /// <summary>
    /// These format characters are not in the Cc category, so char.IsControl alone would keep them.
    /// </summary>
    private static bool IsBidiControl(char value) =>
        value is '\u061C' or '\u200E' or '\u200F' or '\u202A' or '\u202B' or
            '\u202C' or '\u202D' or '\u202E' or '\u2066' or '\u2067' or
            '\u2068' or '\u2069';

    private Task DeleteTunnelProfileAsync(TunnelProfileItemViewModel item)
    {
        // An item that is no longer in the list is ignored. Its index is recorded so a failed save
        // can put it back in the same position.
        var index = TunnelProfiles.IndexOf(item);
        if (index < 0)
        {
            return Task.CompletedTask;
        }

        TunnelProfiles.Remove(item);
        try
        {
            SaveTunnelProfiles();
            TunnelImportError = string.Empty;
        }
        catch
        {
            // Reinserting keeps the list in step with the store that failed to save. Feedback is
            // cleared so only the error shows.
            TunnelProfiles.Insert(index, item);
            TunnelImportFeedback = string.Empty;
            TunnelImportError = L["TunnelImportInvalid"] + " [store_error]";
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Toggles by the card's current state: an active card is deactivated, and any other card is
    /// activated. Each branch sets a transitional state first, then sets the final state on the
    /// dispatcher once the service call ends.
    /// </summary>
    private async Task ToggleTargetAsync(TargetCardViewModel target)
    {
        if (target.IsActive)
        {
            target.SetStopping();
            try
            {
                await _activationService.DeactivateAsync(target.Id);
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    target.SetOff();
                    AddActivity(L["EventDeactivated"] + " " + target.DisplayName, false);
                });
            }
            catch
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    target.SetError("ErrorStopFailed");
                    AddActivity(L["EventError"] + " " + target.DisplayName + " [stop_failed]", true);
                });
            }

            return;
        }

        target.SetStarting();
        try
        {
            await _activationService.ActivateAsync(target.Target);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                target.SetActive();
                AddActivity(L["EventActivated"] + " " + target.DisplayName, false);
            });
        }
        catch (TargetActivationException exception)
        {
            // Known activation codes map to localization keys. Two Discord codes share one
            // message, and any unknown code falls back to "ErrorCore". The raw code is still
            // written to the activity log.
            var key = exception.Code switch
            {
                "no_profile" => "ErrorNoProfile",
                "not_installed" => "ErrorNotInstalled",
                "tun_pending" => "ErrorTunPending",
                "adapter_pending" => "ErrorAdapterPending",
                "insecure_vless" => "ErrorInsecureVless",
                "profile_in_use" => "ErrorProfileInUse",
                "discord_running" => "ErrorDiscordRunning",
                "discord_launch_failed" => "ErrorDiscordLaunch",
                "discord_adapter_failed" or "internal_proxy_auth" => "ErrorDiscordAdapter",
                "stop_failed" => "ErrorStopFailed",
                _ => "ErrorCore"
            };
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                target.SetError(key);
                AddActivity($"{L["EventError"]} {target.DisplayName} [{exception.Code}]", true);
            });
        }
        catch
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                target.SetError("ErrorCore");
                AddActivity(L["EventError"] + " " + target.DisplayName + " [unexpected]", true);
            });
        }
    }

    private async Task StopAllAsync()
    {
        // The active cards are captured before the await, so the reset below still knows which
        // cards were stopping after their states have changed.
        var stopping = Targets.Where(target => target.IsActive).ToList();
        foreach (var target in stopping)
        {
            target.SetStopping();
        }

        try
        {
            await _activationService.StopAllAsync();
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                foreach (var target in Targets)
                {
                    // After a successful stop-all, the targets marked stopping above and Active,
                    // Error and both pending states are reset to Off. Any other state is left untouched.
                    if (stopping.Contains(target) || target.State is TargetState.Active or TargetState.Error or TargetState.TunPending or TargetState.AdapterPending)
                    {
                        target.SetOff();
                    }
                }
            });
        }
        catch
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Targets.FirstOrDefault(target => target.Id == "discord")?.SetError("ErrorStopFailed");
                AddActivity(L["EventError"] + " Discord [stop_failed]", true);
            });
        }
    }

    /// <summary>
    /// Toggles to the opposite of the current theme by name, through SetTheme.
    /// </summary>
    private void ToggleTheme() => SetTheme(_themeService.IsDark ? "Light" : "Dark");

    private void SetTheme(string? theme)
    {
        // The saved value is what the service reports after Apply, not the raw argument.
        _themeService.Apply(theme);
        _settings.Theme = _themeService.Current;
        SaveSettings();
    }

    /// <summary>
    /// Switches between exactly two cultures, Persian and US English.
    /// </summary>
    private Task ToggleLanguageAsync() => SetLanguageAsync(L.IsPersian ? "en-US" : "fa-IR");

    private void ToggleSidebar()
    {
        // Flips the saved preference. While the viewport is compact the sidebar stays collapsed,
        // but the preference still changes and is saved.
        _settings.SidebarCollapsed = !_settings.SidebarCollapsed;
        SaveSettings();
        OnPropertyChanged(nameof(IsSidebarCollapsed));
        OnPropertyChanged(nameof(IsSidebarExpanded));
        OnPropertyChanged(nameof(SidebarWidth));
        OnPropertyChanged(nameof(SidebarContentAlignment));
        OnPropertyChanged(nameof(SidebarPadding));
        OnPropertyChanged(nameof(SidebarToggleLabel));
        OnPropertyChanged(nameof(SidebarToggleGlyph));
    }

    private async Task SetLanguageAsync(string? language)
    {
        var previous = L.CultureName;
        L.SetCulture(language);
        // If SetCulture leaves the culture name unchanged (compared without regard to case),
        // nothing is saved and the server locale is not synchronized.
        if (string.Equals(previous, L.CultureName, StringComparison.OrdinalIgnoreCase)) return;
        _settings.Language = L.CultureName;
        SaveSettings();
        OnPropertyChanged(nameof(IsPersian));
        OnPropertyChanged(nameof(IsEnglish));
        // The server receives only the two-letter language, "fa" or "en", not the full culture
        // name.
        await Account.SynchronizeLocaleAsync(L.IsPersian ? "fa" : "en");
    }

    private void SaveSettings()
    {
        try
        {
            _settingsStore.Save(_settings);
        }
        catch
        {
            // Keep the in-memory choice if durable persistence is unavailable.
        }
    }

    private void SaveTunnelProfiles()
    {
        // Writes the full current list. This method does not catch failures;
        // DeleteTunnelProfileAsync rolls back on them.
        _tunnelProfileStore.Save(TunnelProfiles.Select(profile => profile.Model));
    }

    private void AddActivity(string message, bool isError)
    {
        // The newest entry goes first. After the 101st insertion, the oldest entry at the end is
        // removed, so at most 100 remain.
        Activity.Insert(0, new ActivityItemViewModel(DateTimeOffset.Now, message, isError));
        while (Activity.Count > 100)
        {
            Activity.RemoveAt(Activity.Count - 1);
        }
    }

    private void LocalizationChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        // These values are recomputed from L. The filter is refreshed because card names are
        // matched under the current culture.
        OnPropertyChanged(nameof(CoreStateLabel));
        OnPropertyChanged(nameof(IsPersian));
        OnPropertyChanged(nameof(IsEnglish));
        OnPropertyChanged(nameof(SidebarBorderThickness));
        OnPropertyChanged(nameof(SidebarToggleLabel));
        OnPropertyChanged(nameof(SidebarToggleGlyph));
        FilteredTargets.Refresh();
    }

    private void CoreStateChanged(object? sender, NetworkCoreState state)
    {
        // Posted without awaiting, so the caller's thread is never blocked.
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            CoreState = state;
            // A core error moves every Active or pending card to the core error state. Cards that
            // are off or stopping keep their state.
            if (state == NetworkCoreState.Error)
            {
                foreach (var target in Targets.Where(target =>
                    target.State is TargetState.Active or TargetState.TunPending or TargetState.AdapterPending))
                {
                    target.SetError("ErrorCore");
                }
            }
        });
    }

    private void ConnectGameAccount()
    {
        // Account can be reached even while the gate is closed, and then Account's connect command
        // runs.
        Navigate("Account");
        Account.ConnectCommand.Execute(null);
    }
    private void OpenDownloadsRequested(object? sender, EventArgs e) =>
        Navigate("Downloads");
    private void OpenLibraryRequested(object? sender, EventArgs e) =>
        Navigate("GameCenter");
    private void OpenServersRequested(object? sender, EventArgs e) => Navigate("Servers");
    /// <summary>
    /// Does nothing when no cloud library coordinator was created.
    /// </summary>
    private void RefreshCloudLibrary(Api.LauncherCompositionResult result) =>
        _cloudLibrary?.Refresh();
    private void ValidateShellAccount(Api.LauncherCompositionResult result)
    {
        // The gate is reset when the account needs profile completion or the snapshot says it is
        // not authenticated.
        if (result.State == Api.LauncherRemoteState.ProfileRequired ||
            result.Snapshot?.Authenticated == false)
        {
            _accessGate.Reset();
        }

        // Ready requires a Fresh state, an authenticated snapshot, and a user whose
        // RequiresProfileCompletion is exactly false. A missing user or snapshot makes the result
        // false.
        var ready = result.State == Api.LauncherRemoteState.Fresh &&
            result.Snapshot?.Authenticated == true &&
            result.Snapshot.User?.RequiresProfileCompletion == false;
        _accessGate.Observe(
            Account.IsSignedIn,
            _launcherAuth.CaptureAccount().Account,
            ready);
        // A second observation with ready set to false follows, and then the gate properties are
        // re-raised.
        RefreshAccessGate();

        // When ready, a Beshkan connection that has no instances yet is refreshed, provided its
        // command can run.
        if (ready &&
            BeshkanConnection is { HasInstances: false } beshkan &&
            beshkan.RefreshCommand.CanExecute(null))
        {
            beshkan.RefreshCommand.Execute(null);
        }
    }

    private void RefreshAccessGate()
    {
        // Observes the current account with ready set to false, then raises every gate-dependent
        // property so bindings re-read CanUseLauncher.
        _accessGate.Observe(
            Account.IsSignedIn,
            _launcherAuth.CaptureAccount().Account,
            false);
        OnPropertyChanged(nameof(CanUseLauncher));
        OnPropertyChanged(nameof(IsConnectionGateVisible));
        OnPropertyChanged(nameof(IsConnectionGateRetryVisible));
    }

    private void ThemeChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(ThemeGlyph));
        OnPropertyChanged(nameof(IsDarkTheme));
        OnPropertyChanged(nameof(IsLightTheme));
    }

    private void BeshkanConnectionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // CoreStateLabel gives the Beshkan connection first precedence, so it must update whenever
        // IsConnected changes.
        if (e.PropertyName == nameof(LauncherBeshkanViewModel.IsConnected))
        {
            OnPropertyChanged(nameof(CoreStateLabel));
        }
    }

    private void ApplyLanSnapshot(Api.LauncherCompositionSnapshot? snapshot)
    {
        // A null snapshot, or one without games, passes an empty list. Nothing happens without LAN
        // rooms.
        LanRooms?.ApplyGames(snapshot?.Games ?? Array.Empty<Api.LauncherGameSummary>());
    }

    private void OpenLanChat(Guid conversation)
    {
        // Room chat is not opened while the gate is closed.
        if (!CanUseLauncher)
        {
            return;
        }

        try
        {
            // The conversation id is turned into a portal chat policy, which a new system launcher
            // opens.
            var policy = Services.Portal.LauncherChatManagementPolicy.Resolve(conversation);
            new Portal.SystemExternalPortalLauncher().Open(policy);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure other than OutOfMemoryException is written to the activity log as an
            // error instead of propagating.
            AddActivity(
                L.IsPersian
                    ? "مرورگر گفتگو باز نشد؛ دوباره تلاش کنید."
                    : "Unable to open room chat. Please retry.",
                true);
        }
    }

    private void BoosterSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the three memory-care properties are persisted; any other booster change is
        // ignored.
        if (e.PropertyName is not (nameof(GameBoosterViewModel.MemoryCareEnabled) or
            nameof(GameBoosterViewModel.MemoryPressureThreshold) or
            nameof(GameBoosterViewModel.MemoryIntervalMinutes)))
        {
            return;
        }

        // All three values are copied together, whichever one changed.
        _settings.MemoryCareEnabled = Booster.MemoryCareEnabled;
        _settings.MemoryCarePressureThreshold = Booster.MemoryPressureThreshold;
        _settings.MemoryCareIntervalMinutes = Booster.MemoryIntervalMinutes;
        SaveSettings();
    }

    private void NativeNotificationNavigationRequested(
        object? sender,
        NativeNotificationNavigationEventArgs e)
    {
        // Friends, voice and game-invite notifications open Voice; every other destination opens
        // Account.
        Navigate(
            e.Destination is NativeNotificationDestination.Friends
                or NativeNotificationDestination.Voice or NativeNotificationDestination.GameInvites
                ? "Voice"
                : "Account");
        // The window is asked to restore after the section switch. Voice is then refreshed when
        // its command allows it.
        RestoreWindowRequested?.Invoke(this, e);
        if (Voice.RefreshCommand.CanExecute(null))
        {
            Voice.RefreshCommand.Execute(null);
        }
    }

    private void AccountPropertyChanged(
        object? sender,
        PropertyChangedEventArgs eventArgs)
    {
        // Sign-in and profile-required changes alter the gate's inputs, so it is observed again.
        if (eventArgs.PropertyName is nameof(RemoteAccountViewModel.IsSignedIn) or
            nameof(RemoteAccountViewModel.IsProfileRequired))
        {
            RefreshAccessGate();
        }

        // Sign-in and portal reachability feed CoreStateLabel, so the label is re-raised.
        // IsSignedIn triggers both blocks.
        if (eventArgs.PropertyName is nameof(RemoteAccountViewModel.IsSignedIn) or
            nameof(RemoteAccountViewModel.IsPortalReachable))
        {
            OnPropertyChanged(nameof(CoreStateLabel));
        }
    }

    private void TargetExited(object? sender, string targetId)
    {
        // Marshaled to the dispatcher without awaiting. An unknown target id is ignored.
        Application.Current.Dispatcher.InvokeAsync(() =>
            Targets.FirstOrDefault(item => item.Id == targetId)?.SetOff());
    }

    private async void ManagedGameInviteAccepted(object? sender, ManagedGameInviteAcceptedEventArgs eventArgs)
    {
        // Being an async void event handler, any exception here would reach the dispatcher, so all
        // exceptions are caught and discarded.
        try
        {
            if (!CanUseLauncher)
            {
                return;
            }

            // Servers is shown before the invite launch is awaited.
            Navigate("Servers");
            await GameCenter.LaunchManagedInviteAsync(eventArgs.Action);
        }
        catch (Exception)
        {
        }
    }

    private void CatalogArtworkChanged(object? sender, EventArgs args)
    {
        if (BeshkanConnection is null)
        {
            return;
        }

        // Builds a slug-to-icon map, ignoring case, from catalog games that have an icon. The
        // first game for each slug wins, so "dayz" and "DayZ" share one entry.
        var artwork = GameCenter.CatalogGames
            .Where(game => game.IconUri is not null)
            .GroupBy(game => game.Slug, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.First().IconUri!,
                StringComparer.OrdinalIgnoreCase);
        // Beshkan card images overwrite catalog icons with the same slug, so they take precedence.
        foreach (var application in Beshkan.Applications)
        {
            if (application.CardImage is { } cardIconSource)
            {
                artwork[application.Slug] = cardIconSource;
            }
        }

        BeshkanConnection.SetApplicationArtwork(artwork);
    }

    public async ValueTask DisposeAsync()
    {
        // Handlers are detached before their sources are disposed, so no callback reaches a
        // half-disposed object.
        GameCenter.CatalogGames.CollectionChanged -= CatalogArtworkChanged;
        Beshkan.ArtworkChanged -= CatalogArtworkChanged;
        _presenceIdle?.Dispose();
        if (NativeNotifications is not null)
        {
            NativeNotifications.NavigationRequested -= NativeNotificationNavigationRequested;
        }
        Account.NotificationNavigationRequested -= NativeNotificationNavigationRequested;
        Account.SynchronizationCompleted -= RefreshCloudLibrary;
        Account.SynchronizationCompleted -= ValidateShellAccount;
        GameCenter.OpenDownloadsRequested -= OpenDownloadsRequested;
        GameCenter.OpenLibraryRequested -= OpenLibraryRequested;
        GameCenter.OpenServersRequested -= OpenServersRequested;
        L.PropertyChanged -= LocalizationChanged;
        _themeService.PropertyChanged -= ThemeChanged;
        _activationService.CoreStateChanged -= CoreStateChanged;
        _activationService.TargetExited -= TargetExited;
        // Each disposal is wrapped separately, so one failure does not stop the rest of the
        // cleanup.
        var cleanupFailures = new List<Exception>();
        if (BeshkanConnection is not null)
        {
            BeshkanConnection.PropertyChanged -= BeshkanConnectionChanged;
            // Beshkan, the cloud library and then Booster are disposed in that order. Later steps
            // continue with ConfigureAwait(false), so they may run off the UI thread.
            try { await BeshkanConnection.DisposeAsync(); }
            catch (Exception ex) { cleanupFailures.Add(ex); }
        }
        if (_cloudLibrary is not null)
        {
            GameCenter.LibraryMembershipChangeRequested -= _cloudLibrary.ChangeMembership;
            try { await _cloudLibrary.DisposeAsync().ConfigureAwait(false); }
            catch (Exception ex) { cleanupFailures.Add(ex); }
        }
        try
        {
            Booster.PropertyChanged -= BoosterSettingsChanged;
            await Booster.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex) { cleanupFailures.Add(ex); }
        try { Dns.Dispose(); }
        catch (Exception ex) { cleanupFailures.Add(ex); }
        try
        {
            Voice.ManagedGameInviteAccepted -= ManagedGameInviteAccepted;
            Voice.OwnProfileChanged -= GameCenter.ApplyOwnPlaytimeProfile;
            Account.SnapshotChanged -= Voice.ApplySnapshot;
            await Voice.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex) { cleanupFailures.Add(ex); }
        try { await Support.DisposeAsync().ConfigureAwait(false); }
        catch (Exception ex) { cleanupFailures.Add(ex); }
        try
        {
            Account.SnapshotChanged -= ApplyLanSnapshot;
            if (LanRooms is not null)
                await LanRooms.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex) { cleanupFailures.Add(ex); }
        try
        {
            Account.SynchronizationCompleted -= ManagedRoutes.ApplySynchronizationResult;
            await ManagedRoutes.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex) { cleanupFailures.Add(ex); }
        try { Beshkan.Dispose(); }
        catch (Exception ex) { cleanupFailures.Add(ex); }
        try
        {
            Account.SnapshotChanged -= GameCenter.ApplySnapshot;
            Account.SynchronizationCompleted -= GameCenter.ApplySynchronizationResult;
            GameCenter.Dispose();
        }
        catch (Exception ex) { cleanupFailures.Add(ex); }
        try { Downloads.Dispose(); }
        catch (Exception ex) { cleanupFailures.Add(ex); }
        try { Portal.Dispose(); }
        catch (Exception ex) { cleanupFailures.Add(ex); }
        try { Commerce.Dispose(); }
        catch (Exception ex) { cleanupFailures.Add(ex); }
        try
        {
            Account.PropertyChanged -= AccountPropertyChanged;
            Account.Dispose();
        }
        catch (Exception ex) { cleanupFailures.Add(ex); }
        try { SocialSettings?.Dispose(); }
        catch (Exception ex) { cleanupFailures.Add(ex); }
        try { await _activationService.DisposeAsync().ConfigureAwait(false); }
        catch (Exception ex) { cleanupFailures.Add(ex); }
        if (_playtimeObserver is not null)
        {
            try { await _playtimeObserver.DisposeAsync().ConfigureAwait(false); }
            catch (Exception ex) { cleanupFailures.Add(ex); }
        }
        // All failures collected along the way are rethrown together at the end.
        if (cleanupFailures.Count > 0)
        {
            throw new AggregateException(
                "One or more PS Play cleanup operations failed.",
                cleanupFailures);
        }
    }

    public async Task InitializeAsync()
    {
        // Voice initialization starts first and runs alongside the account and preference setup.
        // It is awaited last, so its failure surfaces only after the other steps finish.
        var voiceInitialization = Voice.InitializeAsync();
        await Account.InitializeAsync();
        if (SocialSettings is not null)
        {
            await SocialSettings.InitializeAsync();
        }

        var language = L.IsPersian ? "fa" : "en";
        // The locale is pushed only for a signed-in account whose stored locale differs exactly
        // from the current "fa" or "en".
        if (Account.IsSignedIn && !string.Equals(
            Account.AccountLocale,
            language,
            StringComparison.Ordinal))
        {
            await Account.SynchronizeLocaleAsync(language);
        }

        await voiceInitialization;
    }
}
