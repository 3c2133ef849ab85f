/*
 * A WPF view model for one game tile, combining the catalogue summary, the optional download
 * summary, managed-application data and a local installation inspection into the labels, flags and
 * commands the view binds to. State changes arrive through the internal Apply and Refresh methods
 * the owner calls. Each one overwrites its field and raises PropertyChanged for the properties
 * derived from it. Those that change action availability also re-evaluate PrimaryActionCommand.
 * Most flags are recomputed on every read, so only the last value each Apply method wrote matters.
 * Artwork paths are filtered to https URIs on the portal host with specific path shapes, and a
 * stable palette colour stands in when none survives.
 */
using BelneDor.Services.Api;
using BelneDor.Services.Games;
using BelneDor.Services;
using BelneDor.Services.Portal;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BelneDor.Services.Social;
using System.Windows;
using System.Windows.Media;

namespace BelneDor.ViewModels;

/// <summary>
/// Change notification comes from ObservableObject's SetProperty and OnPropertyChanged; the fields
/// below hold constructor inputs plus the state that the Apply methods replace.
/// </summary>
public sealed class GameCatalogCardViewModel : ObservableObject, ILibraryPresentationItem
{
    // Accept only controlled path fields on the portal origin.
    private static readonly Uri PortalOrigin = new("https://play.launcher.example/");
    /// <summary>
    /// False means some server counts were missing, so a positive count is only a lower bound and
    /// is shown with a "+" suffix.
    /// </summary>
    private bool OnlinePlayersComplete;
    private readonly BelneDor.Services.LocalizationService LocalizationService;
    private readonly IGameLibraryOperations LibraryOperations;
    private readonly LauncherGameSummary GameSummary;
    private readonly LauncherDownloadSummary? DownloadSummary;
    private readonly LauncherManagedApplication? ManagedApplication;
    /// <summary>
    /// Gates HasOperatorTrustedPackage: without this flag an operator-trusted download never counts
    /// as actionable.
    /// </summary>
    private readonly bool AllowsOperatorTrustedZip;
    private readonly bool IsSignedIn;
    private readonly Func<string, bool> _toggleLibrary;
    /// <summary>
    /// Community null with CommunityUnavailable false means ratings are still syncing;
    /// ApplyCommunity clears the flag and MarkCommunityUnavailable sets it only while no snapshot
    /// exists.
    /// </summary>
    private LauncherGameCommunitySnapshot? Community;
    private bool CommunityUnavailable;
    private bool _isInLibrary;
    /// <summary>
    /// Replaced by ApplyInstallation; its Health, Record and paths feed most status flags and the
    /// running probe.
    /// </summary>
    private GameInstallationInspection Installation;
    private bool _isRunning;
    private bool OperationBusy;
    /// <summary>
    /// Set by ApplyOperation; while non-null it overrides the health-based text in
    /// AvailabilityLabel.
    /// </summary>
    private string? OperationStatus;
    private string Definition = string.Empty;
    private int? _onlinePlayers;
    /// <summary>
    /// toggleLibrary returns the resulting membership, which is stored as IsInLibrary;
    /// executePrimary and openCommunity are only captured in commands.
    /// </summary>
    internal GameCatalogCardViewModel(
        BelneDor.Services.LocalizationService localizer,
        IGameLibraryOperations library,
        LauncherGameSummary game,
        LauncherDownloadSummary? download,
        LauncherManagedApplication? managedGame,
        bool allowsOperatorTrustedZip,
        bool isInLibrary,
        Func<string, bool> toggleLibrary,
        Func<string, bool> executePrimary,
        Action<string> openCommunity,
        bool isSignedIn = true)
    {
        LocalizationService = localizer;
        LibraryOperations = library;
        GameSummary = game;
        _onlinePlayers = game.OnlinePlayers;
        OnlinePlayersComplete = game.OnlinePlayersComplete;
        DownloadSummary = download;
        ManagedApplication = managedGame;
        // MatchesDefinition recomputes this with the same null fourth argument, so both
        // fingerprints are built the same way.
        Definition = GameCenterViewModel.DefinitionOf(game, download, null, managedGame, isSignedIn);
        AllowsOperatorTrustedZip = allowsOperatorTrustedZip;
        IsSignedIn = isSignedIn;
        _isInLibrary = isInLibrary;
        _toggleLibrary = toggleLibrary;
        try
        {
            Installation = library.Inspect(game.Slug);
        }
        catch (GameLibraryException exception)
        {
            // A corrupted profile shows a safe not-installed state rather than
            // making the constructor throw.
            Installation = new GameInstallationInspection(
                GameInstallHealth.NotInstalled,
                null,
                null,
                null,
                exception.Code,
                false);
        }
        // Artwork prefers the background and falls back to the icon, while IconUri prefers the
        // icon, so a game with only one accepted image uses it for both.
        ArtworkUri = SafeArtworkUri(game.BackgroundPath) ?? SafeArtworkUri(game.IconPath);
        IconUri = SafeArtworkUri(game.IconPath) ?? ArtworkUri;
        // Derived from the slug alone, so the same game keeps the same colour on every card and
        // every launch.
        PlaceholderBrush = CreatePlaceholderBrush(game.Slug);
        ToggleLibraryCommand = new RelayCommand(_ => ToggleLibrary());
        // CanExecute follows HasPrimaryAction; every method that changes its inputs calls
        // RaiseCanExecuteChanged so the button state stays current.
        PrimaryActionCommand = new RelayCommand(
            _ => executePrimary(Slug),
            _ => HasPrimaryAction);
        OpenReviewsCommand = new RelayCommand(_ => openCommunity(Slug));
    }

