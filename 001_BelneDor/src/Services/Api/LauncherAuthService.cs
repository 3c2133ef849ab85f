/*
 * Owns the launcher's signed-in state: one in-memory LauncherAuthTokens mirrored to an
 * ILauncherSessionStore, loaded at construction and replaced by the device-code, OTP and password
 * sign-in flows. Authorized calls go through EnsureFreshAsync, which returns the cached tokens
 * while more than a minute is left and otherwise has every concurrent caller await one shared
 * RefreshCoreAsync task. That task holds the store's cross-process lease and reloads the stored
 * row. It then either adopts a pair another process already rotated, or calls the refresh endpoint
 * and saves the result. State changes happen under _sync and bump generation counters that let an
 * in-flight refresh detect it is stale; SessionChanged is raised only after the lock is released.
 */
namespace BelneDor.Services.Api;

/// <summary>Concurrency-safe launcher session lifecycle with one serialized refresh operation.</summary>
public sealed class LauncherAuthService : IDisposable
{
    private readonly ILauncherIdentityApi _api;
    private readonly ILauncherSessionStore _store;
    private readonly Func<DateTimeOffset> _clock;
    private readonly string _deviceName;
    private readonly object _sync = new();
    private LauncherAuthTokens? _session;
    /// <summary>
    /// The refresh in flight, shared by all concurrent EnsureFreshAsync callers; when it is null or
    /// completed, the next caller starts a new one.
    /// </summary>
    private Task<LauncherAuthTokens>? _refreshTask;
    /// <summary>
    /// Bumped on sign-in, on clearing, on a failed save and when a sibling's pair is adopted; a
    /// refresh started under an older value throws auth_session_changed instead of installing its
    /// result.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Bumped whenever the signed-in account may have changed, including every clear and any
    /// refresh whose identity cannot be proven equal; callers pair it with the session from
    /// CaptureAccount to detect a switch.
    /// </summary>
    private long _accountGeneration;
    private bool _disposed;

    public LauncherAuthService(ILauncherIdentityApi api) : this(api, new ProtectedLauncherSessionStore()) { }

    internal LauncherAuthService(ILauncherIdentityApi api, ILauncherSessionStore store, Func<DateTimeOffset>? clock = null, string deviceName = "PS Play Windows")
    {
        _api = api;
        _store = store;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _deviceName = deviceName;
        try
        {
            // An unreadable or corrupt store is deleted so the service starts signed out instead
            // of failing construction; only LauncherApiException is handled here.
            _session = store.Load();
        }
        catch (LauncherApiException)
        {
            store.Delete();
            _session = null;
        }
    }

    public event EventHandler? SessionChanged;
    public LauncherAuthTokens? CurrentSession { get { lock (_sync) return _session; } }
    public bool IsSignedIn => CurrentSession is not null;

    /// <summary>
    /// Reads the session and account generation under one lock so the pair is consistent; comparing
    /// the generation later shows whether a different account was installed in the meantime.
    /// </summary>
    internal (LauncherAuthTokens? Account, long Generation) CaptureAccount()
    {
        lock (_sync)
        {
            return (_session, _accountGeneration);
        }
    }

