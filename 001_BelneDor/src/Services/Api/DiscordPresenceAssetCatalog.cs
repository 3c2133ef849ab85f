using BelneDor.Services.Social;

namespace BelneDor.Services.Api;

/// <summary>One Discord presence image of the configuration: its key, where it is served, its SHA-256 and size.</summary>
public sealed record LauncherDiscordPresenceAsset(string Name, Uri Url, string Sha256, int ByteSize);

/// <summary>Rules for the presence asset names and the launcher-site URLs they are served from.</summary>
public static class DiscordPresenceAssetCatalog
{
    public const int MaximumAssetBytes = 2 * 1024 * 1024;

    /// <summary>
    /// A name is a Discord image key, as DiscordPresenceActivity.LargeImageKey uses it: 2 to 64
    /// lowercase ASCII letters, digits, '-' or '_', starting with a letter or digit.
    /// </summary>
    public static bool ValidateAssetName(string name) =>
        name is { Length: >= 2 and <= 64 } && (char.IsAsciiLetterLower(name[0]) || char.IsAsciiDigit(name[0])) &&
        name.All(character => char.IsAsciiLetterLower(character) || char.IsAsciiDigit(character) || character is '-' or '_');

    public static Uri ValidateBundleUrl(string value) =>
        ValidateAssetUrl(value) ?? throw new LauncherApiException("invalid_discord_presence_configuration");

    /// <summary>
    /// Null unless the URL is an https address of the launcher site with a plain path: no query,
    /// fragment, escapes, backslashes or dot segments.
    /// </summary>
    public static Uri? ValidateAssetUrl(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && SocialUriPolicy.IsSameOrigin(uri) &&
        uri.Query.Length == 0 && uri.Fragment.Length == 0 &&
        !uri.OriginalString.Contains('%') && !uri.OriginalString.Contains('\\') && !uri.OriginalString.Contains("/.")
            ? uri : null;
}
