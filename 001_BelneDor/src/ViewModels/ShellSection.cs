namespace BelneDor.ViewModels;

/// <summary>
/// The shell's sections. News and Community have no page in the launcher: the website serves them
/// (see <see cref="ShellNavigationContract.WebsiteDestination"/>).
/// </summary>
public enum ShellSection
{
    Home,
    Portal,
    Commerce,
    Catalog,
    GameCenter,
    GameCatalog,
    Servers,
    Downloads,
    LanRooms,
    Dns,
    Booster,
    Voice,
    Support,
    ManagedRoutes,
    Account,
    Profiles,
    Activity,
    Settings,
    Help,
    News,
    Community
}
