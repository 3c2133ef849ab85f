/*
 * Runs a background loop that, while a user is signed in, fetches the notification page, asks the
 * delivery ledger which ids are new, and shows the ones allowed by preferences and game activity,
 * in the app and optionally as a Windows toast. Session, preference and game-activity events wake
 * the loop early; otherwise it waits the poll interval between runs. Each poll runs under a
 * one-slot semaphore and re-checks the session after every await, so results from a session that
 * changed in the meantime are dropped. Failure codes are kept in LastFailureCode, and
 * StatusChanged is raised only when the code changes. DisposeAsync unsubscribes, stops and awaits
 * the worker, then disposes what it holds, including the sink.
 */
using BelneDor.Services.Api;

namespace BelneDor.Services.Social;

public sealed class SocialNotificationPoller : IAsyncDisposable
{
    private readonly IAuthorizedLauncherSession _session;
    private readonly ILauncherRealtimeNotificationApi _api;
    private readonly ISocialPreferenceState _preferences;
    private readonly IObservedGameActivityState _gameActivity;
    private readonly ISocialNotificationDeliveryLedger _ledger;
    private readonly INativeNotificationSink _sink;
    private readonly Func<bool> _usePersian;
    private readonly TimeSpan _pollInterval;
    /// <summary>
    /// A maximum count of 1 folds any number of change signals into a single early poll.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>
    /// Only one PollOnceAsync runs at a time, whether it comes from the worker or is called
    /// directly.
    /// </summary>
    private readonly SemaphoreSlim _poll = new(1, 1);
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Task _worker;
    private readonly object _sync = new();
    private string? _lastFailureCode;
    private bool _disposed;

    public event EventHandler? StatusChanged;

    public SocialNotificationPoller(
        IAuthorizedLauncherSession session,
        ILauncherRealtimeNotificationApi api,
        ISocialPreferenceState preferences,
        IObservedGameActivityState gameActivity,
        INativeNotificationSink sink,
        Func<bool> usePersian)
        : this(
            session,
            api,
            preferences,
            gameActivity,
            new ProtectedSocialNotificationDeliveryLedger(),
            sink,
            usePersian,
            TimeSpan.FromSeconds(30))
    {
    }

    internal SocialNotificationPoller(
        IAuthorizedLauncherSession session,
        ILauncherRealtimeNotificationApi api,
        ISocialPreferenceState preferences,
        IObservedGameActivityState gameActivity,
        ISocialNotificationDeliveryLedger ledger,
        INativeNotificationSink sink,
        Func<bool> usePersian,
        TimeSpan pollInterval,
        bool startWorker = true)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
        _gameActivity = gameActivity ?? throw new ArgumentNullException(nameof(gameActivity));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _usePersian = usePersian ?? throw new ArgumentNullException(nameof(usePersian));
        // Accepted range is 5 ms to 5 minutes inclusive.
        if (pollInterval < TimeSpan.FromMilliseconds(5) || pollInterval > TimeSpan.FromMinutes(5))
        {
            throw new ArgumentOutOfRangeException(nameof(pollInterval));
        }

