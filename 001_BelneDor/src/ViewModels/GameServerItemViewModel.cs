/*
 * Presents one catalog game server as a bindable item. It wraps a server summary and an optional
 * game summary, derives display labels from them, and decides when Play is enabled. RefreshState
 * is the central recomputation: it inspects the local installation, probes the running process,
 * validates the player name for the "dayz" slug and picks one status message. The constructor,
 * localization changes, account name changes and mod-manager readiness events all feed into it.
 * PlayAsync launches through the library on a worker thread and then records a recent launch.
 * Preference toggles go through an injected delegate, and a failed toggle or recent mark is kept
 * so Retry can replay it.
 */
using BelneDor.Core.Games;
using BelneDor.Services;
using BelneDor.Services.Api;
using BelneDor.Services.Games;
using BelneDor.Services.Guard;
using System.Globalization;

namespace BelneDor.ViewModels;

/// <summary>
/// Disposable only because it may own a DayZModManagerViewModel and subscribe to its
/// ReadinessChanged event.
/// </summary>
public sealed class GameServerItemViewModel : ObservableObject, IDisposable
{
    private readonly LocalizationService _localizer;
    private readonly IGameLibraryOperations _library;
    private readonly LauncherGameServerSummary _server;
    private readonly LauncherGameSummary? _game;
    /// <summary>
    /// Saves one preference change for a server id. The returned preference replaces every local
    /// flag through ApplyPreference. When null, CanManagePreferences stays false and the toggles do
    /// nothing.
    /// </summary>
    private readonly Func<Guid, LauncherGameServerPreferenceChange, CancellationToken, Task<LauncherGameServerPreference>>? _updatePreference;
    /// <summary>
    /// Marks the server as recently launched. A null result keeps the previous last-launched time.
    /// </summary>
    private readonly Func<Guid, CancellationToken, Task<DateTimeOffset?>>? _markRecent;
    /// <summary>
    /// Called after preferences or the last-launched time change, so the owner can react to the new
    /// values.
    /// </summary>
    private readonly Action? _viewChanged;
    /// <summary>
    /// Takes directory, executable and slug. When null, DefaultServerRunningProbe is used.
    /// </summary>
    private Func<string, string, string, bool>? _runningProbe;
    private readonly IGamePlaytimeObserver? _playtimeObserver;
    /// <summary>
    /// The snapshot time and the clock below are passed together to CanAttemptLaunchAt and
    /// UsesDirectConnectionFallbackAt, so launchability is judged against the snapshot's age.
    /// </summary>
    private readonly DateTimeOffset _snapshotFetchedAt;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Both paths come from the last installation inspection in RefreshState and are null when
    /// nothing is installed.
    /// </summary>
    private string? _runtimeDirectory;
    private string? _runtimeExecutable;
    private bool _isRunning;
    /// <summary>
    /// Readiness cached by RefreshState. CanPlay combines it with conditions that are re-checked on
    /// every read.
    /// </summary>
    private bool _canPlay;
    private bool _isDeepLinkTarget;
    private bool _isAuthenticated;
    private bool _isPreferenceBusy;
    private bool _isLaunchBusy;
    private string _playerName;
    /// <summary>
    /// Written as an out argument of GamePlayerNamePolicy.TryNormalize.
    /// HasPlayerNameValidationError treats any non-null value as an error.
    /// </summary>
    private string? _playerNameErrorCode;
    private GameServerInstallationSource _installationSource;
    /// <summary>
    /// A toggle that has not been saved yet. When it is set, RetryPreferenceAsync replays it in
    /// preference to a recent mark.
    /// </summary>
    private LauncherGameServerPreferenceChange? _lastPreferenceChange;
    /// <summary>
    /// True while a recent-launch mark is pending or has failed, which makes Retry call
    /// MarkRecentAfterAttemptAsync again.
    /// </summary>
    private bool _retryRecent;
    private bool _isFavorite;
    private bool _notifyOnline;
    private bool _notifySlotAvailable;
    private DateTimeOffset? _lastLaunchedAt;

    /// <summary>
    /// Ordinal comparison, so only the exact lowercase slug "dayz" shows this requirement text.
    /// </summary>
    public bool HasDayZSteamRequirement => _server.GameSlug == "dayz";
    public string DayZSteamRequirement => _localizer.IsPersian
        ? "Steam را اجرا و حساب Steam را به لانچر متصل کنید. می‌توانید مسیر نصب سالم DayZ 1.30 از Steam یا پوشهٔ بازی را انتخاب کنید."
        : "Run Steam and link your Steam account to the launcher. Select an existing complete DayZ 1.30 Steam installation or game folder.";

    public bool IsRunning => _isRunning;
    /// <summary>
    /// Running takes precedence over starting, which takes precedence over the normal play label.
    /// </summary>
    public string PlayLabel => _localizer[IsRunning ? "GameRunning" : IsLaunchBusy ? "GameStarting" : "GamePlayOnline"];

