/*
 * Reads and changes the signed-in user's preferences for each server; every call carries an access
 * token.
 */
namespace BelneDor.Services.Api;

public interface ILauncherGameServerPreferenceApi
{
    Task<IReadOnlyList<LauncherGameServerPreference>> GetGameServerPreferencesAsync(
        string accessToken,
        CancellationToken cancellationToken);

    Task<LauncherGameServerPreference> UpdateGameServerPreferenceAsync(
        Guid serverId,
        LauncherGameServerPreferenceChange change,
        string accessToken,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns only a DateTimeOffset, not a full preference record, so callers update any local
    /// copy themselves.
    /// </summary>
    Task<DateTimeOffset> MarkGameServerRecentAsync(
        Guid serverId,
        string accessToken,
        CancellationToken cancellationToken);
}