    public bool IsRunning => _isRunning;
    public string Slug => GameSummary.Slug;
    /// <summary>
    /// In Persian mode the Persian name is always used; otherwise the English name, falling back to
    /// Persian when it is null.
    /// </summary>
    public string DisplayName => LocalizationService.IsPersian ? GameSummary.NameFa : GameSummary.NameEn ?? GameSummary.NameFa;
    public string SearchText => string.Join(' ', GameSummary.NameFa, GameSummary.NameEn ?? "", GameSummary.Slug, GameSummary.PlayMode ?? "");
    public string Monogram => BuildMonogram(DisplayName);
    public Uri? ArtworkUri { get; }
    public Uri? IconUri { get; }
    public bool HasArtwork => ArtworkUri is not null;
    public bool HasIcon => IconUri is not null;
    public Brush PlaceholderBrush { get; }
    /// <summary>
    /// Every health other than NotInstalled, Broken included, counts as installed.
    /// </summary>
    public bool IsInstalled => Installation.Health != GameInstallHealth.NotInstalled;
    // Browser games use a portal-owned Play action and have no desktop
    // package.
    public bool IsBrowserGame => LauncherBrowserGamePolicy.IsAllowedPath(Slug, GameSummary.BrowserPlayPath);
    public bool IsReady => Installation.IsReady;
    // A release policy that requires an update wins even when the local installation is Ready.
    public bool HasUpdate => !IsBrowserGame
        && ((LibraryOperations as IGameReleasePolicy)?.IsUpdateRequired(Slug) == true
            || (Installation.Record is not null && DownloadSummary is not null
                // A newer version, or the same version with a different
                // artifact, counts as an update.
                && (BelneDor.Core.Distribution.SemanticVersionComparer.Compare(
                        DownloadSummary.Version, Installation.Record.Version) > 0
                    || (string.Equals(DownloadSummary.Version, Installation.Record.Version, StringComparison.Ordinal)
                        && DownloadSummary.ArtifactId != Installation.Record.ArtifactId))));
    /// <summary>
    /// Both the Verified state and a present manifest are required; either alone is not enough.
    /// </summary>
    public bool HasVerifiedPackage => DownloadSummary?.TrustState == LauncherDownloadTrustState.Verified
        && DownloadSummary.VerifiedManifest is not null;

    /// <summary>
    /// Needs three things together: the constructor flag, the OperatorTrusted state and a package
    /// object.
    /// </summary>
    public bool HasOperatorTrustedPackage =>
        AllowsOperatorTrustedZip
        && DownloadSummary?.TrustState == LauncherDownloadTrustState.OperatorTrusted
        && DownloadSummary.OperatorTrustedPackage is not null;

    public bool HasActionablePackage => HasVerifiedPackage || HasOperatorTrustedPackage;

