namespace BelneDor.Services.Social;

public sealed class SafeCommunityLinkLauncher : ICommunityLinkLauncher
{
    public bool Open(string type, Uri uri)
    {
        // Only URIs passing the Telegram or Discord invite policy reach the shell. Any start
        // failure is reported as false rather than thrown.
        if (!SocialUriPolicy.IsAllowedCommunityLink(type, uri)) return false;
        try
        {
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true
            });
            // A null process means an already running handler took the link, which still counts
            // as opened.
            return true;
        }
        catch
        {
            return false;
        }
    }
}