        _pollInterval = pollInterval;
        _session.SessionChanged += SignalChanged;
        _preferences.PreferencesChanged += SignalChanged;
        _gameActivity.StateChanged += SignalChanged;
        // When startWorker is false the worker is already complete, so polls happen only through
        // direct PollOnceAsync calls.
        _worker = startWorker ? Task.Run(RunAsync) : Task.CompletedTask;
    }

    public string? LastFailureCode
    {
        get
        {
            lock (_sync)
            {
                return _lastFailureCode;
            }
        }
    }

    internal async Task PollOnceAsync(CancellationToken cancellationToken)
    {
        System.ObjectDisposedException.ThrowIf(_disposed, this);
        await _poll.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!_session.IsSignedIn ||
                _session.SessionId is not { } expectedSession || expectedSession == Guid.Empty)
            {
                return;
            }

            if (_session.UserPublicId is not { } expectedUser || expectedUser == Guid.Empty)
            {
                return;
            }

            // Loading preferences can await, so the session and the cached preferences are checked
            // again before they are used.
            var preferences = await _preferences.EnsureCurrentAsync(cancellationToken)
                .ConfigureAwait(false);
            if (!_session.IsSignedIn ||
                _session.SessionId != expectedSession ||
                !_preferences.TryGetCurrent(expectedSession, out var current) ||
                current != preferences)
            {
                return;
            }

            // ExecuteAsync supplies the access token for the API call.
            var page = await _session.ExecuteAsync(
                    (accessToken, token) => _api.GetNotificationsAsync(accessToken, token),
                    cancellationToken)
                .ConfigureAwait(false);
            // The fetch may span a sign-out or account switch; the page is discarded rather than
            // claimed for another user.
            if (!_session.IsSignedIn ||
                _session.SessionId != expectedSession ||
                _session.UserPublicId != expectedUser)
            {
                return;
            }

            // Ledger errors propagate as LauncherApiException, which RunAsync records as the
            // failure code.
            var claims = _ledger.Claim(
                expectedUser,
                page.Items.Select(static item => item.Id).ToArray());
            // On a baseline the page is recorded but nothing is shown, so ids present before this
            // user's first poll never notify.
            if (claims.IsBaseline || claims.ClaimedIds.Count == 0)
            {
                SetFailure(null);
                return;
            }

            // Page items are newest first, so reversing shows them oldest first.
            foreach (var notification in page.Items.Reverse())
            {
                if (!claims.ClaimedIds.Contains(notification.Id) ||
                    !CanPresent(notification, preferences, _gameActivity.IsGameObserved))
                {
                    continue;
                }

                var presentation = Present(notification, _usePersian());
                // Sink errors are swallowed; the ids are already saved in the ledger, so a
                // notification whose display failed is not shown again.
                try
                {
                    _sink.ShowInApp(presentation);
                }
                catch
                {
                }

                // A toast needs both the server's per-notification permission and the user's toast
                // preference.
                if (notification.WindowsToastAllowed && preferences.Notifications.WindowsToasts)
                {
                    try
                    {
                        _sink.ShowWindowsToast(presentation);
                    }
                    catch
                    {
                    }
                }
            }

            SetFailure(null);
        }
        finally
        {
            _poll.Release();
        }
    }

    /// <summary>
    /// Example: with a game observed, do-not-disturb on and direct invites allowed, a GameInvite
    /// passes while a FriendOnline does not.
    /// </summary>
    internal static bool CanPresent(
        LauncherRealtimeNotification notification,
        SocialPreferences preferences,
        bool gameIsActuallyObserved)
    {
        if (!notification.RealtimeAllowed ||
            !preferences.Notifications.LauncherEnabled ||
            !CategoryEnabled(notification.Type, preferences.Notifications))
        {
            return false;
        }

        return !gameIsActuallyObserved ||
            !preferences.Notifications.DndWhilePlaying ||
            (preferences.Notifications.DndAllowDirectInvites && IsDirectInvite(notification.Type));
    }

    /// <summary>
    /// DirectMessage and any unrecognised type never notify.
    /// </summary>
    private static bool CategoryEnabled(
        string type,
        SocialNotificationPreferences preferences) =>
        type switch
        {
            LauncherRealtimeNotificationTypes.FriendOnline => preferences.FriendOnline,
            LauncherRealtimeNotificationTypes.FriendRequest => preferences.FriendRequests,
            LauncherRealtimeNotificationTypes.FriendGameStarted => preferences.FriendGameStarted,
            LauncherRealtimeNotificationTypes.GameInvite => preferences.GameInvites,
            LauncherRealtimeNotificationTypes.VoiceInvite => preferences.VoiceInvites,
            LauncherRealtimeNotificationTypes.TicketUpdate => preferences.TicketUpdates,
            LauncherRealtimeNotificationTypes.DirectMessage => false,
            _ => false,
        };

    private static bool IsDirectInvite(string type) =>
        type is LauncherRealtimeNotificationTypes.GameInvite or
            LauncherRealtimeNotificationTypes.VoiceInvite;

    private static NativeNotificationPresentation Present(
        LauncherRealtimeNotification notification,
        bool usePersian)
    {
        // Persian uses the Fa text only; English falls back to the Fa text when the En text is
        // null.
        var title = usePersian
            ? notification.TitleFa
            : notification.TitleEn ?? notification.TitleFa;
        var body = usePersian
            ? notification.BodyFa
            : notification.BodyEn ?? notification.BodyFa;
        return new NativeNotificationPresentation(
            notification.Id,
            notification.Type,
            BoundedText(title, 180),
            BoundedText(body, 600),
            notification.PublishedAt);
    }

    /// <summary>
    /// Control characters become spaces and runs of spaces collapse, so "a\r\n\tb" becomes "a b".
    /// Over the limit, the text is cut, trimmed and given an ellipsis, so the result can be maximum
    /// + 1 characters: "hello world" at 6 becomes "hello…".
    /// </summary>
    internal static string BoundedText(string value, int maximum)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (maximum is < 1 or > 2_000)
        {
            throw new ArgumentOutOfRangeException(nameof(maximum));
        }

        var neutral = new string(value.Select(static character => character switch
        {
            '\r' or '\n' or '\t' => ' ',
            _ when char.IsControl(character) => ' ',
            _ => character,
        }).ToArray());
        // Removing empty entries also drops leading and trailing spaces.
        var collapsed = string.Join(' ', neutral.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (collapsed.Length > maximum)
        {
            collapsed = collapsed[..maximum].TrimEnd() + "…";
        }

        return collapsed;
    }

    /// <summary>
    /// While signed out, the loop blocks until a wake signal and then skips the interval wait.
    /// </summary>
    private async Task RunAsync()
    {
        while (!_shutdown.IsCancellationRequested)
        {
            try
            {
                if (!_session.IsSignedIn)
                {
                    SetFailure(null);
                    await _wake.WaitAsync(_shutdown.Token).ConfigureAwait(false);
                    continue;
                }

                await PollOnceAsync(_shutdown.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
                break;
            }
            catch (LauncherApiException exception)
            {
                SetFailure(exception.Code);
            }
            catch
            {
                SetFailure("social_notifications_unavailable");
            }

            try
            {
                // A wake signal or the timeout both lead to the next iteration; the returned
                // result is not needed.
                await _wake.WaitAsync(_pollInterval, _shutdown.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
                break;
            }
        }
    }

    private void SignalChanged(object? sender, EventArgs eventArgs) => Wake();

    private void SetFailure(string? code)
    {
        bool changed;
        lock (_sync)
        {
            changed = !string.Equals(_lastFailureCode, code, StringComparison.Ordinal);
            _lastFailureCode = code;
        }

        if (changed)
        {
            // Each handler is called separately, so one that throws does not stop the others.
            foreach (var handler in (StatusChanged?.GetInvocationList() ?? Array.Empty<Delegate>()).Cast<EventHandler>())
            {
                try
                {
                    handler(this, EventArgs.Empty);
                }
                catch
                {
                    // Local status presentation cannot change poll state or credentials.
                }
            }
        }
    }

    private void Wake()
    {
        // The count check skips most redundant releases; a release that still races to a full
        // semaphore is caught below.
        if (_disposed || _shutdown.IsCancellationRequested || _wake.CurrentCount != 0)
        {
            return;
        }

        try
        {
            _wake.Release();
        }
        catch (SemaphoreFullException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Events are detached before cancelling so no new wake arrives, the worker is awaited before
    /// the semaphores it uses are disposed, and the sink is disposed here as well.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _session.SessionChanged -= SignalChanged;
        _preferences.PreferencesChanged -= SignalChanged;
        _gameActivity.StateChanged -= SignalChanged;
        _shutdown.Cancel();
        try
        {
            _wake.Release();
        }
        catch
        {
        }

        try
        {
            await _worker.ConfigureAwait(false);
        }
        catch
        {
        }

        _sink.Dispose();
        _poll.Dispose();
        _wake.Dispose();
        _shutdown.Dispose();
    }
}
