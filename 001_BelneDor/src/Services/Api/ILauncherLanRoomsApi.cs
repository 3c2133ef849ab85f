/*
 * Lists, creates, reads, joins, leaves, heartbeats and hands hosting of LAN rooms to another
 * member; every call needs an access token.
 */
namespace BelneDor.Services.Api;

public interface ILauncherLanRoomsApi
{
    Task<IReadOnlyList<LauncherLanRoom>> GetLanRoomsAsync(
        string accessToken,
        CancellationToken cancellationToken);

    Task<LauncherLanRoom> CreateLanRoomAsync(
        LauncherLanCreate request,
        string accessToken,
        CancellationToken cancellationToken);

    Task<LauncherLanRoom> GetLanRoomAsync(
        Guid id,
        string accessToken,
        CancellationToken cancellationToken);

    /// <summary>
    /// The password parameter is nullable, so a join request can be sent without one.
    /// </summary>
    Task<LauncherLanRoom> JoinLanRoomAsync(
        Guid id,
        string? password,
        string accessToken,
        CancellationToken cancellationToken);

    Task LeaveLanRoomAsync(
        Guid id,
        string accessToken,
        CancellationToken cancellationToken);

    /// <summary>
    /// Heartbeat and leave return no room data, so callers re-read the room with GetLanRoomAsync
    /// when they need its state.
    /// </summary>
    Task HeartbeatLanRoomAsync(
        Guid id,
        string accessToken,
        CancellationToken cancellationToken);

    /// <summary>
    /// Sends the room version the caller expects together with the target member's id, and returns
    /// the room as changed.
    /// </summary>
    Task<LauncherLanRoom> TransferLanHostAsync(
        Guid id,
        Guid target,
        int expectedVersion,
        string accessToken,
        CancellationToken cancellationToken);
}
