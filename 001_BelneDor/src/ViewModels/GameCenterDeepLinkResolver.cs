using BelneDor.Core.Games;

namespace BelneDor.ViewModels;

internal static class GameCenterDeepLinkResolver
{
    /// <summary>
    /// Returns null when the identifier matches no known game or server.
    /// </summary>
    public static GameCenterDeepLinkResolution? Resolve(
        LauncherDeepLink deepLink,
        IEnumerable<string?> gameSlugs,
        IEnumerable<string?> serverIds)
    {
        ArgumentNullException.ThrowIfNull(deepLink);

        if (deepLink.Kind == LauncherDeepLinkKind.Game)
        {
            // Slugs must match exactly, including case.
            return gameSlugs.Contains(deepLink.Identifier, StringComparer.Ordinal)
                ? new GameCenterDeepLinkResolution(deepLink.Identifier, null)
                : null;
        }

        // Any kind other than Game is treated as a server GUID in hyphenated "D" form. Both
        // sides are compared as parsed GUIDs, so hex letter case may differ. Null or malformed
        // entries are skipped, and the stored string is returned.
        return Guid.TryParseExact(deepLink.Identifier, "D", out Guid requested)
            ? serverIds.FirstOrDefault(
                value => Guid.TryParseExact(value, "D", out Guid id) && id == requested)
                is { } serverId
                    ? new GameCenterDeepLinkResolution(null, serverId)
                    : null
            : null;
    }
}
