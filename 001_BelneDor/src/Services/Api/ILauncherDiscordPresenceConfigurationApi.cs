/*
 * Fetches the Discord presence configuration; this call takes no access token.
 */
namespace BelneDor.Services.Api;

public interface ILauncherDiscordPresenceConfigurationApi
{
    Task<LauncherDiscordPresenceConfiguration> GetDiscordPresenceConfigurationAsync(
        CancellationToken cancellationToken);
}
