using BelneDor.Services.Portal;

namespace BelneDor.ViewModels;

/// <summary>Turns navigation routes (a section or its name) into shell sections.</summary>
public static class ShellNavigationContract
{
    /// <summary>
    /// Accepts a defined <see cref="ShellSection"/> or exactly one section name, ignoring case.
    /// Numbers, lists and unknown names are refused.
    /// </summary>
    public static bool TryParse(object? route, out ShellSection destination)
    {
        destination = ShellSection.Home;
        if (route is ShellSection section)
        {
            destination = section;
            return Enum.IsDefined(section);
        }

        var name = route is string text
            ? Enum.GetNames<ShellSection>().FirstOrDefault(
                candidate => string.Equals(candidate, text, StringComparison.OrdinalIgnoreCase))
            : null;
        if (name is null) return false;
        destination = Enum.Parse<ShellSection>(name);
        return true;
    }

    /// <summary>The website page that serves a section without a launcher page, else null.</summary>
    public static LauncherPortalDestination? WebsiteDestination(ShellSection destination) => destination switch
    {
        ShellSection.News => LauncherPortalDestination.News,
        ShellSection.Community => LauncherPortalDestination.Community,
        _ => null
    };

    /// <summary>
    /// The section the shell shows: a website section falls back to the portal hub, which lists the
    /// website's pages; every other section stands as it is.
    /// </summary>
    public static ShellSection Normalize(ShellSection destination) =>
        WebsiteDestination(destination) is null ? destination : ShellSection.Portal;
}
