/*
 * Decides which download URIs and hosts a direct-update installer may come from. IsAllowed
 * requires an absolute HTTPS URI on port 443 with a listed host, and no user info, query, fragment
 * or trailing dot on the host. It then checks the path and the file name.
 * DirectCommunityUpdateHostPolicy exposes the same two checks through the host and URI policy
 * interfaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;

namespace BelneDor.Services.Downloads;

public static class DirectCommunityUpdateUriPolicy
{
    /// <summary>
    /// Hosts are compared case-insensitively against the IDN form of the URI's host.
    /// </summary>
    private static readonly HashSet<string> AllowedHosts = new(
        StringComparer.OrdinalIgnoreCase)
    {
        "app.launcher.example",
        "downloads.app.launcher.example",
        "dl.launcher.example"
    };

    public static bool IsAllowedHost(string? idnHost)
    {
        return !string.IsNullOrEmpty(idnHost) && AllowedHosts.Contains(idnHost);
    }

    public static bool IsAllowed(Uri? uri)
    {
        if (uri is null || !uri.IsAbsoluteUri
            || uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443
            || uri.UserInfo.Length != 0 || uri.Query.Length != 0
            || uri.Fragment.Length != 0
            || uri.IdnHost.EndsWith(".", StringComparison.Ordinal)
            || !IsAllowedHost(uri.IdnHost))
        {
            return false;
        }

        string path = uri.GetComponents(
            UriComponents.Path,
            UriFormat.UriEscaped);
        // The escaped path must be 5 to 512 characters long and end in ".exe". Any '%' is refused,
        // so percent-encoded characters fail, and ".." and '\' are refused as well.
        if (path.Length < 5 || path.Length > 512
            || path.Contains('%', StringComparison.Ordinal)
            || path.Contains("..", StringComparison.Ordinal)
            || path.Contains('\\')
            || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string fileName = Path.GetFileName(path);
        // The last path segment must begin with "LandeRia-Setup", ignoring case.
        if (!fileName.StartsWith("LandeRia-Setup", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A name like "LandeRia-Setup-1.2.exe" passes; only ASCII letters, digits, '-', '.' and
        // '_' are allowed.
        return fileName.Length is >= 16 and <= 190
            && fileName.All(character =>
                char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');
    }
}

public sealed class DirectCommunityUpdateHostPolicy
    : IDownloadHostPolicy, IDownloadUriPolicy
{
    public bool IsAllowed(string idnHost)
    {
        return DirectCommunityUpdateUriPolicy.IsAllowedHost(idnHost);
    }

    public bool IsAllowed(Uri uri)
    {
        return DirectCommunityUpdateUriPolicy.IsAllowed(uri);
    }
}
