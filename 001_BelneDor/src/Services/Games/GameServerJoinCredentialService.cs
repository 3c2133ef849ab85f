using System.Collections.Concurrent;
using System.Net;
using BelneDor.Core.Games;
using BelneDor.Services.Api;

namespace BelneDor.Services.Games;

/// <summary>
/// A server join is authorized by the server's join-credential endpoint, asked under the signed-in
/// session: it refuses an account that may not join, and for DayZ it answers with the
/// server's native password when one is enabled. The answer of an authorization is kept for the
/// password step of the same launch, so one join makes one request; an expired or missing answer
/// is asked again.
/// </summary>
public sealed class GameServerJoinCredentialService : IGameServerJoinAuthorizationService, INativeServerPasswordService
{
    private static readonly TimeSpan MinimumLifetime = TimeSpan.FromSeconds(15);
    private readonly LauncherAuthService _auth;
    private readonly ILauncherNativeServerPasswordApi _api;
    private readonly Func<DateTimeOffset> _clock;
    private readonly ConcurrentDictionary<Guid, NativeServerPasswordCredential?> _authorized = new();

    public GameServerJoinCredentialService(LauncherAuthService auth, ILauncherNativeServerPasswordApi api,
        Func<DateTimeOffset>? clock = null)
    {
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task AuthorizeAsync(Guid serverId, CancellationToken cancellationToken)
    {
        if (serverId == Guid.Empty) throw new GameLibraryException("game_server_launch_config_invalid");
        _authorized.TryRemove(serverId, out _);
        try
        {
            _authorized[serverId] = await _auth.ExecuteAuthorizedAsync(
                (token, cancellation) => _api.GetNativeServerPasswordAsync(serverId, token, cancellation),
                cancellationToken).ConfigureAwait(false);
        }
        catch (LauncherApiException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
        {
            // The server names a missing Steam link; any other refusal denies the join.
            throw new GameLibraryException(exception.ServerCode is "game_server_steam_required" or "steam_required"
                ? "game_server_steam_required"
                : "game_server_join_denied", exception);
        }
    }

    public async Task<NativeServerPasswordCredential?> PrepareAsync(Guid serverId, GameAccountOperation account)
    {
        ArgumentNullException.ThrowIfNull(account);
        if (_authorized.TryRemove(serverId, out var authorized) &&
            (authorized is null || authorized.ExpiresAt - _clock() >= MinimumLifetime))
            return authorized;
        return await _auth.ExecuteAuthorizedAsync(
            (token, cancellation) => _api.GetNativeServerPasswordAsync(serverId, token, cancellation),
            account.Token).ConfigureAwait(false);
    }
}