    // Browser games launch from the portal and never count as a pending
    // desktop package.
    public bool IsPackagePending => !IsBrowserGame && !IsInstalled && !HasActionablePackage;
    // Installed games that need an update or repair expose their action only
    // when an actionable package exists.
    public bool HasPrimaryAction => !IsRunning
        && (!IsSignedIn
            || IsBrowserGame
            || ((!IsReady || HasUpdate) ? HasActionablePackage : true));
    public string PrimaryActionLabel
    {
        get
        {
            // Checks run in priority order: running, busy, signed out, browser game, then
            // installation health.
            if (IsRunning) return LocalizationService["GameRunning"];
            // Running library work is followed on the Downloads page.
            if (OperationBusy) return LocalizationService.IsPersian ? "مشاهده در دانلودها" : "View downloads";
            if (!IsSignedIn) return LocalizationService.IsPersian ? "ورود برای نصب و بازی" : "Sign in to install & play";
            // Browser-portal games play without installation.
            if (IsBrowserGame) return LocalizationService.IsPersian ? "اجرای بازی" : "Play game";
            // The HasUpdate guard comes first, so an update label wins over Ready; one hard-coded
            // slug shows the server navigation label instead of Play when ready.
            return Installation.Health switch
            {
                _ when HasUpdate => LocalizationService["GameUpdate"],
                GameInstallHealth.Ready when Slug == "dayz" => LocalizationService["NavServers"],
                GameInstallHealth.Ready => LocalizationService.IsPersian ? "اجرا" : "Play",
                GameInstallHealth.Broken => LocalizationService.IsPersian ? "Repair بازی" : "Repair game",
                _ => LocalizationService.IsPersian ? "دانلود و نصب" : "Download & install"
            };
        }
    }
    public bool IsInLibrary
    {
        get => _isInLibrary;
        private set
        {
            // SetProperty returns false when the value is unchanged, so the dependent label is
            // re-raised only on a real change.
            if (!SetProperty(ref _isInLibrary, value)) return;
            OnPropertyChanged(nameof(LibraryButtonLabel));
        }
    }

