/*
 * Turns a psplay URI into a game or server target. Parse rejects encoded, escaped,
 * whitespace-bearing and oversized input, and URIs with user info, a port, a query or a fragment.
 * It then requires exactly one path segment, chooses the kind from the host and validates the
 * identifier for that kind. TryParse wraps Parse and returns the error code instead of throwing.
 */
using System.Text.RegularExpressions;
using System.Globalization;

namespace BelneDor.Core.Games;

public enum LauncherDeepLinkKind { Game, Server }

public sealed record LauncherDeepLink(LauncherDeepLinkKind Kind, string Identifier);

/// <summary>Strict parser for PSPLAY deep links; application routing never trusts raw OS strings.</summary>
public static partial class LauncherDeepLinkParser
{
    private const int MaximumLength = 256;
    public static LauncherDeepLink Parse(string value)
    {
        // '%' is refused, so percent-encoding cannot smuggle a '/' or other character past the
        // later checks.
        if (string.IsNullOrWhiteSpace(value) || value.Length > MaximumLength || value.Contains('%') ||
            value.Contains('\\') || value.Any(char.IsControl) || value.Any(char.IsWhiteSpace) ||
            !Uri.TryCreate(value, UriKind.Absolute, out var uri) || !string.Equals(uri.Scheme, "psplay", StringComparison.OrdinalIgnoreCase) ||
            uri.UserInfo.Length != 0 || !uri.IsDefaultPort || uri.Query.Length != 0 || uri.Fragment.Length != 0)
            throw Error("invalid_deep_link");
        var path = uri.AbsolutePath;
        // Exactly one segment is allowed: "/abc" passes, while "/" and "/a/b" fail.
        if (path.Length < 2 || path[0] != '/' || path[1..].Contains('/') || path.Contains('%') || path.Contains('\\'))
            throw Error("invalid_deep_link_path");
        var identifier = path[1..];
        if (string.Equals(uri.IdnHost, "game", StringComparison.OrdinalIgnoreCase)) return
                GameSlug().IsMatch(identifier) ? new(LauncherDeepLinkKind.Game, identifier) : throw Error("invalid_game_deep_link");
        if (string.Equals(uri.IdnHost, "server", StringComparison.OrdinalIgnoreCase))
        {
            // Requires the lowercase hyphenated GUID text, because it must equal the GUID's own
            // "D" rendering. An uppercase GUID therefore fails.
            return Guid.TryParseExact(identifier, "D", out var guid) && identifier == guid.ToString("D", CultureInfo.InvariantCulture)
                ? new(LauncherDeepLinkKind.Server, identifier) : throw Error("invalid_server_deep_link");
        }
        throw Error("unsupported_deep_link_target");
    }

    public static bool TryParse(string value, out LauncherDeepLink? deepLink, out string? errorCode)
    {
        try { deepLink = Parse(value); errorCode = null; return true; }
        catch (LauncherDeepLinkException exception)
        { deepLink = null; errorCode = exception.Code; return false; }
    }

    private static LauncherDeepLinkException Error(string code) => new(code);
    /// <summary>
    /// 2–64 characters of lowercase letters, digits or '-', starting with a letter or digit.
    /// </summary>
    [GeneratedRegex(@"\A[a-z0-9][a-z0-9-]{1,63}\z", RegexOptions.CultureInvariant)] private static partial Regex GameSlug();
}

public sealed class LauncherDeepLinkException(string code) : Exception(code)
{ public string Code { get; } = code; }
