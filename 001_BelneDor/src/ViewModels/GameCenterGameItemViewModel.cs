/*
 * Backs one game entry in the game center library. It inspects the local installation through
 * IGameLibraryOperations, derives labels and can-execute flags from that inspection, and runs
 * launch, install or repair, uninstall, move and add-on work as commands. Each state-changing
 * operation sets IsBusy, which pushes status and progress to the owning GameCenterViewModel
 * through UpdateCatalogOperation, and lets the owner apply a pending rebuild once the flag clears.
 * Install progress callbacks are filtered by _operationGeneration, so reports from a finished,
 * superseded or disposed operation are dropped. After most operations, _installation is replaced
 * with a fresh inspection and RefreshAllProperties re-raises the derived properties and command
 * states, then recomputes StatusMessage unless an error is showing.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using BelneDor.Core.Distribution;
using BelneDor.Services;
using BelneDor.Services.Api;
using BelneDor.Services.Downloads;
using BelneDor.Services.Games;
using BelneDor.Services.Guard;
using BelneDor.Services.Portal;
using BelneDor.Views;

namespace BelneDor.ViewModels;

/// <summary>
/// Disposal cancels a running or paused install and turns later progress reports, queue completions
/// and running-state checks into no-ops.
/// </summary>
public sealed class GameCenterGameItemViewModel : ObservableObject, IDisposable, ILibraryPresentationItem
{
    /// <summary>
    /// Cached result of the owner's process check. Only RefreshRunningState writes it, so
    /// dependants are notified on transitions and not on every poll.
    /// </summary>
    private bool _isRunning;
    /// <summary>
    /// True only while LaunchPortable runs. It lets PrimaryLabel say "starting" instead of
    /// "installing" and keeps the progress bar hidden, even though launching also sets IsBusy.
    /// </summary>
    private bool _isLaunching;
    private bool _disposed;
    /// <summary>
    /// Incremented when an install or add-on operation starts, again when it ends, on queue
    /// completion and on Dispose. A progress callback compares its captured value with this field,
    /// so reports from any earlier operation are rejected.
    /// </summary>
    private long _operationGeneration;

    /// <summary>
    /// Only the dayz slug shows the extra requirement text below.
    /// </summary>
    public bool HasDayZSteamRequirement => Slug == "dayz";

    public string DayZSteamRequirement =>
        _localizer.IsPersian
            ? "برای ورود به سرور، Steam را اجرا و حساب Steam را به لانچر متصل کنید. نسخه‌های قدیمی با دانلود کامل 1.30 جایگزین می‌شوند؛ نصب سالم 1.30 قابل استفاده است."
            : "Run Steam and link your Steam account to the launcher before joining. Older versions use the full 1.30 download; complete 1.30 installations can be reused.";

    /// <summary>
    /// True when the id equals either the download currently offered or the artifact recorded for
    /// the installed copy. A null download or record simply fails its side of the comparison.
    /// </summary>
    internal bool MatchesBaseInstallationArtifact(Guid artifact) =>
        _download?.ArtifactId == artifact ||
        _installation.Record?.ArtifactId == artifact;

    /// <summary>
    /// Takes an inspection produced outside this item's own commands, for example by a shared
    /// install queue.
    /// </summary>
    internal void ApplyCompletedQueueInstallation(
        GameInstallationInspection inspection)
    {
        // The inspection is ignored unless the item is idle and not disposed, the inspection is
        // ready, and it belongs to this slug. A busy item keeps its own operation's result.
        if (_disposed || IsBusy || !inspection.IsReady ||
            inspection.Record?.GameSlug != Slug)
            return;

        // Bumping the generation invalidates any progress still in flight from an earlier
        // operation.
        _operationGeneration++;
        _installation = inspection;
        IsPaused = false;
        ErrorCode = string.Empty;
        // Clearing the uninstall feedback stops RefreshStatus from showing an old "uninstalled"
        // message over the new installation.
        _uninstallFeedbackKey = null;
        ProgressPercent = 100;
        RefreshRunningState();
        RefreshAllProperties();
    }

    public bool IsRunning => _isRunning;

    /// <summary>
    /// Example: an install captures generation 5, and its finally block bumps the field to 6. Any
    /// report still queued with 5 then fails the comparison and is discarded.
    /// </summary>
    internal bool AcceptProgress(long generation) =>
        !_disposed && IsBusy && generation == _operationGeneration;

    /// <summary>
    /// Asks the owner whether the installed executable is running. When the answer changes, it
    /// re-raises everything that depends on it.
    /// </summary>
    internal void RefreshRunningState()
    {
        if (_disposed) return;
        var running = _owner.IsGameRunning(
            _installation.InstallPath,
            _installation.ExecutablePath,
            Slug);
        // No change means no notifications, so repeated polling stays cheap.
        if (_isRunning == running) return;
        _isRunning = running;
        // A "game_already_running" error is cleared once the process has exited. Other error codes
        // are left as they are.
        if (!running && ErrorCode == "game_already_running")
            ErrorCode = string.Empty;
        // These are the properties whose values read IsRunning, directly or through their guards.
        foreach (var name in new[]
        {
            nameof(IsRunning), nameof(PrimaryLabel), nameof(CanExecutePrimary),
            nameof(CanRepair), nameof(CanUninstall), nameof(CanMove),
            nameof(CanInstallAddon), nameof(CanRemoveAddon)
        })
            OnPropertyChanged(name);
        RaiseCommands();
        // The status is only recomputed when no error is showing, so an error message is not
        // overwritten by a running or ready text.
        if (!HasError) RefreshStatus();
    }
    private string _statusMessage = string.Empty;
    private bool _isBusy;
    private bool _isPaused;
    private string _errorCode = string.Empty;
    /// <summary>
    /// Owned by this item. It is recreated for each install or repair, disposed before being
    /// replaced and in Dispose, and cancelled by Pause. Only install or repair passes its token to
    /// the library.
    /// </summary>
    private CancellationTokenSource? _operationCancellation;
    private bool _isDeepLinkTarget;
    private double _progressPercent;
    /// <summary>
    /// Starts as "not installed" until RefreshAddonInspection reads the real state.
    /// </summary>
    private BelneDor.Services.Games.GameAddonInstallationInspection _addonInspection =
        new(false);
    /// <summary>
    /// Localization key of the last uninstall result. It keeps that message visible across status
    /// refreshes until the game is installed again.
    /// </summary>
    private string? _uninstallFeedbackKey;
    private readonly LocalizationService _localizer;
    private readonly IGameLibraryOperations _library;
    private readonly GameCenterViewModel _owner;
    private readonly LauncherGameSummary? _game;
    private readonly LauncherDownloadSummary? _download;
    private readonly LauncherDownloadSummary? _addonDownload;
    private readonly LauncherManagedApplication? _managedGame;
    private readonly IGamePlaytimeObserver? _playtimeObserver;
    /// <summary>
    /// Fingerprint from GameCenterViewModel.DefinitionOf, taken at construction and compared by
    /// MatchesDefinition.
    /// </summary>
    private readonly string _definition;
    private GameInstallationInspection _installation;

    internal GameCenterGameItemViewModel(
        LocalizationService localizer,
        IGameLibraryOperations library,
        GameCenterViewModel owner,
        string slug,
        LauncherGameSummary? game,
        LauncherDownloadSummary? download,
        LauncherDownloadSummary? addonDownload,
        LauncherManagedApplication? managedGame = null,
        IGamePlaytimeObserver? playtimeObserver = null)
    {
        _localizer = localizer;
        _library = library;
        _owner = owner;
        Slug = slug;
        _game = game;
        // Online counts are seeded from the catalog summary. Later updates arrive through
        // ApplyOnlinePlayers.
        _onlinePlayers = game?.OnlinePlayers;
        _onlinePlayersComplete = game?.OnlinePlayersComplete ?? false;
        _download = download;
        _addonDownload = addonDownload;
        _definition = GameCenterViewModel.DefinitionOf(
            game, download, addonDownload, managedGame, true);
        _managedGame = managedGame;
        _playtimeObserver = playtimeObserver;
        // A failed inspection does not escape the constructor. The item becomes a NotInstalled
        // placeholder that carries the failure code.
        try
        {
            _installation = library.Inspect(slug);
        }
        catch (GameLibraryException exception)
        {
            _installation = new GameInstallationInspection(
                GameInstallHealth.NotInstalled,
                null,
                null,
                null,
                exception.Code);
            // The code is written to the backing field, so no change notification fires.
            // StatusMessage then comes from RefreshStatus at the end of the constructor, not from
            // ApplyError's text.
            _errorCode = exception.Code;
        }

        // Each can-execute predicate reads computed properties. Buttons re-query them only when
        // RaiseCommands fires, which is why every state change ends in RaiseCommands or
        // RefreshAllProperties.
        PrimaryCommand = new AsyncRelayCommand(_ => ExecutePrimaryAsync(), _ => CanExecutePrimary);
        RepairCommand = new AsyncRelayCommand(_ => InstallOrRepairAsync(), _ => CanRepair);
        UninstallCommand = new AsyncRelayCommand(_ => UninstallAsync(), _ => CanUninstall);
        PauseCommand = new RelayCommand(_ => Pause(), _ => IsBusy);
        InstallAddonCommand = new AsyncRelayCommand(_ => InstallAddonAsync(), _ => CanInstallAddon);
        RemoveAddonCommand = new AsyncRelayCommand(_ => RemoveAddonAsync(), _ => CanRemoveAddon);
        MoveCommand = new AsyncRelayCommand(_ => MoveAsync(), _ => CanMove);
        OpenDownloadsCommand = new RelayCommand(_ => _owner.RequestOpenDownloads());
        // Re-inspects before removing. An inspection failure shows an error and stops, and pending
        // uninstall cleanup blocks removal with a message. Otherwise the owner drops the slug from
        // the library after confirmation, and nothing on disk is touched.
        RemoveFromLibraryCommand = new RelayCommand(_ =>
        {
            // User-visible removal is the persisted uninstall receipt, not the
            // launcher's stale readiness projection.
            try
            {
                _installation = _library.Inspect(Slug);
                RefreshAllProperties();
            }
            catch (Exception exception)
            {
                ApplyError(ErrorCodeOf(exception));
                return;
            }
            if (_installation.CleanupPending)
            {
                StatusMessage = _localizer["GameUninstallCleanupPending"];
                return;
            }
            if (Confirm(RemovePlaylistConfirmation))
                _owner.RemoveLibraryGame(Slug);
        }, _ => !IsBusy && !_installation.CleanupPending);
        // Runs last, so the add-on state and the initial status are computed after every field and
        // command exists.
        RefreshAddonInspection();
        RefreshStatus();
    }

    public string Slug { get; }

    /// <summary>
    /// SafeArtworkUri can yield null, and HasArtwork and HasIcon simply mirror that.
    /// </summary>
    public Uri? ArtworkUri => GameCatalogCardViewModel.SafeArtworkUri(_game?.BackgroundPath);
    public Uri? IconUri => GameCatalogCardViewModel.SafeArtworkUri(_game?.IconPath);
    public bool HasArtwork => ArtworkUri is not null;
    public bool HasIcon => IconUri is not null;
    /// <summary>
    /// The placeholder is derived from the slug, so a game without artwork still gets a brush of
    /// its own.
    /// </summary>
    public Brush PlaceholderBrush => GameCatalogCardViewModel.CreatePlaceholderBrush(Slug);
    private int? _onlinePlayers;
    private bool _onlinePlayersComplete;

    public int? OnlinePlayers => _onlinePlayers;
    /// <summary>
    /// Examples: null or 0-while-incomplete shows "—"; 0 when complete shows "0"; 1234 when
    /// incomplete shows "1,234+" under an en-US culture. The "+" marks a lower bound.
    /// </summary>
    public string OnlinePlayersLabel
    {
        get
        {
            if (_onlinePlayers is not { } count || (count <= 0 && !_onlinePlayersComplete))
                return "—";
            return count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)
                   + (_onlinePlayersComplete ? string.Empty : "+");
        }
    }
    /// <summary>
    /// Three hints: a complete total, a partial lower bound when the count is positive, or
    /// unavailable otherwise.
    /// </summary>
    public string OnlinePlayersHint => _onlinePlayersComplete && _onlinePlayers is not null
        ? _localizer.IsPersian ? "مجموع بازیکنان آنلاین سرورهای این بازی" : "Players online across this game's servers"
        : _onlinePlayers is > 0
            ? _localizer.IsPersian ? "حداقل بازیکنان آنلاین؛ وضعیت بعضی سرورها هنوز مشخص نیست" : "At least this many players are online; some server counts are unavailable"
            : _localizer.IsPersian ? "آمار آنلاین فعلاً در دسترس نیست" : "Online player count is currently unavailable";

    /// <summary>
    /// Does nothing when both values are unchanged. Otherwise it notifies the count, label and hint
    /// together.
    /// </summary>
    internal void ApplyOnlinePlayers(int? count, bool complete)
    {
        if (_onlinePlayers == count && _onlinePlayersComplete == complete) return;
        _onlinePlayers = count;
        _onlinePlayersComplete = complete;
        OnPropertyChanged(nameof(OnlinePlayers));
        OnPropertyChanged(nameof(OnlinePlayersLabel));
        OnPropertyChanged(nameof(OnlinePlayersHint));
    }

    /// <summary>
    /// Persian uses only the Persian names, then the slug. English tries the English names first,
    /// then falls back to the Persian names and finally the slug, so some text always shows.
    /// </summary>
    public string DisplayName => _localizer.IsPersian
        ? _game?.NameFa ?? _managedGame?.NameFa ?? _download?.DisplayNameFa ?? Slug
        : _game?.NameEn ?? _managedGame?.NameEn ?? _download?.DisplayNameEn
          ?? _game?.NameFa ?? _managedGame?.NameFa ?? _download?.DisplayNameFa ?? Slug;

    public string VersionLabel
    {
        get
        {
            // For the dayz slug, a version read from the installed executable takes precedence
            // over the install record.
            if (Slug == "dayz"
                && BelneDor.Services.Games.DayZ130PatchService.InstalledVersion(
                    _installation.ExecutablePath) is { } verifiedVersion)
                return verifiedVersion;
            if (_installation.Record is not null)
            {
                // Shows the record's version, with the offered version appended when they differ.
                // Example: record "1.2" and download "1.3" gives "1.2 / 1.3".
                return _download?.Version is not { } downloadVersion ||
                       downloadVersion == _installation.Record.Version
                    ? _installation.Record.Version
                    : _installation.Record.Version + " / " + downloadVersion;
            }
            // Without an install record, browser games show "WEB"; others show the offered version
            // or a dash.
            return IsBrowserGame ? "WEB" : _download?.Version ?? "—";
        }
    }

    public string PrimaryLabel
    {
        get
        {
            // The order of these checks sets priority: browser, running, launching, busy, cleanup,
            // paused, then installation health.
            if (IsBrowserGame)
                return _localizer.IsPersian ? "اجرای بازی" : "Play game";
            if (IsRunning)
                return _localizer["GameRunning"];
            if (_isLaunching)
                return _localizer["GameStarting"];
            if (IsBusy)
                return _localizer.IsPersian ? "در صف / در حال نصب" : "Queued / installing";
            if (_installation.CleanupPending)
                return _localizer["GameUninstallCleanupRequired"];
            if (IsPaused)
                return _localizer["GameResume"];
            // Broken installs offer repair. Ready installs offer update when one is due. The dayz
            // slug without an update shows the server list label, because ExecutePrimaryAsync
            // opens that list instead of launching.
            return _installation.Health switch
            {
                GameInstallHealth.NotInstalled => _localizer["GameInstall"],
                GameInstallHealth.Broken => _localizer["GameRepair"],
                _ when HasUpdate => _localizer["GameUpdate"],
                _ when Slug == "dayz" => _localizer["NavServers"],
                _ => _localizer["GamePlay"]
            };
        }
    }

    /// <summary>
    /// Broken installations count as installed, so they can be repaired, uninstalled or shown as a
    /// second version.
    /// </summary>
    public bool IsInstalled => _installation.Health != GameInstallHealth.NotInstalled;
    /// <summary>
    /// Set when an install is cancelled through Pause. It is cleared when the next install or
    /// uninstall starts, or when a queued install completes.
    /// </summary>
    public bool IsPaused
    {
        get => _isPaused;
        private set
        {
            if (!SetProperty(ref _isPaused, value)) return;
            OnPropertyChanged(nameof(PrimaryLabel));
        }
    }
    /// <summary>
    /// Browser play depends on the policy accepting this slug's browser path, not on any install
    /// state.
    /// </summary>
    public bool IsBrowserGame =>
        LauncherBrowserGamePolicy.IsAllowedPath(Slug, _game?.BrowserPlayPath);
    public bool IsDownloadableGame => !IsBrowserGame;

    /// <summary>
    /// For browser games, readiness is the owner's ability to open them; otherwise it is the
    /// inspection's readiness.
    /// </summary>
    public bool IsReady => IsBrowserGame ? _owner.CanPlayBrowserGame : _installation.IsReady;
    public bool IsBroken => _installation.Health == GameInstallHealth.Broken;
    /// <summary>
    /// Browser games never update. A library implementing IGameReleasePolicy can force an update.
    /// Otherwise an update is due when the offered version compares newer, or when the version
    /// strings match exactly but the artifact id differs, meaning a rebuilt package.
    /// </summary>
    public bool HasUpdate
    {
        get
        {
            if (IsBrowserGame)
                return false;
            if (_library is IGameReleasePolicy releasePolicy &&
                releasePolicy.IsUpdateRequired(Slug))
                return true;
            return _installation.Record is not null && _download is not null &&
                (SemanticVersionComparer.Compare(_download.Version, _installation.Record.Version) > 0 ||
                 (string.Equals(_download.Version, _installation.Record.Version,
                     StringComparison.Ordinal) &&
                  _download.ArtifactId != _installation.Record.ArtifactId));
        }
    }
    /// <summary>
    /// Verified requires both the trust state and a resolved manifest, so a verified install always
    /// has a manifest to pass.
    /// </summary>
    public bool HasVerifiedDownload =>
        _download?.TrustState == LauncherDownloadTrustState.Verified &&
        _download.VerifiedManifest is not null;
    /// <summary>
    /// Operator-trusted packages only count while the owner allows them, and only with a package
    /// present.
    /// </summary>
    public bool HasOperatorTrustedDownload =>
        _owner.AllowsOperatorTrustedZip &&
        _download?.TrustState == LauncherDownloadTrustState.OperatorTrusted &&
        _download.OperatorTrustedPackage is not null;
    public bool HasOperatorTrustedInstallation =>
        _owner.AllowsOperatorTrustedZip &&
        _installation.Record?.TrustState == GamePackageTrustState.OperatorTrusted;
    public bool HasOperatorTrustedNotice =>
        HasOperatorTrustedDownload || HasOperatorTrustedInstallation;
    /// <summary>
    /// Downloads are actionable only for non-browser games with either kind of trusted package.
    /// </summary>
    public bool HasActionableDownload =>
        !IsBrowserGame && (HasVerifiedDownload || HasOperatorTrustedDownload);
    /// <summary>
    /// The add-on appears only when operator-trusted packages are allowed, and only when the add-on
    /// summary, its artifact kind and its package kind all say GameAddon.
    /// </summary>
    public bool HasOptionalAddon =>
        !IsBrowserGame &&
        _owner.AllowsOperatorTrustedZip &&
        _addonDownload?.TrustState == LauncherDownloadTrustState.OperatorTrusted &&
        _addonDownload.ArtifactKind == LauncherDownloadArtifactKind.GameAddon &&
        _addonDownload.OperatorTrustedPackage?.Kind == OperatorTrustedZipKind.GameAddon;
    public bool IsOptionalAddonInstalled => _addonInspection.IsInstalled;

    /// <summary>
    /// Install and remove are mutually exclusive through IsOptionalAddonInstalled. Both need an
    /// idle, stopped, ready base game.
    /// </summary>
    public bool CanInstallAddon
        => !IsBusy && !IsRunning && IsReady && HasOptionalAddon && !IsOptionalAddonInstalled;

    public bool CanRemoveAddon
        => !IsBusy && !IsRunning && IsReady && HasOptionalAddon && IsOptionalAddonInstalled;

    public string OptionalAddonLabel => IsOptionalAddonInstalled
        ? _localizer["GameAddonInstalled"]
        : _localizer["GameAddonAvailable"];

    public bool HasTrustBadge => HasVerifiedDownload;

    public string TrustBadgeLabel =>
        HasVerifiedDownload ? _localizer["GameVerifiedBadge"] : string.Empty;

    public string TrustWarning =>
        HasOperatorTrustedNotice ? _localizer["GameQuickZipWarning"] : string.Empty;

    /// <summary>
    /// The launch path needs a ready install with no update. The install, update or repair path
    /// needs an actionable download. Example: installed with an update due but no trusted download
    /// gives false.
    /// </summary>
    public bool CanExecutePrimary =>
        !IsBusy && !IsRunning && !_installation.CleanupPending &&
        (IsBrowserGame
            ? _owner.CanPlayBrowserGame
            : (IsReady && !HasUpdate) || HasActionableDownload);
    public bool CanRepair => !IsBrowserGame && !IsBusy && !IsRunning && IsInstalled && HasActionableDownload;
    /// <summary>
    /// Pending cleanup allows uninstall even when nothing is installed, so the cleanup can be
    /// retried.
    /// </summary>
    public bool CanUninstall => !IsBrowserGame && !IsBusy && !IsRunning &&
                                (IsInstalled || _installation.CleanupPending);
    /// <summary>
    /// Installs in an external directory cannot be moved, and the library must implement
    /// IGameLibraryLocationOperations.
    /// </summary>
    public bool CanMove => !IsBrowserGame && !IsBusy && !IsRunning && IsReady &&
                           _installation.Record?.ExternalInstallDirectory is null &&
                           _library is IGameLibraryLocationOperations;
    public string MoveLabel => _localizer.IsPersian ? "جابجایی بازی" : "Move game";
    public string ProgressLabel => $"{ProgressPercent:0}%";
    public string InstallPathLabel => _installation.InstallPath ?? string.Empty;
    /// <summary>
    /// There are three states. Pending cleanup offers a retry, a managed install offers a full
    /// uninstall, and an external install is only forgotten, not deleted.
    /// </summary>
    public string UninstallLabel => _installation.CleanupPending
        ? _localizer["GameUninstallCleanupRetry"]
        : _installation.Record?.ExternalInstallDirectory is null
            ? _localizer["GameUninstall"]
            : _localizer.IsPersian ? "فراموش کردن این نصب" : "Forget this installation";
    /// <summary>
    /// Uses the same three-way split as UninstallLabel, so the confirmation always matches the
    /// button text.
    /// </summary>
    public string UninstallConfirmation => _localizer[
        _installation.CleanupPending ? "GameUninstallCleanupConfirmation" :
        _installation.Record?.ExternalInstallDirectory is null
            ? "GameUninstallPermanentlyConfirmation"
            : "GameForgetInstallationConfirmation"];
    /// <summary>
    /// Any non-empty code counts as an error, and that stops the automatic status refreshes.
    /// </summary>
    public bool HasError => ErrorCode.Length > 0;
    public bool IsDeepLinkTarget
    {
        get => _isDeepLinkTarget;
        internal set => SetProperty(ref _isDeepLinkTarget, value);
    }
    /// <summary>
    /// Launching reuses IsBusy to lock the commands but reports no progress, so the bar stays
    /// hidden.
    /// </summary>
    public bool IsProgressVisible => IsBusy && !_isLaunching;

    public AsyncRelayCommand PrimaryCommand { get; }
    public AsyncRelayCommand RepairCommand { get; }
    public AsyncRelayCommand UninstallCommand { get; }
    public RelayCommand PauseCommand { get; }
    public AsyncRelayCommand InstallAddonCommand { get; }
    public AsyncRelayCommand RemoveAddonCommand { get; }
    public AsyncRelayCommand MoveCommand { get; }
    public RelayCommand OpenDownloadsCommand { get; }
    public RelayCommand RemoveFromLibraryCommand { get; }

    /// <summary>
    /// Localized label for removing this game from the playlist surfaces.
    /// </summary>
    public string RemoveFromLibraryLabel =>
        _localizer.IsPersian ? "حذف از پلی‌لیست" : "Remove from playlist";

    /// <summary>
    /// Confirmation text for playlist removal. Installed files stay on disk;
    /// only the library association changes (no disk uninstall).
    /// </summary>
    public string RemovePlaylistConfirmation =>
        !IsInstalled
            ? (_localizer.IsPersian
                ? "این بازی از پلی‌لیست و بخش بازی‌های من حذف شود؟ هر زمان می‌توانی دوباره اضافه‌اش کنی."
                : "Remove this game from your playlist and My Games? You can add it again any time.")
            : _installation.Record?.ExternalInstallDirectory is null
                ? (_localizer.IsPersian
                    ? "از پلی‌لیست و بخش بازی‌های من حذف شود؟ فایل‌های نصب‌شده روی دیسک باقی می‌مانند. برای پاک کردن فایل‌ها «حذف نصب» را انتخاب کن."
                    : "Remove from your playlist and My Games? Installed files will stay on disk. Choose Uninstall to remove game files.")
                : (_localizer.IsPersian
                    ? "از پلی‌لیست و بخش بازی‌های من حذف شود؟ فایل‌های نصب‌شده روی دیسک باقی می‌مانند. برای حذف فایل‌ها از برنامهٔ حذف نصب خود بازی استفاده کن."
                    : "Remove from your playlist and My Games? Installed files will stay on disk. Use the game's own uninstaller to remove its files.");

    /// <summary>
    /// Besides notifying, the setter syncs the catalog entry with the current status and progress,
    /// and refreshes every command. On clearing, it lets the owner apply a rebuild that was
    /// deferred while the item was busy.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetProperty(ref _isBusy, value)) return;
            OnPropertyChanged(nameof(IsProgressVisible));
            OnPropertyChanged(nameof(PrimaryLabel));
            _owner.UpdateCatalogOperation(Slug, StatusMessage,
                ProgressPercent, value);
            RaiseCommands();
            if (!value) _owner.ApplyPendingRebuild();
        }
    }

    /// <summary>
    /// Each change is also pushed to the owner's catalog entry along with the current status and
    /// busy flag.
    /// </summary>
    public double ProgressPercent
    {
        get => _progressPercent;
        private set
        {
            if (!SetProperty(ref _progressPercent, value)) return;
            OnPropertyChanged(nameof(ProgressLabel));
            _owner.UpdateCatalogOperation(Slug, StatusMessage,
                value, IsBusy);
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            // Only a real change reaches the owner's catalog.
            if (SetProperty(ref _statusMessage, value))
                _owner.UpdateCatalogOperation(Slug, value,
                    ProgressPercent, IsBusy);
        }
    }

    public string ErrorCode
    {
        get => _errorCode;
        private set
        {
            // HasError is re-raised only when the code actually changes.
            if (SetProperty(ref _errorCode, value)) OnPropertyChanged(nameof(HasError));
        }
    }

    /// <summary>
    /// Returns false when inspection throws a GameLibraryException, after showing that error. Other
    /// exception types propagate to the caller.
    /// </summary>
    internal bool RefreshInstallation(bool clearOperationError = false)
    {
        try
        {
            _installation = _library.Inspect(Slug);
            // A paused item keeps its current code; otherwise the requested clear happens here.
            if (clearOperationError && !IsPaused) ErrorCode = string.Empty;
        }
        catch (GameLibraryException exception)
        {
            ApplyError(exception.Code);
            RefreshAllProperties();
            return false;
        }

        // A successful inspection may point at a different executable, so the running state is
        // rechecked before the full refresh.
        RefreshRunningState();
        RefreshAllProperties();
        return true;
    }

    private async Task InstallAddonAsync()
    {
        // Each of these checks is needed. The add-on must be offered, its package present, and the
        // library able to handle add-ons.
        if (!HasOptionalAddon ||
            _addonDownload?.OperatorTrustedPackage is not { } package ||
            _library is not IOperatorTrustedGameAddonOperations addons)
        {
            ApplyError("game_addon_installer_unavailable");
            return;
        }

        if (!Confirm(_localizer.IsPersian ? "افزونه دانلود و نصب شود؟" : "Download and install this add-on?")) return;

        // The new generation is captured before progress starts, so only this operation's reports
        // are accepted.
        var operation = ++_operationGeneration;
        IsBusy = true;
        ErrorCode = string.Empty;
        ProgressPercent = 0d;
        StatusMessage = _localizer.IsPersian ? "افزونه در صف نصب؛ پس از کار قبلی شروع می‌شود" : "Add-on queued; starts after the previous task";
        // Example: 25 of 200 bytes gives 12.5%. A total of 0 or less gives 0 instead of dividing
        // by zero. The result is clamped to 0–100.
        var rawProgress = new Progress<PackageTransferProgress>(item =>
        {
            if (!AcceptProgress(operation)) return;
            ProgressPercent = item.TotalSizeBytes <= 0
                ? 0d : Math.Clamp(item.TotalBytesTransferred * 100d / item.TotalSizeBytes, 0d, 100d);
            StatusMessage = AddonTransferStatus(_localizer, item.Stage);
        });
        // The library receives the wrapped reporter. Filtering by generation still happens in the
        // raw callback above.
        var progress = TransferProgressSampler.Wrap(rawProgress);

        try
        {
            // Passed CancellationToken.None rather than _operationCancellation's token, so
            // PauseCommand does not stop an add-on install.
            _addonInspection = await addons.InstallOrRepairOperatorTrustedAddonAsync(Slug, package, progress, CancellationToken.None);
            ProgressPercent = 100d;
            StatusMessage = _localizer["GameAddonReady"];
        }
        catch (Exception exception)
        {
            ApplyError(ErrorCodeOf(exception));
        }
        finally
        {
            // Bumped before IsBusy clears, so a report that arrives late cannot move the bar after
            // the operation ends.
            _operationGeneration++;
            IsBusy = false;
            RefreshAllProperties();
        }
    }

    /// <summary>
    /// Maps a transfer stage to add-on wording. Installing and Activating share one text, and any
    /// other stage reads as downloading.
    /// </summary>
    internal static string AddonTransferStatus(
        LocalizationService localizer,
        PackageTransferStage stage) => stage switch
    {
        PackageTransferStage.Preparing => localizer.IsPersian ? "آماده‌سازی افزونه" : "Preparing add-on",
        PackageTransferStage.Extracting => localizer.IsPersian ? "در حال استخراج فایل‌های افزونه" : "Extracting add-on files",
        PackageTransferStage.Verifying => localizer.IsPersian ? "در حال بررسی فایل‌های افزونه" : "Checking add-on files",
        PackageTransferStage.Installing or PackageTransferStage.Activating =>
            localizer["GameAddonInstalling"],
        PackageTransferStage.Completed => localizer.IsPersian ? "نهایی‌سازی نصب افزونه" : "Finalizing add-on installation",
        _ => localizer["GameAddonDownloading"]
    };

    private async Task RemoveAddonAsync()
    {
        var package = _addonDownload?.OperatorTrustedPackage;
        if (!HasOptionalAddon || package is null ||
            _library is not IOperatorTrustedGameAddonOperations addons)
        {
            ApplyError("game_addon_installer_unavailable");
            return;
        }

        IsBusy = true;
        ErrorCode = string.Empty;
        try
        {
            await addons.UninstallOperatorTrustedAddonAsync(Slug, package, CancellationToken.None);
            // Re-inspects after uninstalling, so the flag reflects what is actually on disk.
            _addonInspection = addons.InspectOperatorTrustedAddon(Slug, package);
            StatusMessage = _localizer["GameAddonRemoved"];
        }
        catch (Exception exception) { ApplyError(ErrorCodeOf(exception)); }
        finally { IsBusy = false; RefreshAllProperties(); }
    }

    private void RefreshAddonInspection()
    {
        // Falls back to "not installed" when there is no add-on package or the library lacks
        // add-on support. RefreshAllProperties calls this, so every full refresh re-reads the
        // add-on state.
        _addonInspection = _addonDownload?.OperatorTrustedPackage is { } package
            && _library is IOperatorTrustedGameAddonOperations addons
            ? addons.InspectOperatorTrustedAddon(Slug, package)
            : new BelneDor.Services.Games.GameAddonInstallationInspection(false);
    }

    /// <summary>
    /// Re-raises the language-dependent strings and recomputes the status in the new language.
    /// </summary>
    internal void RefreshLocalization()
    {
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(PrimaryLabel));
        OnPropertyChanged(nameof(OnlinePlayersLabel));
        OnPropertyChanged(nameof(OnlinePlayersHint));
        OnPropertyChanged(nameof(TrustBadgeLabel));
        OnPropertyChanged(nameof(TrustWarning));
        OnPropertyChanged(nameof(UninstallLabel));
        OnPropertyChanged(nameof(UninstallConfirmation));
        RefreshStatus();
    }

    private async Task ExecutePrimaryAsync()
    {
        // While busy, the primary button sends the user to the downloads view instead of starting
        // anything else.
        if (IsBusy)
        {
            _owner.RequestOpenDownloads();
            return;
        }
        if (IsBrowserGame)
        {
            if (_disposed) return;
            var opened = _owner.OpenBrowserGame(Slug);
            StatusMessage = opened
                ? _localizer.IsPersian ? "بازی در مرورگر باز شد." : "Game opened in your browser."
                : _localizer.IsPersian ? "باز شدن بازی انجام نشد؛ اتصال حساب و مرورگر را بررسی کنید." : "Game could not open; check your account and browser.";
            return;
        }
        // Re-inspects first and clears the previous operation's error. A failed inspection already
        // shows its error, so nothing else runs.
        if (_disposed || !RefreshInstallation(clearOperationError: true))
            return;
        if (IsRunning)
        {
            StatusMessage = _localizer["GameRunning"];
            return;
        }
        if (IsReady && !HasUpdate)
        {
            // For the dayz slug, a ready game opens the owner's server list and is not launched
            // here.
            if (Slug == "dayz")
            {
                _owner.OpenDayZServers();
                return;
            }
            try
            {
                // Set before IsBusy, so the label and progress notifications raised by IsBusy
                // already see "launching". It is likewise cleared before IsBusy in the finally
                // block.
                _isLaunching = true;
                IsBusy = true;
                // Launching runs on the thread pool to keep the UI thread free. The result goes to
                // the playtime observer, if one was supplied.
                var result = await Task.Run(
                    () => _library.LaunchPortable(Slug));
                _playtimeObserver?.ObserveLaunch(Slug, result);
                ErrorCode = string.Empty;
                StatusMessage = _localizer["GameLaunchStarted"];
            }
            catch (Exception exception)
            {
                ApplyError(ErrorCodeOf(exception));
            }
            finally
            {
                _isLaunching = false;
                IsBusy = false;
                // Rechecking after the launch lets the item pick up the new process as running.
                RefreshRunningState();
                RefreshAllProperties();
            }
            return;
        }

        // Anything not launchable falls through to install, update or repair.
        await InstallOrRepairAsync();
    }

    private async Task InstallOrRepairAsync()
    {
        if (IsBusy)
        {
            _owner.RequestOpenDownloads();
            return;
        }
        if (_disposed || !RefreshInstallation(clearOperationError: true)) return;
        if (IsRunning)
        {
            StatusMessage = _localizer["GameRunning"];
            return;
        }
        var resolved = _download?.VerifiedManifest;
        var quickPackage = _download?.OperatorTrustedPackage;
        if (!HasActionableDownload)
        {
            // Without a usable download, the download's own error code is shown, or the fallback
            // code when none is given.
            ApplyError(_download?.ErrorCode ?? "release_trust_anchor_unavailable");
            return;
        }
        // Guards the two objects that the install call below dereferences with "!".
        if ((HasVerifiedDownload && resolved is null) ||
            (HasOperatorTrustedDownload && quickPackage is null))
        {
            ApplyError("game_artifact_contract_mismatch");
            return;
        }
        // A fresh install with location support asks for a destination. Resuming after a pause,
        // repairs, and libraries without location support use the confirmation dialog instead.
        if (!IsInstalled && !IsPaused &&
            _library is IGameLibraryLocationOperations locations)
        {
            // The expected size is the quick package's size, else the sum of the manifest's file
            // sizes, else null. Cancelling the dialog aborts with no change.
            var destination = InstallGameDialog.Choose(_localizer, DisplayName, ArtworkUri, _library.LibraryRoot,
                quickPackage?.ExpectedSizeBytes ?? (resolved is null ? (long?)null : resolved.Files.Sum(static file => file.SizeBytes)));
            if (destination is null) return;
            try { locations.SetInstallDestination(Slug, destination); }
            catch (Exception exception)
            {
                ApplyError(ErrorCodeOf(exception));
                return;
            }
        }
        else if (!Confirm(IsInstalled
            ? _localizer.IsPersian ? "آخرین نسخه از سرور دریافت و فایل‌های بازی بازسازی شوند؟" : "Download the current server release and rebuild the game files?"
            : _localizer.IsPersian ? "دانلود و نصب بازی آغاز شود؟" : "Start downloading and installing this game?"))
            return;

        IsBusy = true;
        IsPaused = false;
        _uninstallFeedbackKey = null;
        // The previous source is disposed and replaced, so Pause cancels only this run.
        _operationCancellation?.Dispose();
        _operationCancellation = new CancellationTokenSource();
        var cancellationToken = _operationCancellation.Token;
        var operation = ++_operationGeneration;
        ErrorCode = string.Empty;
        ProgressPercent = 0d;
        StatusMessage = _localizer.IsPersian ? "در صف نصب؛ پس از بازی قبلی شروع می‌شود" : "Queued; starts after the previous game";
        var rawProgress = new Progress<PackageTransferProgress>(item =>
        {
            if (!AcceptProgress(operation)) return;
            ProgressPercent = item.TotalSizeBytes <= 0
                ? 0d
                : Math.Clamp(item.TotalBytesTransferred * 100d / item.TotalSizeBytes, 0d, 100d);
            // Maps each stage to a status text. For installer-type packages, the Installing stage
            // reads "installing" unless the reported file name is "extracting".
            StatusMessage = item.Stage switch
            {
                PackageTransferStage.Preparing => _localizer.IsPersian ? "آماده‌سازی نصب" : "Preparing installation",
                PackageTransferStage.Extracting => _localizer.IsPersian ? "در حال استخراج فایل‌ها" : "Extracting game files",
                PackageTransferStage.Installing => quickPackage?.InstallMode is "installer_exe" or "installer_zip" && item.FileName != "extracting"
                    ? _localizer["GameInstalling"]
                    : _localizer.IsPersian ? "در حال استخراج فایل‌ها" : "Extracting game files",
                PackageTransferStage.Verifying => _localizer.IsPersian ? "در حال بررسی فایل‌ها" : "Checking files",
                PackageTransferStage.Completed => _localizer.IsPersian ? "نهایی‌سازی نصب" : "Finalizing installation",
                PackageTransferStage.Activating => _localizer[HasOperatorTrustedDownload
                    ? "GameQuickZipActivating" : "GameActivating"],
                _ => _localizer[HasOperatorTrustedDownload ? "GameQuickZipDownloading" : "GameDownloading"]
            };
        });
        var progress = TransferProgressSampler.Wrap(rawProgress);

        try
        {
            // The operator-trusted path requires a library implementing
            // IOperatorTrustedGameLibraryOperations. Otherwise a GameLibraryException is thrown
            // and handled below as an ordinary error.
            _installation = HasOperatorTrustedDownload
                ? await (_library as IOperatorTrustedGameLibraryOperations
                         ?? throw new GameLibraryException("operator_zip_installer_unavailable", null))
                    .InstallOrRepairOperatorTrustedAsync(
                        Slug,
                        quickPackage!,
                        progress,
                        cancellationToken)
                : await _library.InstallOrRepairAsync(Slug, resolved!, progress, cancellationToken);

            ProgressPercent = 100d;
            // The owner is told about the new inspection and launch state before the finally block
            // refreshes this item.
            _owner.ReportInstallation(_installation);
            StatusMessage = _localizer["GameReady"];
            _owner.RefreshLaunchState();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            IsPaused = true;
            ErrorCode = string.Empty;
            StatusMessage = _localizer["GameDownloadPaused"];
        }
        catch (Exception exception)
        {
            ApplyError(ErrorCodeOf(exception));
        }
        finally
        {
            // The generation is bumped before IsBusy clears, so late progress cannot reopen the
            // bar.
            _operationGeneration++;
            IsBusy = false;
            RefreshAllProperties();
            _owner.RefreshLaunchState();
        }
    }

    private async Task UninstallAsync()
    {
        try
        {
            // Inspects fresh rather than trusting the cached state, because the guard may be
            // stale.
            _installation = _library.Inspect(Slug);
        }
        catch (Exception exception)
        {
            ApplyError(ErrorCodeOf(exception));
            return;
        }
        // When there is nothing to uninstall or clean up, this only refreshes, so the UI catches
        // up with what is on disk.
        if (!IsInstalled && !_installation.CleanupPending)
        {
            RefreshAllProperties();
            return;
        }
        if (!Confirm(UninstallConfirmation)) return;

        IsBusy = true;
        IsPaused = false;
        ErrorCode = string.Empty;
        _uninstallFeedbackKey = null;
        try
        {
            var result = await _library.UninstallAsync(Slug);
            _installation = _library.Inspect(Slug);
            // Pending cleanup, a forgotten external install and a permanent deletion each get
            // their own message. The key is kept so RefreshStatus keeps showing it while the game
            // is uninstalled.
            _uninstallFeedbackKey = result.CleanupPending
                ? "GameUninstallCleanupPending"
                : result.ExternalInstallation
                    ? "GameInstallationForgotten"
                    : "GameUninstalledPermanently";
            StatusMessage = _localizer[_uninstallFeedbackKey];
            _owner.RefreshLaunchState();
        }
        catch (Exception exception)
        {
            ApplyError(ErrorCodeOf(exception));
        }
        finally
        {
            IsBusy = false;
            RefreshAllProperties();
        }
    }

    /// <summary>
    /// Only an install or repair is cancellable. Launches, moves, uninstalls and add-on work are
    /// not tied to this source.
    /// </summary>
    private void Pause()
    {
        if (IsBusy) _operationCancellation?.Cancel();
    }

    private bool Confirm(string message)
    {
        return ActionConfirmationDialog.Confirm(_localizer, DisplayName, message);
    }

    private string? SelectDestination(string initial)
    {
        // Without a WPF Application, no dialog is shown and the initial folder is returned as the
        // choice.
        if (Application.Current is null) return initial;
        // A folder that does not exist yields an empty initial directory, and cancelling the
        // dialog returns null.
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = _localizer.IsPersian
                ? "محل نصب بازی را انتخاب کنید — پوشه games به‌صورت خودکار ساخته می‌شود"
                : "Choose installation location — a games subfolder will be created",
            InitialDirectory = System.IO.Directory.Exists(initial) ? initial : string.Empty,
            Multiselect = false
        };
        return dialog.ShowDialog(Application.Current.MainWindow) == true
            ? dialog.FolderName : null;
    }

    private async Task MoveAsync()
    {
        // CanMove is re-checked here because the handler can run after the state changed since the
        // button was last enabled.
        if (_library is not IGameLibraryLocationOperations locations || !CanMove)
            return;
        // Starts the folder dialog at the record's managed library root, or at the library root
        // when the record has none.
        var destination = SelectDestination(
            _installation.Record?.ManagedLibraryRoot ?? _library.LibraryRoot);
        if (destination is null || !Confirm(_localizer.IsPersian
            ? "بازی به مسیر انتخاب‌شده جابجا شود؟"
            : "Move this game to the selected location?")) return;
        IsBusy = true;
        StatusMessage = _localizer.IsPersian ? "در حال جابجایی بازی؛ لانچر را نبندید" : "Moving game; keep the launcher open";
        try
        {
            // The library returns the new inspection, so no separate re-inspection is needed.
            var inspection = await locations.MoveAsync(
                Slug, destination);
            _installation = inspection;
            ErrorCode = string.Empty;
        }
        catch (Exception exception) { ApplyError(ErrorCodeOf(exception)); }
        finally { IsBusy = false; RefreshAllProperties(); }
    }

    /// <summary>
    /// Re-raises every state-dependent property after _installation changes. It re-inspects the
    /// add-on before raising the add-on properties, so bindings read the new state.
    /// </summary>
    private void RefreshAllProperties()
    {
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(VersionLabel));
        OnPropertyChanged(nameof(PrimaryLabel));
        OnPropertyChanged(nameof(IsInstalled));
        OnPropertyChanged(nameof(CanMove));
        OnPropertyChanged(nameof(InstallPathLabel));
        OnPropertyChanged(nameof(UninstallLabel));
        OnPropertyChanged(nameof(UninstallConfirmation));
        OnPropertyChanged(nameof(IsReady));
        OnPropertyChanged(nameof(IsBroken));
        OnPropertyChanged(nameof(HasUpdate));
        OnPropertyChanged(nameof(ReadyForLibrarySort));
        RefreshPlaytime();
        OnPropertyChanged(nameof(HasVerifiedDownload));
        OnPropertyChanged(nameof(HasOperatorTrustedDownload));
        OnPropertyChanged(nameof(HasOperatorTrustedInstallation));
        OnPropertyChanged(nameof(HasOperatorTrustedNotice));
        OnPropertyChanged(nameof(HasActionableDownload));
        RefreshAddonInspection();
        OnPropertyChanged(nameof(HasOptionalAddon));
        OnPropertyChanged(nameof(IsOptionalAddonInstalled));
        OnPropertyChanged(nameof(CanInstallAddon));
        OnPropertyChanged(nameof(CanRemoveAddon));
        OnPropertyChanged(nameof(OptionalAddonLabel));
        OnPropertyChanged(nameof(HasTrustBadge));
        OnPropertyChanged(nameof(TrustBadgeLabel));
        OnPropertyChanged(nameof(TrustWarning));
        RaiseCommands();
        // A showing error keeps its message, and the status is recomputed only when there is none.
        if (!HasError) RefreshStatus();
    }

    /// <summary>
    /// Picks the idle status by priority: browser, running, cleanup pending, uninstall feedback,
    /// paused, then installation health. While busy, the operation's own status stays.
    /// </summary>
    private void RefreshStatus()
    {
        if (IsBusy) return;
        if (IsBrowserGame)
        {
            StatusMessage = _localizer.IsPersian
                ? "آماده بازی آنلاین؛ نیازی به نصب نیست"
                : "Ready to play online; no installation needed";
            return;
        }
        if (IsRunning)
        {
            StatusMessage = _localizer["GameRunning"];
            return;
        }
        if (_installation.CleanupPending)
        {
            StatusMessage = _localizer["GameUninstallCleanupPending"];
            return;
        }
        if (!IsInstalled && _uninstallFeedbackKey is not null)
        {
            StatusMessage = _localizer[_uninstallFeedbackKey];
            return;
        }
        // Once the game is installed again, the old uninstall message is dropped.
        if (IsInstalled) _uninstallFeedbackKey = null;
        if (IsPaused)
        {
            StatusMessage = _localizer["GameDownloadPaused"];
            return;
        }
        // Ready installs report updates, distinguishing quick-zip updates. Uninstalled games
        // report a missing download, a quick package, a missing trust anchor, or a normal
        // availability.
        StatusMessage = _installation.Health switch
        {
            GameInstallHealth.Ready when HasUpdate && HasOperatorTrustedDownload =>
                _localizer["GameQuickZipUpdateAvailable"],
            GameInstallHealth.Ready when HasUpdate => _localizer["GameUpdateAvailable"],
            GameInstallHealth.Ready => _localizer["GameReady"],
            GameInstallHealth.Broken => _localizer["GameInstallBroken"],
            _ when _download is null => _localizer["GameNoDownload"],
            _ when HasOperatorTrustedDownload => _localizer["GameQuickZipAvailable"],
            _ when !HasActionableDownload => _localizer["GameTrustAnchorMissing"],
            _ => _localizer["GameAvailable"]
        };
    }

    /// <summary>
    /// Sets the code, then resolves a message. Launch-failure presentation comes first, then the
    /// PsGuard messages for the "psguard_" prefix, then the known codes below. Any other code gets
    /// the generic failure text.
    /// </summary>
    private void ApplyError(string code)
    {
        ErrorCode = code;
        StatusMessage = GameLaunchFailurePresentation.For(
                code,
                _localizer.IsPersian)
            ?? (code.StartsWith("psguard_", StringComparison.Ordinal)
                ? PsGuardErrorMessage.For(code, _localizer.IsPersian)
                : code switch
                {
                    "game_already_running" => _localizer["GameRunning"],
                    "game_executable_missing" or "game_executable_missing_after_install" => _localizer["GameExecutableMissingHelp"],
                    "game_registry_write_failed" => _localizer.IsPersian
                        ? "فایل‌ها دریافت شدند، اما ذخیره وضعیت نصب انجام نشد. دوباره نصب را بزنید؛ بسته دانلودشده برای تلاش مجدد حفظ شده است."
                        : "The files were downloaded, but saving the installation state failed. Retry installation; the downloaded package has been preserved.",
                    "game_uninstall_cleanup_pending" => _localizer["GameUninstallCleanupPending"],
                    "game_uninstall_receipt_invalid" => _localizer["GameUninstallReceiptInvalid"],
                    "game_update_required" => _localizer["GameUpdateAvailable"],
                    "game_release_check_failed" => _localizer.IsPersian
                        ? "بررسی آخرین نسخه بازی انجام نشد. اتصال اینترنت را بررسی و دوباره تلاش کنید."
                        : "Could not check the latest game release. Check your connection and try again.",
                    "game_installer_select_install_folder" => _localizer.IsPersian
                        ? "نصب‌کننده تمام شد؛ پوشه‌ای که بازی را در آن نصب کردید انتخاب کنید."
                        : "Setup finished. Select the folder where you installed the game.",
                    "game_installer_cancelled_or_failed" => _localizer.IsPersian
                        ? "نصب بازی کامل نشد. نصب‌کننده را دوباره اجرا و مراحلش را تکمیل کنید."
                        : "Setup did not finish. Run it again and complete its steps.",
                    "game_account_required" => _localizer.IsPersian
                        ? "برای نصب و اجرای بازی ابتدا حساب کاربری خود را به لانچر متصل کنید."
                        : "Connect your account to the launcher before installing or playing.",
                    "game_account_invalid" or "game_account_check_failed" => _localizer.IsPersian
                        ? "بررسی حساب انجام نشد. اتصال اینترنت را بررسی و دوباره تلاش کنید."
                        : "Account verification failed. Check your connection and try again.",
                    "game_server_steam_required" => _localizer.IsPersian
                        ? "برای اجرای DayZ، حساب Steam خود را در پروفایل سایت متصل و تأیید کنید."
                        : "Link and verify your Steam account in your website profile before playing DayZ.",
                    _ => _localizer["GameActionFailed"]
                });
    }

    /// <summary>
    /// Because ApplyError has already set the code, RefreshAllProperties leaves the error message
    /// in place while updating everything else.
    /// </summary>
    internal void RestoreOperationError(string code)
    {
        ApplyError(code);
        RefreshAllProperties();
    }

    /// <summary>
    /// Only these two exception types carry a code; any other exception becomes
    /// "game_action_failed".
    /// </summary>
    private static string ErrorCodeOf(Exception exception) => exception switch
    {
        GameLibraryException libraryException => libraryException.Code,
        GameLaunchExecutionException launchException => launchException.Code,
        _ => "game_action_failed"
    };

    /// <summary>
    /// Every command re-queries its can-execute predicate. It is called after each busy, running or
    /// installation change.
    /// </summary>
    private void RaiseCommands()
    {
        PrimaryCommand.RaiseCanExecuteChanged();
        RepairCommand.RaiseCanExecuteChanged();
        UninstallCommand.RaiseCanExecuteChanged();
        PauseCommand.RaiseCanExecuteChanged();
        InstallAddonCommand.RaiseCanExecuteChanged();
        RemoveAddonCommand.RaiseCanExecuteChanged();
        MoveCommand.RaiseCanExecuteChanged();
        RemoveFromLibraryCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Calling Dispose again does nothing. The generation bump drops pending progress, and a
    /// running or paused install is cancelled before its token source is disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _operationGeneration++;
        if (IsBusy || IsPaused) _operationCancellation?.Cancel();
        _operationCancellation?.Dispose();
    }

    /// <summary>
    /// Compares with the fingerprint taken in the constructor, using the same flag, so the owner
    /// can tell whether this item still matches the catalog data.
    /// </summary>
    internal bool MatchesDefinition(
        LauncherGameSummary? game,
        LauncherDownloadSummary? download,
        LauncherDownloadSummary? addon,
        LauncherManagedApplication? @managed) =>
        _definition == GameCenterViewModel.DefinitionOf(
            game, download, addon, @managed, true);

    /// <summary>
    /// Browser games sort as ready without checking the owner's browser-play state, unlike IsReady.
    /// </summary>
    public bool ReadyForLibrarySort => IsBrowserGame || _installation.IsReady;
    /// <summary>
    /// Shows zero when the owner has no playtime entry for this slug.
    /// </summary>
    public long PlaytimeSeconds => _owner.PlaytimeFor(Slug)
        ?.PlaytimeSeconds ?? 0;
    public DateTimeOffset? LastPlayedAt => _owner.PlaytimeFor(Slug)?.LastPlayedAt;
    public string PlaytimeLabel =>
        _owner.PlaytimeLabelFor(_owner.PlaytimeFor(Slug));
    public string LastPlayedLabel =>
        _owner.LastPlayedLabelFor(_owner.PlaytimeFor(Slug));

    /// <summary>
    /// Raises all four playtime properties together, because they all read the same owner entry. It
    /// is called from RefreshAllProperties and can also be called alone.
    /// </summary>
    internal void RefreshPlaytime()
    {
        foreach (var property in new[]
        {
            nameof(PlaytimeSeconds), nameof(LastPlayedAt),
            nameof(PlaytimeLabel), nameof(LastPlayedLabel)
        })
            OnPropertyChanged(property);
    }
}