    public string LibraryButtonLabel => IsInLibrary
        ? LocalizationService.IsPersian ? "مشاهده در بازی‌های من" : "View in My Games"
        : LocalizationService.IsPersian ? "افزودن به پلی‌لیست" : "Add to playlist";
    public string AvailabilityLabel
    {
        get
        {
            if (IsRunning) return LocalizationService["GameRunning"];
            if (!IsSignedIn) return LocalizationService.IsPersian
                ? "برای دانلود و بازی وارد حساب شوید"
                : "Sign in to download and play";
            if (IsBrowserGame) return LocalizationService.IsPersian ? "اجرای آنلاین؛ بدون دانلود و نصب" : "Play online; no download or installation";
            // An update with no actionable package maps to the trust-anchor-missing text rather
            // than an update offer.
            return OperationStatus ?? Installation.Health switch
            {
                _ when HasUpdate => LocalizationService[HasActionablePackage ? "GameUpdateAvailable" : "GameTrustAnchorMissing"],
                GameInstallHealth.Ready => LocalizationService.IsPersian ? "آمادهٔ اجرا" : "Ready to play",
                GameInstallHealth.Broken when HasActionablePackage => LocalizationService.IsPersian ? "نیازمند Repair" : "Repair available",
                GameInstallHealth.Broken => LocalizationService.IsPersian ? "Repair در انتظار بسته" : "Repair package pending",
                _ when HasVerifiedPackage || HasOperatorTrustedPackage => LocalizationService.IsPersian ? "آمادهٔ دانلود و نصب" : "Ready to download & install",
                _ => LocalizationService.IsPersian ? "دانلود این بازی هنوز در دسترس نیست" : "Download is not available yet"
            };
        }
    }
    /// <summary>
    /// One hard-coded slug shows a fixed version string instead of the download's version; with no
    /// download the label is an em-dash.
    /// </summary>
    public string PackageVersionLabel =>
        Slug == "dayz" && DownloadSummary is not null
            ? "v1.30.164200"
            : DownloadSummary is not null ? "v" + DownloadSummary.Version : "—";
    public int? OnlinePlayers => _onlinePlayers;
    // A known zero is shown only when the count is complete; an incomplete
    // positive count gets a "+" suffix and unknown counts show an em-dash.
    public string OnlinePlayersLabel =>
        _onlinePlayers is > 0 || (_onlinePlayers is not null && OnlinePlayersComplete)
            ? _onlinePlayers.GetValueOrDefault().ToString("N0", CultureInfo.CurrentCulture) +
                (OnlinePlayersComplete ? string.Empty : "+")
            : "—";
    public string OnlinePlayersHint
    {
        get
        {
            // A known count that covers every server gets the total hint; a positive partial count
            // gets the lower-bound hint; anything else reads as unavailable.
            if (OnlinePlayersComplete && _onlinePlayers is not null) return LocalizationService.IsPersian
                ? "مجموع بازیکنان آنلاین سرورهای این بازی"
                : "Players online across this game's servers";
            return _onlinePlayers is > 0
                ? LocalizationService.IsPersian
                    ? "حداقل بازیکنان آنلاین؛ وضعیت بعضی سرورها هنوز مشخص نیست"
                    : "At least this many players are online; some server counts are unavailable"
                : LocalizationService.IsPersian
                    ? "آمار آنلاین فعلاً در دسترس نیست"
                    : "Online player count is currently unavailable";
        }
    }
    internal void ApplyOnlinePlayers(int? count, bool complete)
    {
        // Returns early when neither value changed, so repeated polls raise no redundant
        // notifications.
        if (_onlinePlayers == count && OnlinePlayersComplete == complete) return;
        _onlinePlayers = count;
        OnlinePlayersComplete = complete;
        OnPropertyChanged(nameof(OnlinePlayers));
        OnPropertyChanged(nameof(OnlinePlayersLabel));
        OnPropertyChanged(nameof(OnlinePlayersHint));
    }
    public string ModeLabel
    {
        get
        {
            // The catalogue play mode wins; managed-application capabilities
            // are the fallback.
            var playMode = GameSummary.PlayMode;
            if (playMode == "online")
                return LocalizationService.IsPersian ? "آنلاین" : "Online";
            if (playMode == "lan")
                return "LAN";
            if (playMode == "hybrid")
                return LocalizationService.IsPersian ? "آنلاین و آفلاین" : "Online & offline";
            if (playMode == "offline")
                return LocalizationService.IsPersian ? "آفلاین" : "Offline";
            // Reached for a null or unrecognised play mode. Online with both LAN and offline
            // support shows the hybrid label, because offline is checked before LAN.
            var capabilities = ManagedApplication?.Capabilities;
            if (capabilities is not null)
            {
                if (capabilities.Online)
                {
                    if (capabilities.Offline)
                        return LocalizationService.IsPersian ? "آنلاین و آفلاین" : "Online & offline";
                    if (capabilities.Lan)
                        return "LAN";
                    return LocalizationService.IsPersian ? "آنلاین" : "Online";
                }
                if (capabilities.Lan)
                    return "LAN";
                if (capabilities.Offline)
                    return LocalizationService.IsPersian ? "آفلاین" : "Offline";
            }
            return LocalizationService.IsPersian ? "کاتالوگ بازی" : "Game catalog";
        }
    }
    public string RatingLabel
    {
        get
        {
            // A snapshot with a null average falls through to "No ratings"; a non-null one shows
            // it to one decimal with the rating count.
            if (Community?.Rating.Average is { } average)
                return $"★ {average:0.0} / 5 ({Community.Rating.Count:N0})";
            // Until a snapshot for this game arrives or its outage is reported, say the tile is waiting instead of claiming the game has no ratings.
            if (Community is null)
                return CommunityUnavailable
                    ? LocalizationService.IsPersian ? "★ صفحهٔ نظرها" : "★ Reviews page"
                    : LocalizationService.IsPersian ? "★ در حال همگام‌سازی" : "★ Syncing ratings";
            return LocalizationService.IsPersian ? "★ بدون امتیاز" : "★ No ratings";
        }
    }
    public string CommentsLabel
    {
        get
        {
            if (Community is null)
                return LocalizationService.IsPersian
                    ? "نظر بازیکن‌ها"
                    : "Player reviews";
            // Counts the comments held in the snapshot, not the game's total.
            return LocalizationService.IsPersian
                ? $"{Community.Comments.Count:N0} نظر تازه"
                : $"{Community.Comments.Count:N0} recent reviews";
        }
    }
    public string ReviewActionLabel => LocalizationService.IsPersian ? "امتیاز و نظرها" : "Ratings & reviews";
    public RelayCommand ToggleLibraryCommand { get; }
    public RelayCommand PrimaryActionCommand { get; }
    public RelayCommand OpenReviewsCommand { get; }

