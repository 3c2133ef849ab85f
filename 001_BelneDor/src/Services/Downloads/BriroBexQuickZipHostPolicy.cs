namespace BelneDor.Services.Downloads;

/// <summary>
/// Where operator-trusted ZIP and setup packages may come from: bare HTTPS on port 443 from the
/// operator's download host, with no credentials, fragment, escapes or dot segments.
/// </summary>
public sealed class BriroBexQuickZipHostPolicy : IDownloadHostPolicy, IDownloadUriPolicy
{
    private static readonly HashSet<string> AllowedHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "dl.launcher.example"
    };

    public bool IsAllowed(string idnHost) => !string.IsNullOrEmpty(idnHost) && AllowedHosts.Contains(idnHost);

    public bool IsAllowed(Uri uri)
    {
        if (uri is null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443 ||
            uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 || uri.IdnHost.EndsWith('.') || !IsAllowed(uri.IdnHost))
            return false;
        var path = uri.GetComponents(UriComponents.Path, UriFormat.UriEscaped);
        return path.Length is >= 1 and <= 512 && !path.Contains('%') && !path.Contains("..", StringComparison.Ordinal) && !path.Contains('\\');
    }
}
