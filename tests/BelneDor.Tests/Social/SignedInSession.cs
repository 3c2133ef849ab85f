using System.Text.Json;
using BelneDor.Services.Social;

namespace BelneDor.Tests.Social;

/// <summary>A signed-in launcher session that hands every operation the same access token.</summary>
internal sealed class SignedInSession : IAuthorizedLauncherSession
{
    public const string AccessToken = "psp_at_session_token_for_tests";

    /// <summary>
    /// The session never changes, so handlers are neither stored nor raised.
    /// </summary>
    public event EventHandler? SessionChanged { add { } remove { } }

    public bool IsSignedIn => true;

    public Guid? SessionId { get; } = Guid.NewGuid();

    public Guid? UserPublicId { get; } = Guid.NewGuid();

    /// <summary>
    /// The operation runs once with the fixed token, and nothing here refreshes or retries.
    /// </summary>
    public Task<T> ExecuteAsync<T>(Func<string, CancellationToken, Task<T>> operation, CancellationToken cancellationToken) =>
        operation(AccessToken, cancellationToken);

    /// <summary>The preferences reply of the social API, every notification flag as given.</summary>
    public static string PreferencesJson(string presenceVisibility, bool flags) => JsonSerializer.Serialize(new
    {
        data = new
        {
            privacy = new { presence_visibility = presenceVisibility, game_activity_visibility = "friends" },
            notifications = new
            {
                friend_online = flags, friend_requests = flags, friend_game_started = flags, game_invites = flags,
                voice_invites = flags, direct_messages = flags, ticket_updates = flags, website_enabled = flags,
                launcher_enabled = flags, windows_toasts = flags, dnd_while_playing = false, dnd_allow_direct_invites = false
            }
        }
    });
}
