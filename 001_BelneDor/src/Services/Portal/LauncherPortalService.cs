/*
 * Builds and checks the HTTPS portal addresses the launcher may open, and then hands them to the
 * system browser. LauncherPortalUriPolicy holds the origin and a fixed table of destination paths,
 * and its Resolve methods build addresses from them. IsAllowed is the gate for any finished URI:
 * it accepts table paths, game slugs, browser-game play paths and order invoices.
 * LauncherPortalService resolves an address, passes it through IsAllowed again, opens it through
 * an IExternalPortalLauncher, and reports the outcome as a result record with a code. Resolve
 * errors propagate as exceptions, while launch failures become result codes.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;

namespace BelneDor.Services.Portal;

public static class LauncherBrowserGamePolicy
{
    /// <summary>
    /// A slug must be 2 to 64 characters long, made only of lowercase ASCII letters, digits and
    /// '-', and must not start with '-'. The path must also match "/games/{slug}/play" exactly. For
    /// example, "space-race" with "/games/space-race/play" passes, but "Space" or "-x" fails.
    /// </summary>
    public static bool IsAllowedPath(string slug, string path) =>
        slug is [_, .., _] and { Length: <= 64 } &&
        slug.All(static character => char.IsAsciiLetterOrDigit(character) && !char.IsUpper(character) || character is '-') &&
        slug[0] is not '-' &&
        string.Equals(path, "/games/" + slug + "/play", StringComparison.Ordinal);
}

public static class LauncherChatManagementPolicy
{
    public static Uri Resolve(Guid conversationId)
    {
        // The empty GUID is refused, so the query always names a real conversation id in
        // hyphenated "D" form.
        if (conversationId == Guid.Empty)
            throw new ArgumentException("Conversation is required.", nameof(conversationId));
        return new Uri(
            LauncherPortalUriPolicy.ProductionOrigin,
            "/community/chat?conversation=" + conversationId.ToString("D") + "#chat");
    }
}

public sealed class LauncherPortalUriPolicy
{
    public static readonly Uri ProductionOrigin = new("https://play.brirobex.com/");

    /// <summary>
    /// These fixed paths are the only exact paths IsAllowed accepts besides the game, browser-game
    /// and invoice shapes.
    /// </summary>
    private static readonly IReadOnlyDictionary<LauncherPortalDestination, string> Paths =
        new Dictionary<LauncherPortalDestination, string>
        {
            [LauncherPortalDestination.Store] = "/store",
            [LauncherPortalDestination.Plans] = "/plans",
            [LauncherPortalDestination.Dashboard] = "/dashboard",
            [LauncherPortalDestination.Community] = "/community",
            [LauncherPortalDestination.News] = "/news",
            [LauncherPortalDestination.Support] = "/support",
            [LauncherPortalDestination.LauncherDownload] = "/download",
            [LauncherPortalDestination.Notifications] = "/account/notifications",
            [LauncherPortalDestination.Privacy] = "/account/privacy",
            [LauncherPortalDestination.SupportTickets] = "/account/support",
            [LauncherPortalDestination.Wishlist] = "/account/wishlist",
            [LauncherPortalDestination.DnsFavorites] = "/account/dns-favorites",
            [LauncherPortalDestination.Security] = "/account/security",
            [LauncherPortalDestination.Library] = "/account/library",
            [LauncherPortalDestination.Wallets] = "/account/wallets",
            [LauncherPortalDestination.Orders] = "/orders",
            [LauncherPortalDestination.Connections] = "/account/connections",
            [LauncherPortalDestination.Clans] = "/clans",
            [LauncherPortalDestination.Leaderboard] = "/leaderboards"
        };

    public LauncherPortalUriPolicy(Uri origin)
    {
        ArgumentNullException.ThrowIfNull(origin);
        if (!origin.IsAbsoluteUri ||
            !string.Equals(origin.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal) ||
            !origin.IsDefaultPort ||
            origin.UserInfo.Length != 0 || origin.Query.Length != 0 ||
            origin.Fragment.Length != 0 || origin.AbsolutePath != "/" ||
            Uri.CheckHostName(origin.IdnHost) != UriHostNameType.Dns)
        {
            throw new ArgumentException(
                "The portal origin must be a root HTTPS DNS origin on its default port.", nameof(origin));
        }
        Origin = origin;
    }

    public static LauncherPortalUriPolicy CreateProduction() => new(ProductionOrigin);

    public Uri Origin { get; }

    public Uri Resolve(LauncherPortalDestination destination)
    {
        // An enum value missing from the table, such as a cast integer, throws instead of falling
        // back to a default page.
        if (!Paths.TryGetValue(destination, out var path)) throw new ArgumentOutOfRangeException(nameof(destination));

        var resolved = new Uri(Origin, path);
        // The finished address is checked against the same gate used before launching, so a table
        // entry that leaves the origin is caught here.
        if (!IsAllowed(resolved)) throw new InvalidOperationException("The built-in portal destination failed its origin policy.");
        return resolved;
    }

    public Uri ResolveGame(string slug)
    {
        // Slug rules are checked before concatenation, so a value such as "../x" or one with a
        // slash never reaches the Uri constructor.
        if (!IsSafeGameSlug(slug)) throw new ArgumentException("The game slug is invalid.", nameof(slug));
        var resolved = new Uri(Origin, "/games/" + slug);
        if (!IsAllowed(resolved)) throw new InvalidOperationException("The game destination failed its origin policy.");
        return resolved;
    }

    public Uri ResolveBrowserGame(string slug)
    {
        var path = "/games/" + slug + "/play";
        // The path is built first so that IsAllowedPath can compare it exactly against the slug it
        // came from.
        if (!LauncherBrowserGamePolicy.IsAllowedPath(slug, path)) throw new ArgumentException("The browser game slug is invalid.", nameof(slug));
        return new Uri(Origin, path);
    }

    public Uri ResolveInvoice(Guid orderId)
    {
        // The id is written in "D" form because IsAllowed parses invoice paths with TryParseExact
        // using that same format.
        if (orderId == Guid.Empty) throw new ArgumentException("The invoice id is invalid.", nameof(orderId));
        return new Uri(Origin, "/orders/" + orderId.ToString("D"));
    }

    public bool IsAllowed(Uri candidate)
    {
        // Any URI with a query, fragment, user info, non-default port, non-https scheme or a host
        // other than the origin's is rejected before the path is looked at.
        if (candidate is null ||
            !candidate.IsAbsoluteUri ||
            !string.Equals(candidate.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal) ||
            !candidate.IsDefaultPort ||
            candidate.UserInfo.Length != 0 || candidate.Query.Length != 0 ||
            candidate.Fragment.Length != 0 ||
            !string.Equals(candidate.IdnHost, Origin.IdnHost, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var aliasPath = candidate.AbsolutePath;
        // "/orders/" is 8 characters, so the remainder must be a non-empty GUID in "D" form.
        var allowsOrderInvoice = aliasPath.StartsWith("/orders/", StringComparison.Ordinal) &&
            Guid.TryParseExact(aliasPath[8..], "D", out var invoiceOrderId) &&
            invoiceOrderId != Guid.Empty;
        // "/games//play" is 12 characters, so the length check requires a non-empty slug. It also
        // keeps the [7..^5] range from inverting on a path like "/games/play", which is only 11
        // characters long.
        var allowsBrowserGame = aliasPath.StartsWith("/games/", StringComparison.Ordinal) &&
            aliasPath.EndsWith("/play", StringComparison.Ordinal) && aliasPath.Length > "/games//play".Length &&
            LauncherBrowserGamePolicy.IsAllowedPath(aliasPath[7..^5], aliasPath);
        // The plain "/games/{slug}" case goes through IsSafeGameSlug. A play path fails that test
        // because its remainder contains '/', so it is accepted only through allowsBrowserGame.
        return Paths.Values.Contains(candidate.AbsolutePath, StringComparer.Ordinal) || allowsBrowserGame || allowsOrderInvoice ||
            (candidate.AbsolutePath.StartsWith("/games/", StringComparison.Ordinal) && IsSafeGameSlug(candidate.AbsolutePath[7..]));
    }

    /// <summary>
    /// Accepts 2 to 100 characters of lowercase ASCII letters, digits and '-', with the first
    /// character being a letter or digit. A null value fails the list pattern.
    /// </summary>
    private static bool IsSafeGameSlug(string? value) =>
        value is [_, _, ..] and { Length: <= 100 } &&
        value[0] is >= 'a' and <= 'z' or >= '0' and <= '9' &&
        value.All(static character => character is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');
}

internal sealed class SystemExternalPortalLauncher : IExternalPortalLauncher
{
    public void Open(Uri uri)
    {
        // Shell execution hands the address to the default https handler. A null process means an
        // already running handler took the address, which still counts as opened.
        using var process = Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
}

/// <summary>
/// Success is true only with code "portal_opened". Uri is always the address that was resolved,
/// whether or not it opened.
/// </summary>
internal sealed record LauncherPortalOpenResult(bool Success, string Code, Uri Uri);

internal interface ILauncherPortalService
{
    Uri Origin { get; }
    LauncherPortalOpenResult Open(LauncherPortalDestination destination);
    LauncherPortalOpenResult OpenGame(string slug);

    LauncherPortalOpenResult OpenBrowserGame(string slug) =>
        new(false, "portal_destination_rejected", LauncherPortalUriPolicy.CreateProduction().ResolveBrowserGame(slug));
}

internal sealed class LauncherPortalService : ILauncherPortalService
{
    private readonly LauncherPortalUriPolicy _policy;
    private readonly IExternalPortalLauncher _launcher;

    public LauncherPortalService(LauncherPortalUriPolicy policy, IExternalPortalLauncher? launcher = null)
    {
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        // When no launcher is supplied, the service opens addresses through the OS shell.
        _launcher = launcher ?? new SystemExternalPortalLauncher();
    }

    public Uri Origin => _policy.Origin;

    public LauncherPortalOpenResult Open(LauncherPortalDestination destination)
    {
        // Resolve and the other policy resolvers throw on bad input, so invalid destinations and
        // slugs reach the caller as exceptions rather than as result records.
        var uri = _policy.Resolve(destination);
        return OpenUri(uri);
    }

    public LauncherPortalOpenResult OpenGame(string slug)
    {
        var uri = _policy.ResolveGame(slug);
        return OpenUri(uri);
    }

    public LauncherPortalOpenResult OpenBrowserGame(string slug) => OpenUri(_policy.ResolveBrowserGame(slug));

    private LauncherPortalOpenResult OpenUri(Uri uri)
    {
        // Every address is checked once more right before launch, which rejects a policy whose
        // resolvers and gate disagree.
        if (!_policy.IsAllowed(uri)) return new LauncherPortalOpenResult(false, "portal_destination_rejected", uri);
        try
        {
            _launcher.Open(uri);
            return new LauncherPortalOpenResult(true, "portal_opened", uri);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or System.ComponentModel.Win32Exception or SecurityException or NotSupportedException)
        {
            return new LauncherPortalOpenResult(false, "portal_browser_failed", uri);
        }
    }
}
