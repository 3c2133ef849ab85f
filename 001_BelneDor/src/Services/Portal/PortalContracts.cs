/*
 * Declares an opener for external portal links and the named portal destinations, starting with
 * Store as 0.
 */
namespace BelneDor.Services.Portal;

internal interface IExternalPortalLauncher
{
    void Open(Uri uri);
}

public enum LauncherPortalDestination
{
    Store,
    Plans,
    Dashboard,
    Community,
    News,
    Support,
    LauncherDownload,
    Notifications,
    Privacy,
    SupportTickets,
    Wishlist,
    DnsFavorites,
    Security,
    Library,
    Wallets,
    Orders,
    Connections,
    Clans,
    Leaderboard
}
