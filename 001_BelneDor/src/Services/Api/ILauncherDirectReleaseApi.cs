namespace BelneDor.Services.Api;

/// <summary>
/// This takes no access token; only the channel and currentVersion scope the request.
/// </summary>
public interface ILauncherDirectReleaseApi
{
    /// <summary>Requests a signed, platform-scoped channel manifest from the public launcher endpoint.</summary>
    Task<DirectLauncherUpdateCheckResult> GetLatestDirectReleaseAsync(
        string channel,
        string currentVersion,
        CancellationToken cancellationToken);
}
