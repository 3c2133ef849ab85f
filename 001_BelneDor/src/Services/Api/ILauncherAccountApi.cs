/*
 * Account operations against the launcher API, each taking an access token and a cancellation
 * token from the caller; only GetSessionsAsync returns data, and the rest complete without a
 * result.
 */
namespace BelneDor.Services.Api;

public interface ILauncherAccountApi
{
    Task UpdateLocaleAsync(string locale, string accessToken, CancellationToken cancellationToken);

    Task AddServiceMemberAsync(Guid serviceInstanceId, long friendId, string accessToken, CancellationToken cancellationToken);

    Task RemoveServiceMemberAsync(Guid serviceInstanceId, long friendId, string accessToken, CancellationToken cancellationToken);

    Task<IReadOnlyList<LauncherApiSessionDescriptor>> GetSessionsAsync(string accessToken, CancellationToken cancellationToken);

    Task RevokeSessionAsync(Guid sessionId, string accessToken, CancellationToken cancellationToken);

    Task MarkNotificationReadAsync(Guid notificationId, string accessToken, CancellationToken cancellationToken);
}
