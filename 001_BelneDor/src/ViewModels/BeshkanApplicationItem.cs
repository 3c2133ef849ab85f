/*
 * Represents one application in a connect/disconnect list, combining its localized name, its icon
 * choice and a short-lived state label. BeginTransition marks the item pending, EndTransition
 * clears that, and ShowFailure records a failed attempt. The label shows pending first, then
 * failure, then plain connected or off text. A revision counter lets a failure clear itself after
 * three seconds unless a newer transition or failure has happened in the meantime. The icon comes
 * from IconUri when it is set, otherwise from a bundled image for listed slugs, otherwise from
 * vector path data.
 */
using System.Linq;
using System.Windows;
using BelneDor.Services;
using BelneDor.Services.Api;

namespace BelneDor.ViewModels;

public sealed class BeshkanApplicationItem : ObservableObject
{
    /// <summary>
    /// Compared case-insensitively, so a slug's casing does not affect HasBundledIcon.
    /// BundledIconUri still lowercases the slug when it builds the resource path.
    /// </summary>
    internal static readonly IReadOnlySet<string> BundledIconSlugs = new HashSet<string>(
        [
            "albion-online", "apex-legends", "arc-raiders", "arena-breakout-infinite",
            "battle-net", "battlefield", "call-of-duty", "cs2", "dayz", "delta-force",
            "discord", "dota2", "ea-app", "ea-sports-fc", "epic-games", "faceit",
            "fortnite", "gta-sa-mp", "gta-v", "league-of-legends", "marvel-rivals",
            "minecraft", "nvidia-app", "overwatch-2", "phasmophobia", "pubg",
            "rainbow-six-siege", "repo", "riot-client", "roblox", "rocket-league",
            "rockstar-games-launcher", "rust", "soundcloud", "spotify", "steam",
            "the-finals", "ubisoft-connect", "valorant", "war-thunder",
            "where-winds-meet", "world-of-warcraft", "wuthering-waves", "xbox"
        ],
        StringComparer.OrdinalIgnoreCase);

    private LocalizationService _localizer;
    private bool _active;
    private bool _pending;
    private bool _failed;
    /// <summary>
    /// Incremented by every BeginTransition and every ShowFailure(true). A delayed clear acts only
    /// if the value it captured is still the current one.
    /// </summary>
    private int _feedbackRevision;
    private Uri? _iconUri;

    public BeshkanApplicationItem(BeshkanApplication application, LocalizationService localizer)
    {
        _localizer = localizer;
        Application = application;
    }

    public BeshkanApplication Application { get; }
    public string Name => !_localizer.IsPersian && !string.IsNullOrWhiteSpace(Application.NameEn)
        ? Application.NameEn
        : Application.NameFa;

    public bool IsActive
    {
        get => _active;
        // StateLabel depends on IsActive, IsPending and HasFailed, so each of their setters
        // re-raises it.
        internal set { if (SetProperty(ref _active, value)) OnPropertyChanged(nameof(StateLabel)); }
    }

    public bool IsPending
    {
        get => _pending;
        private set { if (SetProperty(ref _pending, value)) OnPropertyChanged(nameof(StateLabel)); }
    }

    public bool HasFailed
    {
        get => _failed;
        private set { if (SetProperty(ref _failed, value)) OnPropertyChanged(nameof(StateLabel)); }
    }
    public Uri? IconUri
    {
        get => _iconUri;
        internal set
        {
            // The three icon flags depend on IconUri, so they are re-raised only when the value
            // actually changes.
            if (!SetProperty(ref _iconUri, value)) return;
            OnPropertyChanged(nameof(HasIcon));
            OnPropertyChanged(nameof(ShowBundledIcon));
            OnPropertyChanged(nameof(ShowVectorIcon));
        }
    }

