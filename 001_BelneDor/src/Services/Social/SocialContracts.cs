/*
 * Social contracts: a wrapper around the signed-in session that runs operations with an access
 * token; the social, profile media, discovery, realtime presence and notification APIs; protectors
 * and stores for notification delivery and presence sequence; and state sources for presence, game
 * activity, preferences and idle time.
 */
namespace BelneDor.Services.Social;

public interface IAuthorizedLauncherSession
{
    /// <summary>
    /// SessionId and UserPublicId are nullable, and SessionChanged tells listeners when they
    /// change.
    /// </summary>
    event EventHandler? SessionChanged;

    bool IsSignedIn { get; }

    Guid? SessionId { get; }

    Guid? UserPublicId { get; }

    /// <summary>
    /// The operation receives a string and a token, matching the accessToken and cancellationToken
    /// parameters of the APIs here, for example (t, ct) =&gt; api.GetFriendsAsync(t, ct).
    /// </summary>
    Task<T> ExecuteAsync<T>(
        Func<string, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken);
}

public interface ICommunityLinkLauncher
{
    /// <summary>
    /// Returns a bool to report whether the link was opened.
    /// </summary>
    bool Open(string type, Uri uri);
}

public interface ILauncherSocialApi
{
    Task<SocialProfile> GetProfileAsync(Guid publicId, string accessToken, CancellationToken cancellationToken);
    Task<SocialFriendsSnapshot> GetFriendsAsync(string accessToken, CancellationToken cancellationToken);
    /// <summary>
    /// Takes a string target, while the other friend calls take Guids.
    /// </summary>
    Task SendFriendRequestAsync(string target, string accessToken, CancellationToken cancellationToken);
    Task AcceptFriendRequestAsync(Guid requestId, string accessToken, CancellationToken cancellationToken);
    Task DeclineFriendRequestAsync(Guid requestId, string accessToken, CancellationToken cancellationToken);
    Task CancelFriendRequestAsync(Guid requestId, string accessToken, CancellationToken cancellationToken);
    Task RemoveFriendAsync(Guid publicId, string accessToken, CancellationToken cancellationToken);
    Task BlockUserAsync(Guid publicId, string accessToken, CancellationToken cancellationToken);
    Task UnblockUserAsync(Guid publicId, string accessToken, CancellationToken cancellationToken);
    Task<SocialReportReceipt> ReportAsync(SocialReportDraft draft, string accessToken, CancellationToken cancellationToken);
    Task<IReadOnlyList<VoiceInviteSummary>> GetVoiceInvitesAsync(string accessToken, CancellationToken cancellationToken);
    Task AcceptVoiceInviteAsync(Guid inviteId, string accessToken, CancellationToken cancellationToken);
    Task SendVoiceInviteAsync(Guid roomId, Guid targetPublicId, string accessToken, CancellationToken cancellationToken);
    Task<IReadOnlyList<GameInviteSummary>> GetGameInvitesAsync(string accessToken, CancellationToken cancellationToken);
    Task SendGameInviteAsync(Guid targetPublicId, Guid serverId, string accessToken, CancellationToken cancellationToken);
    /// <summary>
    /// Accepting a game invite returns an action object rather than nothing.
    /// </summary>
    Task<ManagedGameServerInviteAction> AcceptGameInviteAsync(Guid inviteId, string accessToken, CancellationToken cancellationToken);
    Task DeclineGameInviteAsync(Guid inviteId, string accessToken, CancellationToken cancellationToken);
    /// <summary>
    /// Both ticket calls take the web view's user agent string together with the access token.
    /// </summary>
    Task<VoiceLauncherTicket> CreateCommunityLauncherTicketAsync(string webViewUserAgent, string accessToken, CancellationToken cancellationToken);
    Task<VoiceLauncherTicket> CreateVoiceLauncherTicketAsync(string webViewUserAgent, string accessToken, CancellationToken cancellationToken);
}