    internal void ApplyInstallation(GameInstallationInspection inspection)
    {
        Installation = inspection;
        // A running operation keeps its status text.
        if (!OperationBusy) OperationStatus = null;
        foreach (var name in new[] { nameof(IsInstalled), nameof(IsReady), nameof(IsPackagePending), nameof(HasUpdate), nameof(HasPrimaryAction), nameof(PrimaryActionLabel), nameof(AvailabilityLabel) })
            OnPropertyChanged(name);
        PrimaryActionCommand.RaiseCanExecuteChanged();
    }

    internal void RefreshInstallation()
    {
        // On GameLibraryException the previous inspection stays in place, unlike the constructor,
        // which falls back to NotInstalled.
        try { ApplyInstallation(LibraryOperations.Inspect(Slug)); }
        catch (GameLibraryException) { }
    }

    internal void RefreshRunningState(Func<string, string, string, bool> runningProbe)
    {
        // The probe receives the install path, the executable path and the slug; notifications
        // fire only when the result changes.
        var running = runningProbe(Installation.InstallPath, Installation.ExecutablePath, Slug);
        if (_isRunning == running) return;
        _isRunning = running;
        foreach (var name in new[] { nameof(IsRunning), nameof(HasPrimaryAction), nameof(PrimaryActionLabel), nameof(AvailabilityLabel) })
            OnPropertyChanged(name);
        PrimaryActionCommand.RaiseCanExecuteChanged();
    }

    internal void ApplyOperation(string status, double percent, bool busy)
    {
        OperationBusy = busy;
        // Example: "Downloading", 42.4 and busy give "Downloading · 42%". When not busy the status
        // stays without a percent until ApplyInstallation clears it.
        OperationStatus = status + (busy ? $" · {percent:0}%" : string.Empty);
        OnPropertyChanged(nameof(PrimaryActionLabel));
        OnPropertyChanged(nameof(AvailabilityLabel));
    }

    internal void ApplyCommunity(LauncherGameCommunitySnapshot snapshot)
    {
        // Snapshots for other slugs are ignored, so one snapshot can be offered to every card.
        if (!string.Equals(snapshot.Rating.GameSlug, Slug, StringComparison.Ordinal)) return;
        Community = snapshot;
        CommunityUnavailable = false;
        OnPropertyChanged(nameof(RatingLabel));
        OnPropertyChanged(nameof(CommentsLabel));
    }

    internal void MarkCommunityUnavailable()
    {
        // Once a snapshot has arrived, a later outage report does not replace its ratings with the
        // outage text.
        if (Community is not null) return;
        CommunityUnavailable = true;
        OnPropertyChanged(nameof(RatingLabel));
        OnPropertyChanged(nameof(CommentsLabel));
    }

    internal void RefreshLocalization()
    {
        foreach (var name in new[] { nameof(DisplayName), nameof(Monogram), nameof(LibraryButtonLabel), nameof(PrimaryActionLabel), nameof(AvailabilityLabel), nameof(ModeLabel), nameof(OnlinePlayersLabel), nameof(OnlinePlayersHint), nameof(RatingLabel), nameof(CommentsLabel), nameof(ReviewActionLabel) })
            OnPropertyChanged(name);
    }

    private void ToggleLibrary()
    {
        // Stores the membership the callback reports instead of flipping the flag, so a refused
        // toggle leaves the label unchanged.
        IsInLibrary = _toggleLibrary(Slug);
    }

    internal static Uri? SafeArtworkUri(string? value)
    {
        // Cheap textual rejections run before parsing: blank input, more than 2048 characters,
        // backslashes, "..", '#' and '?'.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 2048 ||
            value.Contains('\\', StringComparison.Ordinal) ||
            value.Contains("..", StringComparison.Ordinal) ||
            value.Contains('#', StringComparison.Ordinal) ||
            value.Contains('?', StringComparison.Ordinal)) return null;

        Uri uri;
        // Root-relative paths are resolved against PortalOrigin; anything else must already parse
        // as an absolute URI.
        if (value.StartsWith("/", StringComparison.Ordinal))
            uri = new Uri(PortalOrigin, value);
        else if (!Uri.TryCreate(value, UriKind.Absolute, out uri!))
            return null;

        // The URI must use https on the default port, with no user info, query or fragment, and
        // its IdnHost must match the portal's regardless of case.
        if (uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort ||
            uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
            !string.Equals(uri.IdnHost, PortalOrigin.IdnHost, StringComparison.OrdinalIgnoreCase))
            return null;