    public bool HasIcon => IconUri is not null;
    public bool HasBundledIcon => BundledIconSlugs.Contains(Application.Slug);
    public bool ShowBundledIcon => !HasIcon && HasBundledIcon;
    /// <summary>
    /// Exactly one of HasIcon, ShowBundledIcon and ShowVectorIcon is true for any item.
    /// </summary>
    public bool ShowVectorIcon => !HasIcon && !HasBundledIcon;
    public Uri? BundledIconUri => HasBundledIcon
        ? new Uri($"/PSPlay;component/Assets/ApplicationIcons/{Application.Slug.ToLowerInvariant()}.jpg", UriKind.Relative)
        : null;

    /// <summary>
    /// The name flows right-to-left when any character falls in U+0600–U+06FF, the Arabic-script
    /// block that includes Persian letters.
    /// </summary>
    public FlowDirection NameFlowDirection => Name.Any(c => c is >= '\u0600' and <= '\u06FF')
        ? FlowDirection.RightToLeft
        : FlowDirection.LeftToRight;

    /// <summary>
    /// Takes the first letter of up to two space-separated words and upper-cases them; e.g. "foo
    /// bar baz" gives "FB", and an empty name gives an empty string.
    /// </summary>
    public string Initials => new string(Name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Take(2).Select(x => x[0]).ToArray()).ToUpperInvariant();

    public bool HasBrandGeometry => Application.Slug is "steam" or "discord";

    /// <summary>
    /// The failure text depends on IsActive: a failed attempt while active reads as still
    /// connected, otherwise as not connected.
    /// </summary>
    public string StateLabel => IsPending
        ? _localizer.IsPersian ? "در حال اعمال…" : "Applying…"
        : HasFailed
            ? _localizer.IsPersian ? IsActive ? "قطع نشد" : "وصل نشد" : IsActive ? "Still connected" : "Not connected"
            : _localizer.IsPersian ? IsActive ? "متصل" : "قطع" : IsActive ? "Connected" : "Off";

    internal void BeginTransition()
    {
        // Makes any pending three-second clear from an earlier failure stale, so it cannot wipe
        // the state of this new attempt.
        Interlocked.Increment(ref _feedbackRevision);
        HasFailed = false;
        IsPending = true;
    }

    internal void EndTransition() => IsPending = false;

    internal void ShowFailure(bool failed)
    {
        HasFailed = failed;
        // The clear runs in the background with the new revision. For example, a failure raises
        // the revision to 4 and a BeginTransition two seconds later makes it 5, so the clear
        // captured at 4 does nothing.
        if (failed) ClearFailureAsync(Interlocked.Increment(ref _feedbackRevision));
    }

    private async Task ClearFailureAsync(int revision)
    {
        await Task.Delay(TimeSpan.FromSeconds(3));
        // Skipped when the revision has moved on during the delay.
        if (revision == _feedbackRevision) HasFailed = false;
    }

    /// <summary>
    /// Two slugs have their own path data and every other slug shares a generic path.
    /// HasBrandGeometry reports the same two slugs.
    /// </summary>
    public string IconGeometry => Application.Slug switch
    {
        "discord" => "M4,8 C4,2 20,2 20,8 L21,18 L16,20 L15,17 L9,17 L8,20 L3,18 Z M8,11 A1,1 0 1 0 8.1,11 M16,11 A1,1 0 1 0 16.1,11",
        "steam" => "M22,7 A5,5 0 1 1 12,7 A5,5 0 1 1 22,7 Z M20,7 A3,3 0 1 1 14,7 A3,3 0 1 1 20,7 Z M13,9 L8,14 M17,12 L10,18 M10,17 A4,4 0 1 1 2,17 A4,4 0 1 1 10,17 Z M6,17 L1,14",
        _ => "M5,5 L19,5 C22,5 23,17 21,19 C19,21 16,16 15,16 L9,16 C8,16 5,21 3,19 C1,17 2,5 5,5 Z M6,8 L6,13 M3.5,10.5 L8.5,10.5 M16,9 L16,10 M19,12 L19,13"
    };

    /// <summary>
    /// An empty property name tells WPF bindings that every property changed, so Name, StateLabel,
    /// Initials and the flow direction all refresh at once.
    /// </summary>
    internal void RefreshLanguage() => OnPropertyChanged(string.Empty);
}