public interface ILauncherSocialProfileMediaApi
{
    /// <summary>kind is "avatar" or "cover"; path is a fully qualified local image file.</summary>
    Task<SocialProfile> UploadProfileImageAsync(string kind, string path, string accessToken, CancellationToken cancellationToken);
}

public interface ILauncherSocialDiscoveryApi
{
    Task<IReadOnlyList<SocialProfileSummary>> SearchMembersAsync(string query, string accessToken, CancellationToken cancellationToken);
}

public interface ILauncherSocialRealtimeApi
{
    Task<SocialPreferences> GetPreferencesAsync(string accessToken, CancellationToken cancellationToken);
    Task<SocialPreferences> UpdatePreferencesAsync(SocialPreferences preferences, string accessToken, CancellationToken cancellationToken);
    /// <summary>
    /// Each heartbeat carries the client presence id, a sequence number and the current state, and
    /// returns a receipt.
    /// </summary>
    Task<SocialPresenceReceipt> HeartbeatAsync(Guid clientPresenceId, int sequence, SocialPresenceState state, string accessToken, CancellationToken cancellationToken);
    /// <summary>
    /// Ending presence takes the same presence id and a sequence number, but no state.
    /// </summary>
    Task EndPresenceAsync(Guid clientPresenceId, int sequence, string accessToken, CancellationToken cancellationToken);
}

public interface ILauncherRealtimeNotificationApi
{
    Task<LauncherRealtimeNotificationPage> GetNotificationsAsync(string accessToken, CancellationToken cancellationToken);
}

public interface ISocialNotificationDeliveryLedger
{
    /// <summary>
    /// Receives the visible notification ids newest first, and returns a claim batch for one user.
    /// </summary>
    SocialNotificationClaimBatch Claim(Guid userPublicId, IReadOnlyList<Guid> visibleIdsNewestFirst);
}

/// <summary>
/// Has the same shape as ISocialPresenceStateProtector, but as a separate interface each can be
/// given its own protector.
/// </summary>
public interface ISocialNotificationLedgerProtector
{
    byte[] Protect(byte[] plain);

    byte[] Unprotect(byte[] protectedBytes);
}

public interface ISocialPresenceStateProtector
{
    byte[] Protect(byte[] plain);

    byte[] Unprotect(byte[] protectedBytes);
}

public interface ISocialPresenceSequenceStore
{
    /// <summary>
    /// ReserveNext returns a reservation object rather than a bare number.
    /// </summary>
    SocialPresenceSequenceReservation ReserveNext();
}

public interface ISocialPresenceStateSource
{
    event EventHandler? StateChanged;

    SocialPresenceState CurrentState { get; }
}

/// <summary>
/// StateChanged tells listeners to re-read IsGameObserved.
/// </summary>
public interface IObservedGameActivityState
{
    event EventHandler? StateChanged;

    bool IsGameObserved { get; }
}

/// <summary>
/// Offers an in-app and a Windows toast presentation of the same notification, and is disposable.
/// </summary>
public interface INativeNotificationSink : IDisposable
{
    void ShowInApp(NativeNotificationPresentation notification);

    void ShowWindowsToast(NativeNotificationPresentation notification);
}

/// <summary>The signed-in session's social preferences, loaded once per session and saved back.</summary>
public interface ISocialPreferenceState
{
    /// <summary>Raised after a save, and when the session changes so that loaded values no longer apply.</summary>
    event EventHandler? PreferencesChanged;

    /// <summary>Returns the current session's preferences, loading them when none are held yet.</summary>
    Task<SocialPreferences> EnsureCurrentAsync(CancellationToken cancellationToken);

    /// <summary>True only when preferences are held for exactly this session.</summary>
    bool TryGetCurrent(Guid sessionId, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out SocialPreferences current);

    /// <summary>Saves the preferences and returns what the server stored.</summary>
    Task<SocialPreferences> UpdateAsync(SocialPreferences preferences, CancellationToken cancellationToken);
}

public interface IUserIdleTimeSource
{
    /// <summary>Time since the user's last keyboard or mouse input anywhere in the session.</summary>
    TimeSpan GetIdleTime();
}