    public Task<LauncherDeviceAuthorizationChallenge> BeginDeviceAuthorizationAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        return _api.BeginDeviceAuthorizationAsync(_deviceName, cancellationToken);
    }

    public async Task<LauncherDevicePollResult> PollDeviceAuthorizationAsync(string deviceCode, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        var result = await _api.PollDeviceAuthorizationAsync(deviceCode, cancellationToken).ConfigureAwait(false);
        // Only an Authorized poll installs a session; other statuses are returned untouched, and
        // an Authorized result without tokens is treated as an invalid response.
        if (result.Status == LauncherDevicePollStatus.Authorized)
        {
            var session = result.Session ?? throw new LauncherApiException("invalid_device_poll_response");
            ReplaceSession(session);
        }
        return result;
    }

    public Task<LauncherCaptchaChallenge> GetCaptchaChallengeAsync(string action, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        return _api.GetCaptchaChallengeAsync(action, cancellationToken);
    }

    public Task<LauncherOtpChallenge> RequestOtpAsync(string mobile, LauncherCaptchaProof captcha, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        return _api.RequestOtpAsync(mobile, captcha, cancellationToken);
    }

    public async Task<LauncherAuthTokens> VerifyOtpAsync(Guid challengeId, string code, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        var session = await _api.VerifyOtpAsync(challengeId, code, _deviceName, cancellationToken).ConfigureAwait(false);
        ReplaceSession(session);
        return session;
    }

    public async Task<LauncherAuthTokens> PasswordLoginAsync(string login, string password, LauncherCaptchaProof captcha, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        var session = await _api.PasswordLoginAsync(login, password, captcha, _deviceName, cancellationToken).ConfigureAwait(false);
        ReplaceSession(session);
        return session;
    }

    /// <summary>Executes an authorized API operation with one no-mutation retry after auth_required.</summary>
    public async Task<T> ExecuteAuthorizedAsync<T>(Func<string, CancellationToken, Task<T>> operation, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(operation);
        var session = await EnsureFreshAsync(false, null, cancellationToken).ConfigureAwait(false);
        try
        {
            return await operation(session.AccessToken, cancellationToken).ConfigureAwait(false);
        }
        catch (LauncherApiException exception) when (exception.Code == "auth_required")
        {
            // Passing the rejected token lets EnsureFreshAsync skip the refresh if another caller
            // has already replaced it. The operation is then retried exactly once, and a second
            // auth_required propagates to the caller.
            session = await EnsureFreshAsync(true, session.AccessToken, cancellationToken).ConfigureAwait(false);
            return await operation(session.AccessToken, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Refreshes the session before the operation runs, so it carries a token the server has just
    /// re-issued rather than one that is merely unexpired.
    /// </summary>
    public async Task<T> RevalidateAndExecuteAsync<T>(Func<string, CancellationToken, Task<T>> operation, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(operation);
        var session = await EnsureFreshAsync(true, null, cancellationToken).ConfigureAwait(false);
        return await operation(session.AccessToken, cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> LogoutAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        var session = CurrentSession;
        var serverAcknowledged = false;
        try
        {
            if (session is not null)
            {
                await _api.LogoutAsync(session.AccessToken, cancellationToken).ConfigureAwait(false);
                serverAcknowledged = true;
            }
        }
        finally
        {
            // Local tokens are cleared even when the server call throws or is cancelled, and
            // SessionChanged fires even if nobody was signed in; the return value only says
            // whether the server call completed.
            ClearSession();
        }
        return serverAcknowledged;
    }

    internal async Task<LauncherAuthTokens> EnsureFreshAsync(bool force, string? rejectedAccessToken, CancellationToken cancellationToken)
    {
        Task<LauncherAuthTokens> refresh;
        lock (_sync)
        {
            ThrowIfDisposed();
            var current = _session ?? throw new LauncherApiException("auth_required");
            // If the current token differs from the rejected one, another caller has already
            // refreshed or signed in again, so the new token is returned without another refresh.
            if (rejectedAccessToken is not null && !string.Equals(current.AccessToken, rejectedAccessToken, StringComparison.Ordinal))
            {
                return current;
            }
            // Without force, tokens with more than 60 seconds left are reused. For example, at
            // 12:00:00 an expiry of 12:00:45 falls inside the window and triggers a refresh, while
            // 12:01:30 does not.
            if (!force && current.AccessExpiresAt > _clock().AddSeconds(60))
            {
                return current;
            }
            // Joining an unfinished task keeps this service to one refresh at a time; the
            // generation captured here is what RefreshCoreAsync later checks for staleness.
            if (_refreshTask is null || _refreshTask.IsCompleted)
            {
                _refreshTask = RefreshCoreAsync(current, _generation);
            }
            refresh = _refreshTask;
        }

        try
        {
            // Cancellation only stops this caller from waiting; the shared refresh keeps running
            // because it is started without a cancellation token.
            return await refresh.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // A task is dropped only when it has finished and is still the registered one, so a
            // newer refresh started by another caller is not discarded.
            if (refresh.IsCompleted)
            {
                lock (_sync)
                {
                    if (ReferenceEquals(_refreshTask, refresh))
                    {
                        _refreshTask = null;
                    }
                }
            }
        }
    }

    private async Task<LauncherAuthTokens> RefreshCoreAsync(LauncherAuthTokens snapshot, int generation)
    {
        try
        {
            // The OS-backed lease is the whole refresh critical section across all
            // PS Play processes: reload, validate the exact stale-use snapshot,
            // report token presentation, then persist the rotated atomically.
            // Holding the lease this long trades brief sibling waiting for
            // simpler, fail-closed rotation ownership. A sibling that already
            // persisted a newer pair wins; otherwise the errored network
            // presentation is final and may never be retried as a concurrent race.
            using var refreshLease = await _store.AcquireRefreshLeaseAsync(CancellationToken.None).ConfigureAwait(false);
            // Reloading under the lease sees any pair another process saved after the snapshot was
            // taken; an empty store means the session was removed elsewhere, so local state is
            // cleared too.
            var current = _store.Load();
            if (current is null)
            {
                ClearSessionIfCurrent(snapshot);
                throw new LauncherApiException("auth_required");
            }
            // A different stored refresh token means a sibling already rotated the pair. That pair
            // is adopted without contacting the server, unless this service has since been
            // disposed or its session replaced.
            if (!string.Equals(current.RefreshToken, snapshot.RefreshToken, StringComparison.Ordinal))
            {
                current.Validate(_clock());
                lock (_sync)
                {
                    if (_disposed || generation != _generation)
                    {
                        throw new LauncherApiException("auth_session_changed");
                    }
                    if (!SameKnownAccount(snapshot, current))
                    {
                        _accountGeneration++;
                    }
                    _session = current;
                    _generation++;
                }
                SessionChanged?.Invoke(this, EventArgs.Empty);
                return current;
            }

            // Called without a cancellation token, so a cancelled caller cannot abandon the
            // request halfway once the refresh token has been presented.
            var refreshed = await _api.RefreshAsync(snapshot.RefreshToken, _deviceName, CancellationToken.None).ConfigureAwait(false);
            refreshed.Validate(_clock());
            // Two known but different identities abort the refresh and clear the session; a
            // snapshot without identity accepts whatever identity the response carries.
            if (DifferentKnownAccounts(snapshot, refreshed))
            {
                ClearSessionIfCurrent(snapshot);
                throw new LauncherApiException("auth_session_changed");
            }
            lock (_sync)
            {
                // Rechecked after the network call: a sign-in, logout, dispose or other rotation
                // during the request discards this result without saving it.
                if (_disposed || generation != _generation || _session is null || !string.Equals(_session.RefreshToken, snapshot.RefreshToken, StringComparison.Ordinal))
                {
                    throw new LauncherApiException("auth_session_changed");
                }
                try
                {
                    _store.Save(refreshed);
                }
                catch
                {
                    // If persisting fails, disk and memory are both cleared and the service ends
                    // signed out, rather than keeping a row with the refresh token that was just
                    // sent.
                    _store.Delete();
                    _session = null;
                    _generation++;
                    _accountGeneration++;
                    throw;
                }
                // An identity that cannot be shown to be equal, such as the first identity after a
                // legacy row, still counts as an account change for CaptureAccount users.
                if (!SameKnownAccount(snapshot, refreshed))
                {
                    _accountGeneration++;
                }
                _session = refreshed;
            }
            SessionChanged?.Invoke(this, EventArgs.Empty);
            return refreshed;
        }
        catch (LauncherApiException exception) when (exception.Code == "auth_required")
        {
            // Covers both the empty-store case above and a server rejection of the refresh token;
            // only the session that started this refresh is cleared.
            ClearSessionIfCurrent(snapshot);
            throw;
        }
    }

    private static bool SameKnownAccount(LauncherAuthTokens first, LauncherAuthTokens second)
    {
        // Older pre-upgrade rows intentionally expose no account identity.
        // Accepting a definite refresh response lets the launcher finish an
        // explicit legacy migration, then cryptographically bind every later
        // account to its identity. Concurrently receiving two *different*
        // identities remains fail-closed.
        return TryPublicId(first, out var firstId) && TryPublicId(second, out var secondId) && firstId == secondId;
    }

    private static bool DifferentKnownAccounts(LauncherAuthTokens first, LauncherAuthTokens second)
    {
        // True only when both identities are known and differ; an unknown side gives false, so
        // legacy rows never trigger this mismatch.
        return TryPublicId(first, out var firstId) && TryPublicId(second, out var secondId) && firstId != secondId;
    }

    private static bool TryPublicId(LauncherAuthTokens session, out Guid publicId)
    {
        // Accepts only the hyphenated 36-character form and rejects Guid.Empty, so a missing or
        // malformed id counts as unknown.
        return Guid.TryParseExact(session.Identity?.PublicId, "D", out publicId) && publicId != Guid.Empty;
    }

    private void ReplaceSession(LauncherAuthTokens session)
    {
        // Validation happens before the lock and the save happens before memory changes, so a
        // rejected or unsaved session leaves the previous state in place.
        session.Validate(_clock());
        lock (_sync)
        {
            ThrowIfDisposed();
            _store.Save(session);
            _session = session;
            _generation++;
            _accountGeneration++;
            // Dropping any in-flight refresh makes the next EnsureFreshAsync start one for the new
            // tokens, while the old task fails its generation check.
            _refreshTask = null;
        }
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ClearSessionIfCurrent(LauncherAuthTokens snapshot)
    {
        var changed = false;
        lock (_sync)
        {
            // Matching on the refresh token keeps a session installed after the snapshot, such as
            // a fresh sign-in, from being wiped by an old refresh's failure.
            if (_session is not null && string.Equals(_session.RefreshToken, snapshot.RefreshToken, StringComparison.Ordinal))
            {
                _store.Delete();
                _session = null;
                _generation++;
                _accountGeneration++;
                changed = true;
            }
        }
        if (changed)
        {
            SessionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void ClearSession()
    {
        lock (_sync)
        {
            _store.Delete();
            _session = null;
            _generation++;
            _accountGeneration++;
            _refreshTask = null;
        }
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// Only marks the service disposed. Calls guarded by ThrowIfDisposed then throw
    /// ObjectDisposedException, and a running refresh ends with auth_session_changed instead of
    /// installing tokens.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            _disposed = true;
        }
    }
}
