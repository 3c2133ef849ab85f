namespace BelneDor.Services.Social;

/// <summary>
/// Background worker that sends the presence state as a heartbeat while signed in: at once, on a
/// fixed interval, and early when the session or the presence state signal a change.
/// </summary>
public sealed class SocialPresencePublisher : IAsyncDisposable
{
    private readonly IAuthorizedLauncherSession _session;
    private readonly ISocialPresenceStateSource _state;
    private readonly ISocialPresenceSequenceStore _sequences;
    private readonly ILauncherSocialRealtimeApi _api;
    private readonly TimeSpan _interval;
    /// <summary>
    /// The maximum count of 1 makes a burst of change signals collapse into one early heartbeat.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Task _worker;
    private bool _disposed;

    /// <summary>
    /// 30 seconds, the notification poll and the LAN room heartbeat interval.
    /// </summary>
    public SocialPresencePublisher(
        IAuthorizedLauncherSession session,
        ISocialPresenceStateSource state,
        ISocialPresenceSequenceStore sequences,
        ILauncherSocialRealtimeApi api)
        : this(session, state, sequences, api, TimeSpan.FromSeconds(30))
    {
    }

    internal SocialPresencePublisher(
        IAuthorizedLauncherSession session,
        ISocialPresenceStateSource state,
        ISocialPresenceSequenceStore sequences,
        ILauncherSocialRealtimeApi api,
        TimeSpan interval)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _sequences = sequences ?? throw new ArgumentNullException(nameof(sequences));
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _interval = interval;
        _session.SessionChanged += SignalChanged;
        _state.StateChanged += SignalChanged;
        _worker = Task.Run(RunAsync);
    }

    private async Task RunAsync()
    {
        while (!_shutdown.IsCancellationRequested)
        {
            try
            {
                // While signed out, the worker waits without a timeout until a change signal
                // arrives.
                if (!_session.IsSignedIn)
                {
                    await _wake.WaitAsync(_shutdown.Token).ConfigureAwait(false);
                    continue;
                }

                // The reservation is taken inside the operation, so a retry after a token refresh
                // sends a fresh sequence instead of replaying one.
                await _session.ExecuteAsync(
                        (accessToken, token) =>
                        {
                            var reservation = _sequences.ReserveNext();
                            return _api.HeartbeatAsync(
                                reservation.ClientPresenceId,
                                reservation.Sequence,
                                _state.CurrentState,
                                accessToken,
                                token);
                        },
                        _shutdown.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                // A failed heartbeat is retried on the next interval or change signal.
            }

            try
            {
                // This returns when the interval elapses or when a change signal arrives,
                // whichever is first.
                await _wake.WaitAsync(_interval, _shutdown.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
                break;
            }
        }
    }

    private void SignalChanged(object? sender, EventArgs eventArgs)
    {
        // The CurrentCount check avoids the exception path in the common case. The catches below
        // cover races with another signal or with disposal.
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

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Unsubscribing first stops new wakes. Cancelling and then releasing unblocks the worker.
        // The worker is awaited before the semaphore it uses is disposed.
        _disposed = true;
        _session.SessionChanged -= SignalChanged;
        _state.StateChanged -= SignalChanged;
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

        _wake.Dispose();
        _shutdown.Dispose();
    }
}
