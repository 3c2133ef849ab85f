/*
 * Defines presence and notification records and three small social-presence collaborators. An
 * adapter wraps the launcher auth service: it re-raises the service's session-change events with
 * itself as sender and hides session data once disposed. A state controller merges away and voice
 * flags into one presence state and raises a change event only when a flag actually flips. A
 * neutral game-activity source always reports no observed game and ignores subscriptions.
 */
using System.Linq;
using BelneDor.Services.Api;

namespace BelneDor.Services.Social;

public sealed record SocialPresenceReceipt(Guid Id, SocialPresenceState State, int Sequence, DateTimeOffset LastSeenAt);
public sealed record LauncherRealtimeNotification(
    Guid Id, string Type, string TitleFa, string TitleEn, string BodyFa, string BodyEn,
    Uri? SafeActionUri, DateTimeOffset? PublishedAt, bool IsRead,
    bool RealtimeAllowed, bool WindowsToastAllowed);
public sealed record LauncherRealtimeNotificationPage(IReadOnlyList<LauncherRealtimeNotification> Items, int Unread);
/// <summary>Adapter over the launcher authentication service.</summary>
public sealed class AuthorizedLauncherSessionAdapter : IAuthorizedLauncherSession, IDisposable
{
    private readonly LauncherAuthService _auth;
    private bool _disposed;
    public AuthorizedLauncherSessionAdapter(LauncherAuthService auth)
    {
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _auth.SessionChanged += AuthSessionChanged;
    }
    public event EventHandler? SessionChanged;
    public bool IsSignedIn => !_disposed && _auth.IsSignedIn;
    public Guid? SessionId => _disposed ? null : _auth.CurrentSession?.SessionId;
    /// <summary>
    /// Yields null when disposed, when the public id is missing or not in hyphenated "D" form, or
    /// when it parses to Guid.Empty.
    /// </summary>
    public Guid? UserPublicId => _disposed || !Guid.TryParseExact(_auth.CurrentSession?.Identity?.PublicId, "D", out var id) || id == Guid.Empty ? null : id;
    public Task<T> ExecuteAsync<T>(Func<string, CancellationToken, Task<T>> operation, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _auth.ExecuteAuthorizedAsync(operation, cancellationToken);
    }
    private void AuthSessionChanged(object? sender, EventArgs eventArgs)
    {
        // Each subscriber is invoked separately and its exceptions are swallowed, so one failing
        // handler cannot stop the rest or throw back into the auth service's event.
        foreach (var h in (SessionChanged?.GetInvocationList() ?? [])
                 .Cast<EventHandler>())
            try { h(this, EventArgs.Empty); } catch { }
    }
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Unsubscribing drops the auth service's reference to this adapter; repeated Dispose calls
        // return early above.
        _auth.SessionChanged -= AuthSessionChanged;
    }
}

/// <summary>
/// Produces Away/InVoice presence from explicit away and voice-connection facts.
/// </summary>
public sealed class SocialPresenceStateController : ISocialPresenceStateSource
{
    private readonly object _sync = new();
    private bool _away;
    private bool _inVoice;
    public event EventHandler? StateChanged;
    /// <summary>
    /// Voice takes priority over away: with both flags true the state is InVoice, and it is Online
    /// only when both are false.
    /// </summary>
    public SocialPresenceState CurrentState { get { lock (_sync) return _inVoice ? SocialPresenceState.InVoice : _away ? SocialPresenceState.Away : SocialPresenceState.Online; } }
    public void SetAway(bool away) => Set(ref _away, away);
    public void SetVoiceConnected(bool connected) => Set(ref _inVoice, connected);
    private void Set(ref bool field, bool value)
    {
        // The compare and the store happen under the lock, but the event is raised outside it, so
        // handlers that read CurrentState do not run while the lock is held.
        bool changed; lock (_sync) { changed = field != value; field = value; }
        if (!changed) return;
        foreach (var h in (StateChanged?.GetInvocationList() ?? [])
                 .Cast<EventHandler>())
            try { h(this, EventArgs.Empty); } catch { }
    }
}

/// <summary>
/// Neutral game activity state that never reports an observed game.
/// </summary>
public sealed class NoObservedGameActivityState : IObservedGameActivityState
{
    public static NoObservedGameActivityState Instance { get; } = new();
    private NoObservedGameActivityState() { }
    /// <summary>
    /// Empty accessors discard every handler, because this state never changes.
    /// </summary>
    public event EventHandler? StateChanged { add { } remove { } }
    public bool IsGameObserved => false;
}

public sealed record NativeNotificationPresentation(Guid Id, string Type, string Title, string Body, DateTimeOffset? PublishedAt);
