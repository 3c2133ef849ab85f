/*
 * Defines the social privacy and notification preference records and caches one copy per signed-in
 * session. EnsureCurrentAsync serves the cache or fetches through the session's ExecuteAsync, and
 * UpdateAsync caches the server's reply to a save. Both read the session id before awaiting, so
 * replies for an earlier session are discarded. A SessionChanged event clears the cache and raises
 * PreferencesChanged.
 */
using BelneDor.Services.Api;

namespace BelneDor.Services.Social;

public sealed record SocialPrivacyPreferences(
    SocialVisibility PresenceVisibility,
    SocialVisibility GameActivityVisibility);

public sealed record SocialNotificationPreferences(
    bool FriendOnline,
    bool FriendRequests,
    bool FriendGameStarted,
    bool GameInvites,
    bool VoiceInvites,
    bool DirectMessages,
    bool TicketUpdates,
    bool WebsiteEnabled,
    bool LauncherEnabled,
    bool WindowsToasts,
    bool DndWhilePlaying,
    bool DndAllowDirectInvites);

public sealed record SocialPreferences(
    SocialPrivacyPreferences Privacy,
    SocialNotificationPreferences Notifications);

/// <summary>
/// Holds the preferences of one session: loaded from the server on first use, replaced by each
/// save, and dropped when the session changes.
/// </summary>
public sealed class SocialPreferenceState : ISocialPreferenceState, IDisposable
{
    private readonly IAuthorizedLauncherSession _session;
    private readonly ILauncherSocialRealtimeApi _api;
    private readonly object _sync = new();
    /// <summary>
    /// Read and written only under _sync. _current belongs to the session in _sessionId, and both
    /// are null until a Store is kept, and again after a session change.
    /// </summary>
    private Guid? _sessionId;
    private SocialPreferences? _current;

    public SocialPreferenceState(IAuthorizedLauncherSession session, ILauncherSocialRealtimeApi api)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _session.SessionChanged += SessionChanged;
    }

    public event EventHandler? PreferencesChanged;

    public async Task<SocialPreferences> EnsureCurrentAsync(CancellationToken cancellationToken)
    {
        var sessionId = SignedInSession();
        // On a miss, concurrent callers may each fetch, and the last kept Store wins.
        if (TryGetCurrent(sessionId, out var current)) return current;
        var loaded = await _session.ExecuteAsync(_api.GetPreferencesAsync, cancellationToken).ConfigureAwait(false);
        Store(sessionId, loaded);
        return loaded;
    }

    public bool TryGetCurrent(Guid sessionId, [System.Diagnostics.CodeAnalysis.MaybeNullWhen(false)] out SocialPreferences current)
    {
        lock (_sync)
        {
            current = _sessionId == sessionId ? _current : null;
            return current is not null;
        }
    }

    public async Task<SocialPreferences> UpdateAsync(SocialPreferences preferences, CancellationToken cancellationToken)
    {
        var sessionId = SignedInSession();
        var saved = await _session.ExecuteAsync(
            (accessToken, token) => _api.UpdatePreferencesAsync(preferences, accessToken, token),
            cancellationToken).ConfigureAwait(false);
        // Only a kept save raises PreferencesChanged; a load in EnsureCurrentAsync is stored
        // silently.
        if (Store(sessionId, saved)) Raise();
        return saved;
    }

    /// <summary>
    /// Throws auth_required when not signed in or when the id is null or Guid.Empty, so no request
    /// goes out.
    /// </summary>
    private Guid SignedInSession() =>
        _session.IsSignedIn && _session.SessionId is { } id && id != Guid.Empty
            ? id : throw new LauncherApiException("auth_required");

    /// <summary>A reply that arrives after the session changed is not kept.</summary>
    private bool Store(Guid sessionId, SocialPreferences preferences)
    {
        lock (_sync)
        {
            if (_session.SessionId != sessionId) return false;
            _sessionId = sessionId;
            _current = preferences;
            return true;
        }
    }

    private void SessionChanged(object? sender, EventArgs eventArgs)
    {
        lock (_sync)
        {
            _sessionId = null;
            _current = null;
        }

        Raise();
    }

    private void Raise()
    {
        // Calls each handler separately and swallows its exception, so one failing subscriber
        // cannot stop the others or fail the save or session change.
        foreach (var handler in (PreferencesChanged?.GetInvocationList() ?? []).Cast<EventHandler>())
        {
            try { handler(this, EventArgs.Empty); } catch { }
        }
    }

    /// <summary>
    /// Stops listening for session changes but leaves any cached preferences in place.
    /// </summary>
    public void Dispose() => _session.SessionChanged -= SessionChanged;
}
