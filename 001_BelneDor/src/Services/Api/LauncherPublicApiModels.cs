/*
 * Carries public launcher settings for Discord presence and a game's rating summary.
 */
namespace BelneDor.Services.Api;

public sealed record LauncherDiscordPresenceConfiguration(
    bool Enabled,
    ulong? ApplicationId)
{
    public static LauncherDiscordPresenceConfiguration Disabled { get; } = new(false, null);

    public LauncherDiscordPresenceConfiguration Validate()
    {
        // Enabled must match having an application id above zero, so enabled without an id or
        // disabled with one throws.
        if (Enabled != (ApplicationId is > 0))
        {
            throw new LauncherApiException("invalid_discord_presence_configuration");
        }

        return this;
    }
}

public sealed record LauncherGameRatingSummary(
    string GameSlug,
    double? Average,
    int Count,
    int? ViewerRating);
