/*
 * Checks social-feature URIs, most of them against one fixed HTTPS origin. IsSameOrigin is the
 * base test: absolute https, default port, no user info, no trailing dot on the host, and an IDN
 * host equal to the origin's ignoring case. Profile asset, game icon, chat attachment, voice and
 * community checks add exact path shapes, an empty query or fragment, and bans on certain
 * characters on top of it. IsAllowedCommunityLink and IsSafeExternalCommunityNavigation do not use
 * the origin; they check outside HTTPS links by host or shape. WindowsProfileAsset rewrites some
 * avatar and cover paths to a png form.
 */
using BelneDor.Services.Api;
using System.Text.RegularExpressions;

namespace BelneDor.Services.Social;

public static class SocialUriPolicy
{
    public static readonly Uri Origin = new("https://play.launcher.example/");
    /// <summary>
    /// IsSafeExternalCommunityNavigation refuses any URI whose path equals this one's.
    /// </summary>
    public static readonly Uri VoiceTicketConsumeUri =
        new("https://play.launcher.example/community/voice/launcher-ticket");

    public static bool IsSameOrigin(Uri uri) => uri is not null && uri.IsAbsoluteUri &&
        uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.UserInfo.Length == 0 &&
        !uri.Host.EndsWith(".", StringComparison.Ordinal) &&
        string.Equals(uri.IdnHost.TrimEnd('.'), Origin.IdnHost,
            StringComparison.OrdinalIgnoreCase);

    public static bool IsSafeProfileAsset(Uri uri)
    {
        if (uri is null) return true;
        if (!IsSameOrigin(uri) || uri.Query.Length > 0 || uri.Fragment.Length > 0) return false;
        var path = uri.AbsolutePath;
        // Percent signs are rejected as well, so an encoded segment cannot slip past the literal
        // ".." test.
        if (!path.StartsWith("/storage/social/", StringComparison.Ordinal)) return false;
        if (path.Contains("..", StringComparison.Ordinal)) return false;
        if (path.Contains('%') || path.Contains('\\')) return false;
        return true;
    }

    public static Uri? WindowsProfileAsset(Uri? uri)
    {
        if (uri is null) return null;
        if (!IsSafeProfileAsset(uri))
            throw new LauncherApiException("social_contract_invalid");
        var parts = uri.AbsolutePath.Trim('/').Split('/');
        // The accepted shape is storage/social/{guid}/{avatar or cover}/{name}.webp, five segments
        // after trimming slashes.
        var valid = parts.Length == 5 && parts[0] == "storage" && parts[1] == "social" &&
            Guid.TryParseExact(parts[2], "D", out _) &&
            (parts[3] == "avatar" || parts[3] == "cover") &&
            parts[4].EndsWith(".webp", StringComparison.OrdinalIgnoreCase);
        if (valid)
        {
            var file = parts[4];
            // Only a file stem that is itself a GUID is rewritten: [..^5] drops ".webp", so
            // /storage/social/{g}/avatar/{h}.webp becomes the same path ending .png on Origin; any
            // other valid asset is returned unchanged.
            if (Guid.TryParseExact(file[..^5], "D", out _)) return new Uri(Origin,
                uri.AbsolutePath[..^5] + ".png");
        }
        return uri;
    }

    public static bool IsSafeGameProfileIcon(Uri uri) =>
        IsSameOrigin(uri) && uri.Query.Length == 0 && uri.Fragment.Length == 0 &&
        Regex.IsMatch(uri.AbsolutePath,
            @"\A/(?:storage/)?media/games/[A-Za-z0-9/_-]+\.(?:png|jpe?g|webp)\z",
            RegexOptions.IgnoreCase);