        var path = uri.AbsolutePath;
        var legacyImage = path.StartsWith("/storage/images/games/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/storage/media/games/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/images/games/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/media/games/", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/brand/", StringComparison.OrdinalIgnoreCase);
        // The extension match is case-sensitive: ".png" and ".PNG" pass but ".Png" does not.
        // Example: "/images/games/a.png" is accepted, while "/images/games/a.gif" gives null.
        var extension = Path.GetExtension(path);
        var mediaEndpoint = IsManagedMediaEndpoint(path);
        return mediaEndpoint || (legacyImage && extension is ".jpg" or ".png" or ".JPG" or ".PNG" or ".jpeg" or ".webp" or ".JPEG" or ".WEBP")
            ? uri : null;
    }

    private static bool IsManagedMediaEndpoint(string path)
    {
        // Accept only the catalogue's managed-application media endpoint with
        // two non-empty GUIDs.
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 7 &&
               parts[0] == "api" && parts[1] == "v1" && parts[2] == "catalog" &&
               parts[3] == "managed-applications" && parts[5] == "media" &&
               Guid.TryParseExact(parts[4], "D", out var application) && application != Guid.Empty &&
               Guid.TryParseExact(parts[6], "D", out var media) && media != Guid.Empty;
    }

    private static string BuildMonogram(string name)
    {
        var words = name.Split([' ', '-', '_'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Takes the first UTF-16 character of at most two words split on space, hyphen or
        // underscore, then uppercases them. Example: "half-life alyx" gives "HA"; a name with no
        // words gives the fixed "PS".
        return words.Length == 0 ? "PS" : string.Concat(words.Take(2).Select(static word => word[0])).ToUpperInvariant();
    }

    internal static Brush CreatePlaceholderBrush(string slug)
    {
        // A missing/unsafe poster still gets a distinct colour. FNV-1a keeps
        // the palette choice stable across relaunches.
        (byte R, byte G, byte B)[] palette =
        [
            (74, 45, 146),
            (8, 93, 124),
            (126, 38, 77),
            (31, 89, 70),
            (131, 67, 24),
            (43, 57, 128)
        ];
        // These are the 32-bit FNV-1a offset basis and prime, applied per UTF-16 code unit;
        // unchecked lets the multiply wrap modulo 2^32. An empty slug keeps 2166136261, and
        // 2166136261 % 6 = 1 picks the second colour.
        var hash = 0x811c9dc5u;
        foreach (var character in slug)
            unchecked { hash = (hash ^ character) * 0x01000193u; }
        var colour = palette[hash % (uint)palette.Length];
        var brush = new SolidColorBrush(Color.FromRgb(colour.R, colour.G, colour.B));
        // A frozen brush is immutable and can be shared across threads and bindings.
        brush.Freeze();
        return brush;
    }

    internal bool MatchesDefinition(
        LauncherGameSummary game,
        LauncherDownloadSummary? download,
        LauncherManagedApplication? managed,
        bool isInLibrary,
        bool signedIn)
        => _isInLibrary == isInLibrary &&
            Definition == GameCenterViewModel.DefinitionOf(game, download, null, managed, signedIn);

    /// <summary>
    /// Browser games need no installation, so they sort alongside ready ones.
    /// </summary>
    public bool ReadyForLibrarySort => IsBrowserGame || IsReady;
    public long PlaytimeSeconds => _playtimeActivity?.PlaytimeSeconds ?? 0;
    public DateTimeOffset? LastPlayedAt => _playtimeActivity?.LastPlayedAt;
    /// <summary>
    /// Example: 5400 seconds gives 1.5, formatted through the localized hours template; no activity
    /// uses the "none" text.
    /// </summary>
    public string PlaytimeLabel => _playtimeActivity?.PlaytimeSeconds is { } seconds
        ? string.Format(CultureInfo.CurrentCulture, LocalizationService["LibraryPlaytimeHours"], seconds / 3600d)
        : LocalizationService["LibraryPlaytimeNone"];

    internal void ApplyPlaytime(SocialGameActivity activity)
    {
        // Replaces the whole activity and re-raises every playtime property derived from it.
        _playtimeActivity = activity;
        foreach (var name in new[] { nameof(PlaytimeSeconds), nameof(LastPlayedAt), nameof(PlaytimeLabel) })
            OnPropertyChanged(name);
    }
    private SocialGameActivity? _playtimeActivity;
}