    /// <summary>
    /// Raises notifications only when the probe result differs from the stored flag. When the game
    /// stops, RefreshState runs; it calls back here, but that second probe finds no change and
    /// returns early, so the two methods do not loop.
    /// </summary>
    internal void RefreshRunningState()
    {
        var probe = _runningProbe ?? DefaultServerRunningProbe;
        // The paths can be null when no installation was found. The default probe treats null or
        // blank paths as not running.
        var running = probe(_runtimeDirectory!, _runtimeExecutable!, GameSlug);
        if (_isRunning == running) return;
        _isRunning = running;
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(PlayLabel));
        OnPropertyChanged(nameof(CanPlay));
        RaiseCommands();
        // A newly running game only needs the running message. A stopped game needs the full
        // recomputation of _canPlay and the status text.
        if (running) StatusMessage = _localizer["GameRunning"];
        else RefreshState();
    }

    /// <summary>
    /// Asks the shared process tracker whether the game is active. The four listed exception types
    /// count as not running; any other exception propagates to the caller.
    /// </summary>
    private static bool DefaultServerRunningProbe(string directory, string executable, string slug)
    {
        if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(executable)) return false;
        try { return GameRunningProcessTracker.Shared.QueryStatus(directory, executable, slug).IsActive; }
        catch (Exception exception) when (exception is GameLaunchExecutionException or ArgumentException or IOException or UnauthorizedAccessException) { return false; }
    }
    private string _statusMessage = string.Empty;
    private string _errorCode = string.Empty;
    private string _preferenceErrorCode = string.Empty;
    private string _preferenceStatusMessage = string.Empty;
    private string _actionStatusMessage = string.Empty;

    /// <summary>
    /// Only the localizer, library, server and game are required. Every other argument defaults to
    /// absent, which disables the matching feature: preferences, recent marks, mod management or
    /// playtime observation.
    /// </summary>
    internal GameServerItemViewModel(
        LocalizationService localizer,
        IGameLibraryOperations library,
        LauncherGameServerSummary server,
        LauncherGameSummary? game,
        string? initialPlayerName = null,
        Action<string>? validPlayerNameChanged = null,
        LauncherGameServerPreference? preference = null,
        bool isAuthenticated = false,
        Func<Guid, LauncherGameServerPreferenceChange, CancellationToken, Task<LauncherGameServerPreference>>? updatePreference = null,
        Func<Guid, CancellationToken, Task<DateTimeOffset?>>? markRecent = null,
        Action? viewChanged = null,
        IDayZModManagerOperations? dayZModManager = null,
        IReadOnlyList<LauncherDownloadSummary>? downloads = null,
        IGamePlaytimeObserver? playtimeObserver = null,
        DateTimeOffset snapshotFetchedAt = default,
        Func<DateTimeOffset>? clock = null,
        Func<string, string, string, bool>? isGameRunning = null)
    {
        _localizer = localizer;
        _library = library;
        _server = server;
        _runningProbe = isGameRunning;
        _game = game;
        // Guid.Parse throws FormatException when the server id is not a GUID, so construction
        // fails for such servers.
        ServerId = Guid.Parse(server.Id);
        _playerName = initialPlayerName ?? string.Empty;
        _updatePreference = updatePreference;
        _markRecent = markRecent;
        _viewChanged = viewChanged;
        _playtimeObserver = playtimeObserver;
        _snapshotFetchedAt = snapshotFetchedAt;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // A mod manager is created only for the "dayz" slug when a launch descriptor with at least
        // one mod is present. Otherwise ModManager stays null and mod checks are skipped
        // everywhere.
        if (dayZModManager is not null
            && string.Equals(server.GameSlug, "dayz", StringComparison.Ordinal)
            && server.LaunchDescriptor is { } mods && mods.Mods is { Count: > 0 })
        {
            ModManager = new DayZModManagerViewModel(
                localizer, dayZModManager, ServerId, mods,
                downloads ?? Array.Empty<LauncherDownloadSummary>());
            // Any change in mod readiness reruns RefreshState. Dispose removes this handler again.
            ModManager.ReadinessChanged += ModManagerReadinessChanged;
        }
        // The commands must exist before ApplyPreference and RefreshState run below, because both
        // raise CanExecuteChanged on every command through RaiseCommands.
        PlayCommand = new AsyncRelayCommand(_ => PlayAsync(), _ => CanPlay);
        SelectDayZInstallCommand = new AsyncRelayCommand(_ => SelectExistingDayZInstallAsync(), _ => CanSelectExistingDayZInstall);
        CopyAddressCommand = new RelayCommand(_ => CopyAddress(), _ => UsesManualConnection);
        // The new value is computed when the command executes. With IsFavorite true, the change
        // sent is Favorite: false, and the other fields of the change keep their defaults.
        ToggleFavoriteCommand = new AsyncRelayCommand(_ => MutatePreferenceAsync(new LauncherGameServerPreferenceChange(Favorite: !IsFavorite)), _ => CanManagePreferences);
        ToggleNotifyOnlineCommand = new AsyncRelayCommand(_ => MutatePreferenceAsync(new LauncherGameServerPreferenceChange(NotifyOnline: !NotifyOnline)), _ => CanManagePreferences);
        ToggleNotifySlotCommand = new AsyncRelayCommand(_ => MutatePreferenceAsync(new LauncherGameServerPreferenceChange(NotifySlotAvailable: !NotifySlotAvailable)), _ => CanManagePreferences);
        RetryPreferenceCommand = new AsyncRelayCommand(_ => RetryPreferenceAsync(), _ => CanRetryPreference);

        ApplyPreference(preference, isAuthenticated);
        RefreshState();
        // Started after the ReadinessChanged subscription, so a readiness change raised by this
        // first inspection still reaches RefreshState.
        ModManager?.StartInitialInspection();
    }

    public Guid ServerId { get; }
    internal int CatalogPosition { get; init; }
    public string Id => _server.Id;
    public string Name => _server.Name;
    public string GameSlug => _server.GameSlug;
    public string RegionCode => _server.RegionCode ?? string.Empty;
    public string StatusCode => _server.Status;
    public int? LatencyMilliseconds => _server.LatencyMilliseconds;
    public int? Players => _server.Players;
    public int? MaximumPlayers => _server.MaximumPlayers;
    public DateTimeOffset? LastLaunchedAt => _lastLaunchedAt;
    public bool IsStale => _server.StatusStale;
    /// <summary>
    /// Needs both counts known and a positive maximum. For example, 9/10 has a free slot, 10/10 is
    /// full, and 5/0 or an unknown count is neither.
    /// </summary>
    public bool HasAvailableSlot => Players is { } p && MaximumPlayers is { } m && m > 0 && p < m;
    public bool IsFull => Players is { } p && MaximumPlayers is { } m && m > 0 && p >= m;
    /// <summary>
    /// Joins the name, game, endpoint, map, version and mods labels with spaces, so one text filter
    /// can match any of them.
    /// </summary>
    public string SearchText => string.Join(' ', Name, GameName, GameSlug, RegionCode, Endpoint, MapLabel, VersionLabel, ModsLabel);
    /// <summary>
    /// The Persian UI uses only the Persian name and falls back to the slug. Other languages try
    /// the English name, then the Persian name, then the slug.
    /// </summary>
    public string GameName => _localizer.IsPersian
        ? _game?.NameFa ?? _server.GameSlug
        : _game?.NameEn ?? _game?.NameFa ?? _server.GameSlug;
    public string Endpoint => $"{_server.Host}:{_server.Port}";
    /// <summary>
    /// With 12 players and no known maximum this shows "12/—". With an unknown player count it
    /// shows only "—".
    /// </summary>
    public string PlayerLabel => Players is null ? "—" : $"{Players}/{MaximumPlayers?.ToString() ?? "—"}";
    public string LatencyLabel => LatencyMilliseconds is { } value ? $"{value} ms" : "—";
    public string MapLabel => _server.Map ?? "—";
    public string VersionLabel => _server.Version ?? _server.RequiredBuild ?? "—";
    public string QueueLabel => _server.Queue?.ToString(CultureInfo.InvariantCulture) ?? "—";
    /// <summary>
    /// Shows at most four mods plus the number left over. With six mods a to f the label is "a · b
    /// · c · d +2".
    /// </summary>
    public string ModsLabel => _server.Mods.Count == 0
        ? _localizer["GameServerNoMods"]
        : string.Join(" · ", _server.Mods.Take(4)) + (_server.Mods.Count > 4 ? $" +{_server.Mods.Count - 4}" : string.Empty);
    /// <summary>
    /// Requires the exact status "online" and a snapshot that is not stale.
    /// </summary>
    public bool IsOnline => string.Equals(_server.Status, "online", StringComparison.Ordinal) && !_server.StatusStale;

    public bool IsPlayerNameRequired => string.Equals(_server.GameSlug, "dayz", StringComparison.Ordinal);
    public bool HasModManager => ModManager is not null;
    public DayZModManagerViewModel? ModManager { get; }

    public bool HasPlayerNameValidationError => IsPlayerNameRequired && _playerNameErrorCode is not null;
    /// <summary>
    /// An invalid name gets the "required" message when it is blank and the generic invalid message
    /// otherwise. A null or unknown code gives an empty string.
    /// </summary>
    public string PlayerNameValidationMessage => _playerNameErrorCode switch
    {
        "player_name_reserved" => _localizer["GameServerNicknameReserved"],
        "player_name_invalid" => string.IsNullOrWhiteSpace(PlayerName) ? _localizer["GameServerNicknameRequired"] : _localizer["GameServerNicknameInvalid"],
        _ => string.Empty,
    };
    public string PlayerName => _playerName;
    public string AccountPlayerNameHint => _localizer.IsPersian
        ? "نام شما در بازی از نام کاربری پروفایل PS Play گرفته می‌شود."
        : "Your in-game name is your PS Play profile username.";

    /// <summary>
    /// Exits when the name is unchanged, since SetProperty then returns false. Otherwise it
    /// revalidates the new name before RefreshState, which validates it again while recomputing
    /// readiness.
    /// </summary>
    internal void ApplyAccountPlayerName(string? username)
    {
        var next = username ?? string.Empty;
        if (!SetProperty(ref _playerName, next)) return;
        GamePlayerNamePolicy.TryNormalize(next, out _, out _playerNameErrorCode);
        OnPropertyChanged(nameof(HasPlayerNameValidationError));
        OnPropertyChanged(nameof(PlayerNameValidationMessage));
        RefreshState();
    }

    /// <summary>
    /// _canPlay comes from the last RefreshState. The running, update, busy and CanAttemptLaunchAt
    /// checks are repeated on every read, so a snapshot that has aged since the refresh turns Play
    /// off the next time this is evaluated.
    /// </summary>
    public bool CanPlay => _canPlay && !IsRunning && !IsGameUpdateRequired && _server.CanAttemptLaunchAt(_snapshotFetchedAt, _clock()) && !IsLaunchBusy && !IsPreferenceBusy;

    /// <summary>
    /// Applies only when the library also implements IGameReleasePolicy. Otherwise an update is
    /// never required.
    /// </summary>
    public bool IsGameUpdateRequired => _library is IGameReleasePolicy gates && gates.IsServerUpdateRequired(GameSlug);
    /// <summary>
    /// The property pattern passes when ModManager is null, or when none of its active-operation,
    /// busy or paused flags is true.
    /// </summary>
    public bool CanSelectExistingDayZInstall => IsPlayerNameRequired
        && _library is IExistingGameRegistration
        && !IsLaunchBusy
        && !IsPreferenceBusy
        && !IsRunning
        && ModManager is not { HasActiveOperation: true } and not { IsBusy: true } and not { IsPaused: true };
    public bool HasError => ErrorCode.Length > 0;
    public bool HasPreferenceError => PreferenceErrorCode.Length > 0;
    public bool HasPreferenceStatus => PreferenceStatusMessage.Length > 0;
    public bool HasActionStatus => ActionStatusMessage.Length > 0;
    public bool HasInstallationSource => _installationSource != GameServerInstallationSource.None;
    public string InstallationSourceLabel => _installationSource switch
    {
        GameServerInstallationSource.Steam => _localizer["GameServerSteamDetected"],
        GameServerInstallationSource.ManagedLibrary => _localizer["GameServerManagedDetected"],
        GameServerInstallationSource.Portable => _localizer["GameServerPortableDetected"],
        _ => string.Empty,
    };
    public bool IsAuthenticated => _isAuthenticated;
    public bool IsFavorite => _isFavorite;
    public bool NotifyOnline => _notifyOnline;
    public bool NotifySlotAvailable => _notifySlotAvailable;
    public string FavoriteLabel => _localizer[IsFavorite ? "GameServerFavoriteOn" : "GameServerFavoriteOff"];
    public string NotifyOnlineLabel => _localizer[NotifyOnline ? "GameServerNotifyOnlineOn" : "GameServerNotifyOnlineOff"];
    public string NotifySlotLabel => _localizer[NotifySlotAvailable ? "GameServerNotifySlotOn" : "GameServerNotifySlotOff"];
    public string LastPlayedLabel => LastLaunchedAt is { } value
        ? string.Format(CultureInfo.CurrentCulture, _localizer["GameServerLastPlayed"], value.ToLocalTime().ToString("yyyy/MM/dd HH:mm"))
        : _localizer["GameServerNeverPlayed"];
    public bool CanManagePreferences => IsAuthenticated && !IsPreferenceBusy && !IsLaunchBusy && _updatePreference is not null;
    public bool CanRetryPreference => IsAuthenticated && !IsPreferenceBusy && !IsLaunchBusy && (_lastPreferenceChange is not null || _retryRecent);
    /// <summary>
    /// Set by the owner. Only SetProperty's change notification follows.
    /// </summary>
    public bool IsDeepLinkTarget { get => _isDeepLinkTarget; internal set => SetProperty(ref _isDeepLinkTarget, value); }
    public AsyncRelayCommand PlayCommand { get; }
    public AsyncRelayCommand SelectDayZInstallCommand { get; }
    public RelayCommand CopyAddressCommand { get; }
    public AsyncRelayCommand ToggleFavoriteCommand { get; }
    public AsyncRelayCommand ToggleNotifyOnlineCommand { get; }
    public AsyncRelayCommand ToggleNotifySlotCommand { get; }
    public AsyncRelayCommand RetryPreferenceCommand { get; }

    public bool IsPreferenceBusy
    {
        get => _isPreferenceBusy;
        // Both busy flags change the can-execute result of every command, so each change raises
        // all of them.
        private set { if (SetProperty(ref _isPreferenceBusy, value)) RaiseCommands(); }
    }

    public bool IsLaunchBusy
    {
        get => _isLaunchBusy;
        // Also notifies the labels and feedback text that show the joining state.
        private set { if (!SetProperty(ref _isLaunchBusy, value)) return; OnPropertyChanged(nameof(PlayLabel)); OnPropertyChanged(nameof(JoinLabel)); OnPropertyChanged(nameof(LaunchFeedbackMessage)); RaiseCommands(); }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(LaunchFeedbackMessage));
        }
    }

    public string ErrorCode
    {
        get => _errorCode;
        private set
        {
            if (!SetProperty(ref _errorCode, value)) return;
            OnPropertyChanged(nameof(HasError));
            // RequiresSteamConnection is derived from ErrorCode, so it has to be re-announced
            // whenever the code changes.
            OnPropertyChanged(nameof(RequiresSteamConnection));
        }
    }

    public bool RequiresSteamConnection => ErrorCode is "game_server_steam_required" or "dayz_admission_steam_required";

    public string PreferenceErrorCode
    {
        get => _preferenceErrorCode;
        private set
        {
            if (!SetProperty(ref _preferenceErrorCode, value)) return;
            OnPropertyChanged(nameof(HasPreferenceError));
            OnPropertyChanged(nameof(CanRetryPreference));
            // Refreshes the retry command alongside the error flag.
            RetryPreferenceCommand.RaiseCanExecuteChanged();
        }
    }
    public string PreferenceStatusMessage
    {
        get => _preferenceStatusMessage;
        private set { if (SetProperty(ref _preferenceStatusMessage, value)) OnPropertyChanged(nameof(HasPreferenceStatus)); }
    }
    public string ActionStatusMessage
    {
        get => _actionStatusMessage;
        private set
        {
            if (!SetProperty(ref _actionStatusMessage, value)) return;
            OnPropertyChanged(nameof(HasActionStatus));
            OnPropertyChanged(nameof(LaunchFeedbackMessage));
        }
    }

    /// <summary>
    /// A null preference resets all three flags to false and clears the last-launched time.
    /// Authentication is stored separately. All dependent names are raised by hand because the
    /// fields are written directly, bypassing SetProperty.
    /// </summary>
    internal void ApplyPreference(LauncherGameServerPreference? preference, bool authenticated)
    {
        _isAuthenticated = authenticated;
        _isFavorite = preference?.Favorite ?? false;
        _notifyOnline = preference?.NotifyOnline ?? false;
        _notifySlotAvailable = preference?.NotifySlotAvailable ?? false;
        _lastLaunchedAt = preference?.LastLaunchedAt;
        foreach (var name in new[] { nameof(IsAuthenticated), nameof(IsFavorite), nameof(NotifyOnline), nameof(NotifySlotAvailable), nameof(FavoriteLabel), nameof(NotifyOnlineLabel), nameof(NotifySlotLabel), nameof(LastLaunchedAt), nameof(LastPlayedLabel), nameof(CanManagePreferences), nameof(CanRetryPreference) }) OnPropertyChanged(name);
        RaiseCommands();
        // This also fires during construction, because the constructor calls ApplyPreference.
        _viewChanged?.Invoke();
    }

    /// <summary>
    /// Recomputes installation, running state, readiness and the status message from scratch.
    /// ErrorCode is cleared first, so any earlier launch error disappears on every refresh.
    /// </summary>
    internal void RefreshState()
    {
        ErrorCode = string.Empty;
        // Short-circuits when no name is required. In that case TryNormalize is skipped and the
        // old error code is left alone; it is never shown because HasPlayerNameValidationError
        // also checks IsPlayerNameRequired.
        var playerNameValid = !IsPlayerNameRequired || GamePlayerNamePolicy.TryNormalize(PlayerName, out _, out _playerNameErrorCode);
        GameServerInstallationInspection inspection;
        // A GameLibraryException becomes an empty inspection with source None and its code is
        // shown as ErrorCode. Other exception types propagate out of RefreshState.
        try { inspection = _library.InspectServerInstallation(_server.GameSlug); }
        catch (GameLibraryException exception)
        {
            inspection = new GameServerInstallationInspection(GameServerInstallationSource.None, null, null, exception.Code, null);
            ErrorCode = exception.Code;
        }
        _installationSource = inspection.Source;
        _runtimeDirectory = inspection.InstallPath;
        _runtimeExecutable = inspection.ExecutablePath;
        // Runs after the paths above are updated, so the probe looks at the freshly inspected
        // installation.
        RefreshRunningState();
        var launchNow = _clock();
        // UsesManagedConnection holds only for the "dayz" slug, so every other game keeps Play
        // disabled and relies on CopyAddress instead.
        _canPlay = UsesManagedConnection && _server.CanAttemptLaunchAt(_snapshotFetchedAt, launchNow) && inspection.IsReady && playerNameValid && (ModManager is null || ModManager.IsReady);
        // The first matching condition wins. For example, a server in maintenance with a missing
        // installation shows "install required", because that check comes earlier than the
        // maintenance check.
        StatusMessage = IsRunning
            ? _localizer["GameRunning"]
            : _server.LaunchError is not null || _server.LaunchDescriptor is null
                ? _localizer["GameServerLaunchUnavailable"]
                : IsGameUpdateRequired ? _localizer["GameUpdateAvailable"]
                : !inspection.IsReady ? _localizer["GameServerInstallRequired"]
                : !playerNameValid ? PlayerNameValidationMessage
                : ModManager is not null && !ModManager.IsReady ? _localizer["GameServerModsIncomplete"]
                : string.Equals(_server.Status, "maintenance", StringComparison.Ordinal) ? _localizer["GameServerMaintenance"]
                : _server.UsesDirectConnectionFallbackAt(_snapshotFetchedAt, launchNow) ? _localizer["GameServerDirectFallbackReady"]
                : !string.Equals(_server.Status, "online", StringComparison.Ordinal) || !_server.CanAttemptLaunchAt(_snapshotFetchedAt, launchNow) ? _localizer["GameServerStatusUnavailable"]
                : _localizer["GameServerReady"];
        foreach (var name in new[] { nameof(IsOnline), nameof(CanPlay), nameof(HasInstallationSource), nameof(InstallationSourceLabel), nameof(HasPlayerNameValidationError), nameof(PlayerNameValidationMessage) })
            OnPropertyChanged(name);
        RaiseCommands();
    }

    /// <summary>
    /// Re-raises every text property that is built from the localizer, then rebuilds the status
    /// message in the new language.
    /// </summary>
    internal void RefreshLocalization()
    {
        foreach (var name in new[] { nameof(GameName), nameof(JoinLabel), nameof(ManualConnectionLabel), nameof(ManualConnectionHint), nameof(LaunchFeedbackMessage), nameof(InstallationSourceLabel), nameof(PlayerNameValidationMessage), nameof(AccountPlayerNameHint), nameof(ModsLabel), nameof(FavoriteLabel), nameof(NotifyOnlineLabel), nameof(NotifySlotLabel), nameof(LastPlayedLabel), nameof(SearchText) }) OnPropertyChanged(name);
        RefreshState();
    }

    /// <summary>
    /// Lets the user register an existing game folder. The guard is checked again after the modal
    /// folder dialog closes, because launch, preference or mod state may change while it is open.
    /// </summary>
    private async Task SelectExistingDayZInstallAsync()
    {
        if (!CanSelectExistingDayZInstall
            || _library is not IExistingGameRegistration registration) return;
        if (!IsAuthenticated)
        {
            ErrorCode = "game_account_required";
            ActionStatusMessage = _localizer.IsPersian ? "ابتدا حساب کاربری خود را به لانچر متصل کنید." : "Connect your account to the launcher first.";
            return;
        }
        var picker = new Microsoft.Win32.OpenFolderDialog
        {
            Title = _localizer["GameServerSelectDayZFolderTitle"],
            Multiselect = false,
        };
        if (picker.ShowDialog() != true) return;
        if (!CanSelectExistingDayZInstall) return;
        // Reuses the launch busy flag, so Play and the preference commands stay disabled while the
        // folder is being registered.
        IsLaunchBusy = true;
        try
        {
            // Registration runs on a worker thread. The await resumes on the calling context
            // before the properties are updated.
            var inspection = await Task.Run(() => registration.RegisterExistingDayZ(picker.FolderName));
            ErrorCode = string.Empty;
            ActionStatusMessage = inspection.IsReady
                ? _localizer["GameServerSelectedDayZReady"]
                : _localizer["GameServerInstallRequired"];
            RefreshState();
            // The mod manager is inspected again because the registered folder may change mod
            // readiness.
            ModManager?.StartInitialInspection();
        }
        catch (GameLibraryException exception)
        {
            // RefreshState clears ErrorCode, so it has to run before the rejection code is
            // assigned, or the code would be wiped out.
            RefreshState();
            ErrorCode = exception.Code;
            ActionStatusMessage = exception.Code == "game_account_required"
                ? (_localizer.IsPersian ? "ابتدا حساب کاربری خود را به لانچر متصل کنید." : "Connect your account to the launcher first.")
                : _localizer["GameServerSelectedDayZRejected"];
        }
        finally { IsLaunchBusy = false; }
    }

    /// <summary>
    /// Exits early while a launch or a mod operation is in progress. It probes the process again
    /// first, so a game started outside the launcher is reported instead of being launched twice.
    /// </summary>
    private async Task PlayAsync()
    {
        if (IsLaunchBusy || ModManager is { HasActiveOperation: true } or
            { IsBusy: true } or { IsPaused: true }) return;
        RefreshRunningState();
        if (IsRunning) { StatusMessage = _localizer["GameRunning"]; return; }
        IsLaunchBusy = true;
        ErrorCode = string.Empty;
        var launchAttempted = false;
        try
        {
            // Thrown rather than returned so the catch below maps the code to a message in the
            // usual way.
            if (!IsAuthenticated) throw new GameLibraryException("game_account_required");
            if (IsGameUpdateRequired) throw new GameLibraryException("game_update_required");
            // A snapshot too old for a launch returns without trying. The finally block still
            // runs, but launchAttempted stays false, so no recent mark is sent.
            if (!_server.CanAttemptLaunchAt(_snapshotFetchedAt, _clock())) { ErrorCode = "game_server_status_unavailable"; StatusMessage = _localizer["GameServerStatusUnavailable"]; return; }
            if (!_server.CanAttemptLaunchAt(_snapshotFetchedAt, _clock()))
            {
                ErrorCode = "game_server_status_unavailable";
                StatusMessage = _localizer["GameServerStatusUnavailable"];
                return;
            }
            // Normalize is called only when a name is required; other games send a null name.
            var normalizedPlayerName = IsPlayerNameRequired ? GamePlayerNamePolicy.Normalize(PlayerName) : null;
            // Prefers the mod manager's ready descriptor, which reflects local mod state, over the
            // descriptor in the server summary.
            var launch = await Task.Run(() => _library.LaunchServer(
                _server.GameSlug,
                new GameServerLaunchRequest(
                    _server.Status,
                    _server.StatusStale,
                    _server.LaunchError,
                    (ModManager?.ReadyLaunchDescriptor ?? _server.LaunchDescriptor)!,
                    _snapshotFetchedAt,
                    normalizedPlayerName,
                    ServerId)));
            // Set only after LaunchServer returns. A launch that throws is not recorded as a
            // recent launch.
            launchAttempted = true;
            _playtimeObserver?.ObserveLaunch(_server.GameSlug, launch);
            ErrorCode = string.Empty;
            StatusMessage = _localizer["GameLaunchStarted"];
        }
        catch (Exception exception)
        {
            // Library and execution exceptions carry their own codes. Any other exception becomes
            // "game_server_launch_failed".
            ErrorCode = exception switch
            {
                GameLibraryException library => library.Code,
                GameLaunchExecutionException launch => launch.Code,
                _ => "game_server_launch_failed",
            };
            // GameLaunchFailurePresentation is tried first. Only a null result falls through to
            // this table, where codes starting with "psguard_" go to PsGuardErrorMessage and
            // unmatched codes get the generic failure text.
            StatusMessage = GameLaunchFailurePresentation.For(ErrorCode, _localizer.IsPersian) ?? ErrorCode switch
            {
                "game_already_running" => _localizer["GameRunning"],
                "game_update_required" => _localizer["GameUpdateAvailable"],
                "game_release_check_failed" => _localizer.IsPersian ? "بررسی آخرین نسخه بازی انجام نشد. اتصال اینترنت را بررسی و دوباره تلاش کنید." : "Could not check the latest game release. Check your connection and try again.",
                "game_account_required" => _localizer.IsPersian ? "برای بازی ابتدا حساب کاربری خود را به لانچر متصل کنید." : "Connect your account to the launcher before playing.",
                "game_server_steam_required" => _localizer.IsPersian ? "برای ورود به سرورها، حساب Steam خود را از «مدیریت Steam» در پروفایل سایت متصل و تأیید کنید." : "Link and verify your Steam account in your website profile using Manage Steam before joining servers.",
                "game_server_join_denied" => _localizer.IsPersian ? "این حساب اجازهٔ ورود به سرور را ندارد. برای بررسی با پشتیبانی تماس بگیرید." : "This account is not permitted to join the server. Contact support for review.",
                "game_server_authorization_unavailable" => _localizer.IsPersian ? "اجازهٔ ورود به سرور بررسی نشد. اتصال اینترنت را بررسی و دوباره تلاش کنید." : "Could not verify permission to join the server. Check your connection and try again.",
                "game_server_launch_config_invalid" => _localizer.IsPersian ? "اطلاعات سرور کامل نیست. فهرست سرورها را به‌روز کنید." : "The server information is incomplete. Refresh the server list.",
                "dayz_admission_steam_required" => _localizer.IsPersian ? "برای ورود به سرور، ابتدا حساب Steam خود را در پروفایل سایت متصل و تأیید کنید." : "Link and verify your Steam account in your website profile before joining.",
                "dayz_admission_denied" => _localizer.IsPersian ? "این حساب اجازهٔ ورود به سرور را ندارد." : "This account is not permitted to join this server.",
                "dayz_launcher_update_required" => _localizer.IsPersian ? "برای ورود امن، لانچر و فهرست سرورها را به‌روز کنید." : "Update your launcher and server list for secure joining.",
                "dayz_admission_expired" or "game_server_password_expired" => _localizer.IsPersian ? "مهلت مجوز ورود تمام شد؛ دوباره اجرا را بزنید." : "Join authorization expired. Launch again.",
                "game_server_password_invalid" => _localizer.IsPersian ? "اطلاعات ورود سرور معتبر نیست؛ فهرست را به‌روز و دوباره تلاش کنید." : "Server access details are invalid. Refresh the list and try again.",
                "dayz_admission_unavailable" or "dayz_admission_handoff_failed" or "dayz_admission_handoff_invalid" => _localizer.IsPersian ? "مجوز ورود بررسی نشد. اتصال اینترنت را بررسی و دوباره تلاش کنید." : "Could not verify join authorization. Check your connection and try again.",
                "game_account_invalid" or "game_account_check_failed" => _localizer.IsPersian ? "بررسی حساب انجام نشد. اتصال اینترنت را بررسی و دوباره تلاش کنید." : "Account verification failed. Check your connection and try again.",
                "player_name_invalid" => _localizer["GameServerNicknameInvalid"],
                "player_name_reserved" => _localizer["GameServerNicknameReserved"],
                "game_server_mod_missing" => _localizer["GameServerModsIncomplete"],
                "game_server_mod_unreadable" => _localizer["GameServerModsIncomplete"],
                "game_server_mod_unsafe" => _localizer["GameServerModsIncomplete"],
                "dayz_mod_prelaunch_not_ready" => _localizer["GameServerModsIncomplete"],
                "dayz_mod_catalog_changed" => _localizer["GameServerModsIncomplete"],
                "dayz_mod_operation_in_progress" => _localizer["GameServerModsIncomplete"],
                "dayz_mod_prelaunch_unavailable" => _localizer.IsPersian ? "بررسی آمادگی بخش آنلاین انجام نشد؛ اتصال را بررسی و دوباره تلاش کنید." : "Could not check online readiness. Check the connection and try again.",
                "server_not_allowed" or "mod_not_allowed" or "executable_not_allowed" => _localizer["GameServerPolicyRejected"],
                "game_executable_missing" or "game_executable_missing_after_install" => _localizer["GameServerExecutableProblem"],
                _ when ErrorCode.StartsWith("psguard_", StringComparison.Ordinal) => PsGuardErrorMessage.For(ErrorCode, _localizer.IsPersian),
                _ => _localizer["GameActionFailed"],
            };
        }
        finally
        {
            // Clears busy before probing, so the running label and the enabled commands reflect a
            // game that has just started. The recent mark is awaited last and sets the preference
            // busy flag during its own call.
            IsLaunchBusy = false;
            RefreshRunningState();
            if (launchAttempted) await MarkRecentAfterAttemptAsync();
        }
    }

    /// <summary>
    /// Shows the unavailable message instead of launching when the normal Play conditions fail, and
    /// returns a completed task in that case.
    /// </summary>
    internal Task LaunchFromInviteAsync()
    {
        if (!CanPlay) { StatusMessage = _localizer["GameServerLaunchUnavailable"]; return Task.CompletedTask; }
        return PlayAsync();
    }

    /// <summary>
    /// Remembers the change before awaiting and clears any pending recent retry, so after a failure
    /// Retry replays this toggle. The change is forgotten only after the server's preference has
    /// been applied.
    /// </summary>
    private async Task MutatePreferenceAsync(LauncherGameServerPreferenceChange change)
    {
        if (_updatePreference is null || !IsAuthenticated) return;
        _lastPreferenceChange = change;
        _retryRecent = false;
        IsPreferenceBusy = true;
        PreferenceErrorCode = string.Empty;
        PreferenceStatusMessage = _localizer["GameServerPreferenceSaving"];
        try
        {
            // Passes CancellationToken.None, so a save cannot be cancelled from here.
            var preference = await _updatePreference(ServerId, change, CancellationToken.None);
            ApplyPreference(preference, true);
            _lastPreferenceChange = null;
            PreferenceStatusMessage = _localizer["GameServerPreferenceSaved"];
        }
        catch (LauncherApiException exception)
        {
            // Prefers the server-supplied code over the client-side code. Any other exception maps
            // to the fixed code in the bare catch below.
            PreferenceErrorCode = exception.ServerCode ?? exception.Code;
            PreferenceStatusMessage = _localizer["GameServerPreferenceFailed"];
        }
        catch
        {
            PreferenceErrorCode = "game_server_preference_failed";
            PreferenceStatusMessage = _localizer["GameServerPreferenceFailed"];
        }
        finally { IsPreferenceBusy = false; }
    }

    /// <summary>
    /// Called only after a launch actually started. _retryRecent stays true until the call
    /// succeeds, which keeps Retry available after a failure.
    /// </summary>
    private async Task MarkRecentAfterAttemptAsync()
    {
        if (!IsAuthenticated || _markRecent is null) return;
        _lastPreferenceChange = null;
        _retryRecent = true;
        IsPreferenceBusy = true;
        PreferenceErrorCode = string.Empty;
        PreferenceStatusMessage = _localizer["GameServerRecentSaving"];
        try
        {
            var value = await _markRecent(ServerId, CancellationToken.None);
            // A null result counts as success but leaves the stored time unchanged.
            if (value is not null)
            {
                _lastLaunchedAt = value;
                OnPropertyChanged(nameof(LastLaunchedAt));
                OnPropertyChanged(nameof(LastPlayedLabel));
                _viewChanged?.Invoke();
            }
            _retryRecent = false;
            PreferenceStatusMessage = _localizer["GameServerRecentSaved"];
        }
        catch (LauncherApiException exception)
        {
            PreferenceErrorCode = exception.ServerCode ?? exception.Code;
            PreferenceStatusMessage = _localizer["GameServerRecentFailed"];
        }
        catch
        {
            PreferenceErrorCode = "game_server_recent_failed";
            PreferenceStatusMessage = _localizer["GameServerRecentFailed"];
        }
        finally { IsPreferenceBusy = false; }
    }

    /// <summary>
    /// Exactly one path is taken: the pending toggle if there is one, otherwise the recent mark.
    /// </summary>
    private Task RetryPreferenceAsync() => _lastPreferenceChange is not null
        ? MutatePreferenceAsync(_lastPreferenceChange)
        : MarkRecentAfterAttemptAsync();

    /// <summary>
    /// Used only by non-"dayz" games. Any clipboard exception is shown as a copy failure instead of
    /// propagating.
    /// </summary>
    private void CopyAddress()
    {
        if (!UsesManualConnection) return;
        try
        {
            System.Windows.Clipboard.SetText(Endpoint);
            ActionStatusMessage = _localizer["GameServerAddressCopied"];
        }
        catch { ActionStatusMessage = _localizer["GameServerAddressCopyFailed"]; }
    }

    /// <summary>
    /// CopyAddressCommand is left out because its predicate depends only on the slug, which never
    /// changes.
    /// </summary>
    private void RaiseCommands()
    {
        PlayCommand.RaiseCanExecuteChanged();
        SelectDayZInstallCommand.RaiseCanExecuteChanged();
        ToggleFavoriteCommand.RaiseCanExecuteChanged();
        ToggleNotifyOnlineCommand.RaiseCanExecuteChanged();
        ToggleNotifySlotCommand.RaiseCanExecuteChanged();
        RetryPreferenceCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(CanPlay));
        OnPropertyChanged(nameof(CanManagePreferences));
        OnPropertyChanged(nameof(CanRetryPreference));
    }


    /// <summary>
    /// Rebuilds readiness and the status text whenever the mod manager reports a readiness change.
    /// </summary>
    private void ModManagerReadinessChanged(
        object? sender, EventArgs eventArgs) => RefreshState();

    /// <summary>
    /// Only the mod manager needs cleanup. The handler is removed before disposing it, so a late
    /// readiness event cannot reach this item.
    /// </summary>
    public void Dispose()
    {
        if (ModManager is null) return;
        ModManager.ReadinessChanged -= ModManagerReadinessChanged;
        ModManager.Dispose();
    }

    /// <summary>
    /// Server-specific art comes first. The game's art is used when the server path yields no URI.
    /// </summary>
    public Uri? IconUri => GameCatalogCardViewModel.SafeArtworkUri(_server.ServerLogoPath) ?? GameCatalogCardViewModel.SafeArtworkUri(_game?.IconPath);
    public Uri? ArtworkUri => GameCatalogCardViewModel.SafeArtworkUri(_server.ServerCoverPath) ?? GameCatalogCardViewModel.SafeArtworkUri(_game?.BackgroundPath);
    public bool HasIcon => IconUri is not null;
    public bool HasArtwork => ArtworkUri is not null;
    /// <summary>
    /// Every slug other than "dayz" connects by copying the address, with no managed launch.
    /// </summary>
    public bool UsesManualConnection => !string.Equals(_server.GameSlug, "dayz", StringComparison.Ordinal);
    public bool UsesManagedConnection => !UsesManualConnection;
    public string ManualConnectionLabel => _localizer.IsPersian ? "کپی آدرس" : "Copy address";
    public string ManualConnectionHint => _localizer.IsPersian
        ? "آدرس سرور را کپی کنید و از بخش چندنفرهٔ بازی متصل شوید."
        : "Copy the server address and connect from the game's multiplayer menu.";
    public string JoinLabel => IsLaunchBusy ? (_localizer.IsPersian ? "ورود…" : "Joining…") : (_localizer.IsPersian ? "ورود" : "Join");
    /// <summary>
    /// Manual games show the last action result, or the hint when there is none. Managed games show
    /// fixed progress text while joining and the status message otherwise.
    /// </summary>
    public string LaunchFeedbackMessage => UsesManualConnection
        ? (HasActionStatus ? ActionStatusMessage : ManualConnectionHint)
        : (IsLaunchBusy ? (_localizer.IsPersian ? "در حال بررسی حساب و آماده‌سازی ورود به سرور…" : "Checking your account and preparing to join the server…") : StatusMessage);
}
