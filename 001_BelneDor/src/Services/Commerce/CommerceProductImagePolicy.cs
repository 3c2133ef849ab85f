/*
 * Turns a product image value, given as an absolute https address or as a path, into an address on
 * the social origin, or returns null when any check fails.
 */
using System.Text.RegularExpressions;
using BelneDor.Services.Social;

namespace BelneDor.Services.Commerce;

public static class CommerceProductImagePolicy
{
    public static Uri? Resolve(string? value)
    {
        // Percent signs, backslashes and ".." are refused before parsing, so encoded or dotted
        // segments never reach the path check.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 2048
            || value.Contains('%') || value.Contains('\\') || value.Contains("..", StringComparison.Ordinal))
        {
            return null;
        }

        if (!Uri.TryCreate(
                value.StartsWith("https://", StringComparison.Ordinal)
                    ? value
                    : SocialUriPolicy.Origin.AbsoluteUri + value.TrimStart('/'),
                UriKind.Absolute,
                out var candidate) || !SocialUriPolicy.IsSameOrigin(candidate) || candidate.Query.Length != 0 || candidate.Fragment.Length != 0
            || !Regex.IsMatch(
                candidate.AbsolutePath,
                @"\A/(?:media|brand|storage/(?:media|images|products))/[A-Za-z0-9/_.-]+\.(?:png|jpe?g)\z",
                RegexOptions.IgnoreCase))
        {
            return null;
        }

        return candidate;
    }
}