    public static bool IsSafeChatAttachment(Uri uri)
    {
        if (!IsSameOrigin(uri) || uri.Query.Length > 0 || uri.Fragment.Length > 0 ||
            uri.AbsolutePath.Contains('%') || uri.AbsolutePath.Contains('\\')) return false;
        // RemoveEmptyEntries collapses doubled slashes, so the count of ten non-empty segments is
        // what matters: api/v1/community/chat/conversations/{id}/messages/{id}/attachments/{id},
        // each id a non-empty GUID.
        var parts = uri.AbsolutePath.Trim('/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 10 && parts[0] == "api" && parts[1] == "v1" &&
            parts[2] == "community" && parts[3] == "chat" &&
            parts[4] == "conversations" && Guid.TryParseExact(parts[5], "D", out var conversationId) &&
            conversationId != Guid.Empty && parts[6] == "messages" &&
            Guid.TryParseExact(parts[7], "D", out var messageId) && messageId != Guid.Empty &&
            parts[8] == "attachments" && Guid.TryParseExact(parts[9], "D", out var attachmentId) &&
            attachmentId != Guid.Empty;
    }

    /// <summary>
    /// Only the bare /community/voice path with no query or fragment passes.
    /// </summary>
    public static bool IsAllowedVoiceNavigation(Uri uri) =>
        IsSameOrigin(uri) && uri.Query.Length <= 0 && uri.Fragment.Length <= 0 &&
        uri.AbsolutePath == "/community/voice";

    public static bool IsAllowedVoiceBridgeSource(Uri uri) =>
        IsSameOrigin(uri) && uri.Query.Length == 0 && uri.Fragment.Length == 0 &&
        uri.AbsolutePath == "/community/voice";

    public static bool IsAllowedCommunityNavigation(Uri uri)
    {
        if (!IsSameOrigin(uri) || uri.AbsolutePath != "/community" || uri.Fragment.Length > 0)
            return false;
        var parameter = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in uri.Query.TrimStart('?').Split('&',
            StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            // Every pair needs an equals sign, and TryAdd rejects repeated keys, so
            // ?launcher=1&launcher=1 fails.
            if (parts.Length != 2 || !parameter.TryAdd(parts[0], parts[1])) return false;
        }
        // launcher=1 is required; theme may only be light or dark, lang only fa or en, and any
        // other key rejects the URI.
        return parameter.GetValueOrDefault("launcher") is "1" &&
            parameter.All(pair => pair.Key switch
            {
                "launcher" => pair.Value == "1",
                "theme" => pair.Value is "light" or "dark",
                "lang" => pair.Value is "fa" or "en",
                _ => false
            });
    }

    /// <summary>
    /// Any non-loopback HTTPS host is allowed, but the query and fragment must be empty and the
    /// path free of percent signs and backslashes.
    /// </summary>
    public static bool IsSafeExternalCommunityNavigation(Uri? uri) =>
        uri is not null && uri.IsAbsoluteUri && uri.Scheme == Uri.UriSchemeHttps &&
        uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Query.Length == 0 &&
        uri.Fragment.Length == 0 && !uri.Host.EndsWith(".", StringComparison.Ordinal) &&
        !uri.IsLoopback && !uri.AbsolutePath.Contains('%') &&
        !uri.AbsolutePath.Contains('\\') && uri.AbsolutePath != VoiceTicketConsumeUri.AbsolutePath;

    public static bool IsAllowedCommunityLink(string type, Uri? uri)
    {
        if (uri is null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps ||
            !uri.IsDefaultPort || uri.UserInfo.Length > 0 || uri.Query.Length > 0 ||
            uri.Fragment.Length > 0) return false;
        // The host is lowercased with trailing dots removed, so mixed case or a trailing dot still
        // matches the named hosts.
        var host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();
        var path = uri.AbsolutePath.Trim('/');
        // After trimming slashes the path must be 2 to 100 characters of ASCII letters, digits,
        // underscore, hyphen or slash.
        if (path.Length is < 2 or > 100 ||
            path.Any(character => !char.IsAsciiLetterOrDigit(character) &&
                character is not '_' and not '-' and not '/')) return false;
        // Telegram allows one segment on its host; Discord allows one segment on its short invite
        // host or invite/{code} on its main host, where [7..] skips "invite/"; unknown types are
        // refused.
        return type switch
        {
            "telegram" => host is "t.me" && !path.Contains('/', StringComparison.Ordinal),
            "discord" => host is "discord.gg" && !path.Contains('/', StringComparison.Ordinal) ||
                host is "discord.com" && path.StartsWith("invite/", StringComparison.Ordinal) &&
                    !path[7..].Contains('/', StringComparison.Ordinal),
            _ => false
        };
    }
}
