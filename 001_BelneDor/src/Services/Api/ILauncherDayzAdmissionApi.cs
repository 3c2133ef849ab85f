/*
 * Asks for a launch grant for one DayZ server, using the caller's access token.
 */
using BelneDor.Services.Games;

namespace BelneDor.Services.Api;

public interface ILauncherDayzAdmissionApi
{
    Task<LauncherDayzLaunchGrant> IssueDayzLaunchGrantAsync(
        Guid serverId,
        string accessToken,
        CancellationToken cancellationToken);
}
