/*
 * Builds the website navigation hub from a fixed list of public pages and signed-in account pages.
 * Each item reads its localized texts by resource prefix on every get, and its command calls back
 * into the hub's Open. Open asks the portal service to open the destination and reports a
 * localized success or failure status. Any localizer property change makes every item re-raise its
 * texts and resets the status. Dispose unsubscribes from the localizer, after which Open and
 * localization changes are ignored.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using BelneDor.Services;
using BelneDor.Services.Portal;

namespace BelneDor.ViewModels;

/// <summary>Presentation descriptor for one official public or signed-in website page.</summary>
public sealed class PortalDestinationItemViewModel : ObservableObject
{
    /// <summary>
    /// The localizer is kept rather than cached text, so the computed properties always reflect the
    /// current language.
    /// </summary>
    private readonly LocalizationService _localizer;

    internal PortalDestinationItemViewModel(
        LauncherPortalDestination destination,
        string resourcePrefix,
        string glyph,
        bool requiresBrowserSignIn,
        LocalizationService localizer,
        Action<LauncherPortalDestination> open)
    {
        Destination = destination;
        ResourcePrefix = resourcePrefix;
        Glyph = glyph;
        RequiresBrowserSignIn = requiresBrowserSignIn;
        _localizer = localizer;
        // Destination is fixed at construction, so each command always opens the same page.
        OpenCommand = new RelayCommand(_ => open(Destination));
    }

    /// <summary>Destination selected when the item is opened.</summary>
    public LauncherPortalDestination Destination { get; }
    /// <summary>Prefix of its two localized text resources.</summary>
    public string ResourcePrefix { get; }
    /// <summary>Inline Segoe MDL2 Assets glyph used by the client.</summary>
    public string Glyph { get; }
    /// <summary>Whether the fixed destination belongs to the authenticated account space.</summary>
    public bool RequiresBrowserSignIn { get; }
    /// <summary>Whether the destination is a public established page.</summary>
    public bool IsPublic => !RequiresBrowserSignIn;
    /// <summary>Command opening this fixed public or account destination.</summary>
    public RelayCommand OpenCommand { get; }
    /// <summary>Current localized heading.</summary>
    public string Title => _localizer[ResourcePrefix + "Title"];
    /// <summary>Current localized explanation.</summary>
    public string Description => _localizer[ResourcePrefix + "Description"];
    /// <summary>Localized public or signed-in access label.</summary>
    public string AccessLabel => _localizer[
        RequiresBrowserSignIn ? "PortalBrowserLoginRequired" : "PortalPublicPage"];
    /// <summary>Localized action label.</summary>
    public string ActionLabel => _localizer[
        RequiresBrowserSignIn ? "PortalOpenDashboard" : "PortalOpenPage"];
    /// <summary>
    /// Title, Description, AccessLabel and ActionLabel are looked up on every read; for example,
    /// prefix "PortalStore" reads "PortalStoreTitle". Raising their names makes bindings re-read
    /// them in the new language.
    /// </summary>
    internal void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(AccessLabel));
        OnPropertyChanged(nameof(ActionLabel));
    }
}

/// <summary>Navigation hub for the official website and account portal.</summary>
public sealed class PortalHubViewModel : ObservableObject, IDisposable
{
    private readonly LocalizationService _localizer;
    private readonly ILauncherPortalService _portal;
    /// <summary>
    /// The status starts empty, so HasStatus is initially false.
    /// </summary>
    private string _statusMessage = string.Empty;
    private bool _hasError;
    private bool _disposed;

    internal PortalHubViewModel(LocalizationService localizer, ILauncherPortalService portal)
    {
        _localizer = localizer ?? throw new ArgumentNullException(nameof(localizer));
        _portal = portal ?? throw new ArgumentNullException(nameof(portal));
        // Public items take the default requiresBrowserSignIn of false, so they show the
        // public-page access and action labels.
        PublicItems = new ObservableCollection<PortalDestinationItemViewModel>
        {
            Item(LauncherPortalDestination.Store, "PortalStore", "\uE719"),
            Item(LauncherPortalDestination.Plans, "PortalPlans", "\uE8D4"),
            Item(LauncherPortalDestination.Community, "PortalCommunity", "\uE716"),
            Item(LauncherPortalDestination.Clans, "PortalClans", "\uE716"),
            Item(LauncherPortalDestination.Leaderboard, "PortalLeaderboard", "\uE734"),
            Item(LauncherPortalDestination.News, "PortalNews", "\uE789"),
            Item(LauncherPortalDestination.Support, "PortalSupport", "\uE897"),
            Item(LauncherPortalDestination.LauncherDownload, "PortalDownload", "\uE896")
        };
        // Every account item passes true, so IsPublic is false and the labels use the
        // browser-login resources.
        AccountItems = new ObservableCollection<PortalDestinationItemViewModel>
        {
            Item(LauncherPortalDestination.Dashboard, "PortalDashboard", "\uE77B", true),
            Item(LauncherPortalDestination.Notifications, "PortalNotifications", "\uE7F4", true),
            Item(LauncherPortalDestination.Orders, "PortalOrders", "\uE8CB", true),
            Item(LauncherPortalDestination.Wallets, "PortalWallets", "\uE8C7", true),
            Item(LauncherPortalDestination.Library, "PortalLibrary", "\uE8F1", true),
            Item(LauncherPortalDestination.Wishlist, "PortalWishlist", "\uE734", true),
            Item(LauncherPortalDestination.SupportTickets, "PortalSupportTickets", "\uE90F", true),
            Item(LauncherPortalDestination.DnsFavorites, "PortalDnsFavorites", "\uE774", true),
            Item(LauncherPortalDestination.Security, "PortalSecurity", "\uE72E", true),
            Item(LauncherPortalDestination.Privacy, "PortalPrivacy", "\uE8D7", true),
            Item(LauncherPortalDestination.Connections, "PortalConnections", "\uE8CE", true)
        };
        // Items is a separate collection built once, with public items first and account items
        // after. Later edits to PublicItems or AccountItems do not reach it.
        Items = new ObservableCollection<PortalDestinationItemViewModel>(PublicItems.Concat(AccountItems));
        // The localizer holds this handler until Dispose, which keeps the hub reachable while the
        // localizer lives.
        _localizer.PropertyChanged += LocalizationChanged;
    }

    /// <summary>All public and account page descriptors.</summary>
    public ObservableCollection<PortalDestinationItemViewModel> Items { get; }
    /// <summary>Public established pages mirroring the official website navigation.</summary>
    public ObservableCollection<PortalDestinationItemViewModel> PublicItems { get; }
    /// <summary>Authenticated account tools presented alongside the public pages.</summary>
    public ObservableCollection<PortalDestinationItemViewModel> AccountItems { get; }
    /// <summary>Shared localization source for host-generated statuses.</summary>
    public LocalizationService L => _localizer;
    /// <summary>Fixed portal origin shown above the navigation surface.</summary>
    public string OriginLabel => _portal.Origin.GetLeftPart(UriPartial.Authority);

    /// <summary>Last localized portal-shell status.</summary>
    public string StatusMessage
    {
        get => _statusMessage;
        // HasStatus is raised only when the message actually changes.
        private set { if (SetProperty(ref _statusMessage, value)) OnPropertyChanged(nameof(HasStatus)); }
    }

    /// <summary>Whether <see cref="StatusMessage"/> has content.</summary>
    public bool HasStatus => StatusMessage.Length > 0;

    /// <summary>Whether <see cref="StatusMessage"/> reports a failure.</summary>
    public bool HasError
    {
        get => _hasError;
        private set => SetProperty(ref _hasError, value);
    }

    /// <summary>
    /// The factory binds every item to this hub's Open and shared localizer.
    /// </summary>
    private PortalDestinationItemViewModel Item(
        LauncherPortalDestination destination,
        string resourcePrefix,
        string glyph,
        bool requiresBrowserSignIn = false)
    {
        return new PortalDestinationItemViewModel(
            destination, resourcePrefix, glyph, requiresBrowserSignIn, _localizer, Open);
    }

    /// <summary>
    /// After disposal, clicks on existing items do nothing.
    /// </summary>
    private void Open(LauncherPortalDestination destination)
    {
        if (_disposed)
        {
            return;
        }

        LauncherPortalOpenResult result = _portal.Open(destination);
        HasError = !result.Success;
        // Only the outcome is shown; the status is one of two fixed localized messages.
        StatusMessage = _localizer[result.Success ? "PortalOpenedStatus" : "PortalOpenFailedStatus"];
    }

    /// <summary>
    /// This reacts to any localizer property, not just the language. Any status text in the old
    /// language is cleared rather than translated.
    /// </summary>
    private void LocalizationChanged(object? sender, PropertyChangedEventArgs eventArgs)
    {
        if (_disposed)
        {
            return;
        }

        foreach (PortalDestinationItemViewModel item in Items)
        {
            item.RefreshLocalization();
        }
        StatusMessage = string.Empty;
        HasError = false;
        // The origin label is re-raised as well so bindings refresh it along with the texts.
        OnPropertyChanged(nameof(OriginLabel));
    }

    /// <summary>Unsubscribes from localization changes.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Unsubscribing drops the localizer's reference to this hub and its items.
        _localizer.PropertyChanged -= LocalizationChanged;
    }
}
