/*
 * Keeps the signed-in account's game library in step with the server and reports operator-trusted
 * installations to it. Every operation captures the account generation when it starts and runs one
 * at a time behind a semaphore. It rechecks that generation before calling the server and before
 * handing results to the UI through the dispatch callback, so a response meant for an earlier
 * account is dropped. A session change clears the displayed library and the reported-installation
 * set and then triggers a refresh, while a 30-second timer refreshes in the background. Public
 * calls start fire-and-forget tasks that are kept in a pending set, which DisposeAsync cancels and
 * awaits.
 */
using BelneDor.Services.Api;

namespace BelneDor.Services.Games;

/// <summary>
/// Reconciles the signed-in account library and its canonical installation observations with the
/// server, keeping every result bound to the account that requested it.
/// </summary>
internal sealed class LauncherCloudLibraryCoordinator : IAsyncDisposable
{
    private readonly LauncherAuthService _auth;
    private readonly ILauncherGameCommunityApi _api;
    private readonly Action<IReadOnlyList<string>> _apply;
    private readonly Action<string> _feedback;
    private readonly Action<Action> _dispatch;
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Admits one server operation at a time, across refreshes, membership changes and installation
    /// reports.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards _pending and _reported, along with the _generation and _disposed updates made by
    /// SessionChanged and DisposeAsync.
    /// </summary>
    private readonly object _sync = new();
    private readonly HashSet<Task> _pending = [];
    /// <summary>
    /// Keys of installations already reported, in the form generation:artifactId:version.
    /// </summary>
    private readonly HashSet<string> _reported = new(StringComparer.Ordinal);
    private readonly Task _poll;
    /// <summary>
    /// Last account generation seen by SessionChanged, used to ignore repeated notifications for
    /// the same account.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Holds 1 while a refresh is running and 0 otherwise. It is set with Interlocked so that
    /// overlapping refresh requests collapse into the one already running.
    /// </summary>
    private int _refreshing;
    private bool _disposed;

    /// <summary>Starts synchronization for the account current when the coordinator is created.</summary>
    public LauncherCloudLibraryCoordinator(
        LauncherAuthService auth,
        ILauncherGameCommunityApi api,
        Action<IReadOnlyList<string>> apply,
        Action<string> feedback,
        Action<Action> dispatch)
    {
        _auth = auth;
        _api = api;
        _apply = apply;
        _feedback = feedback;
        _dispatch = dispatch;
        _generation = auth.CaptureAccount().Generation;
        _auth.SessionChanged += SessionChanged;
        // The poll loop runs until DisposeAsync cancels _lifetime. The first refresh follows at
        // once instead of waiting for the first 30-second tick.
        _poll = PollAsync();
        Refresh();
    }

    /// <summary>Reconciles local state with the server.</summary>
    public void Refresh() => Track(RefreshCoreAsync());

    /// <summary>Persists an explicit wishlist or owned-library membership change.</summary>
    public void ChangeMembership(string slug, bool added) => Track(ChangeMembershipAsync(slug, added));

    /// <summary>Reports a locally verified operator-selected installation to the account.</summary>
    public void ReportInstallation(GameInstallationInspection inspection)
    {
        // Only ready inspections of operator-trusted records are reported; verified installs are
        // not sent.
        if (inspection.IsReady && inspection.Record?.TrustState == GamePackageTrustState.OperatorTrusted)
        {
            Track(ReportInstallationAsync(inspection.Record));
        }
    }

    /// <summary>
    /// True only while the coordinator is not disposed, the user is signed in, and the account
    /// generation still equals the one captured when the operation began.
    /// </summary>
    private bool IsCurrent(long generation) => !_disposed && _auth.IsSignedIn && _auth.CaptureAccount().Generation == generation;

    /// <summary>
    /// The check is repeated inside the dispatched callback because the account may change between
    /// the server reply and the moment the callback runs.
    /// </summary>
    private void Publish(long generation, IReadOnlyList<string> slugs) => _dispatch(() =>
    {
        if (IsCurrent(generation))
        {
            _apply(slugs);
        }
    });

    private void Failure(long generation) => _dispatch(() =>
    {
        if (IsCurrent(generation))
        {
            _feedback("GameLibrarySyncRetry");
        }
    });

    private void SessionChanged(object? sender, EventArgs args)
    {
        var generation = _auth.CaptureAccount().Generation;
        lock (_sync)
        {
            // A repeated notification for the same generation is ignored. Otherwise, clearing
            // _reported lets the new account receive its own installation reports.
            if (_disposed || generation == _generation)
            {
                return;
            }
            _generation = generation;
            _reported.Clear();
        }
        // The stale library is blanked at once, before the new account's list arrives.
        _dispatch(() =>
        {
            if (!_disposed && _auth.CaptureAccount().Generation == generation)
            {
                _apply([]);
            }
        });
        Refresh();
    }

    private async Task RefreshCoreAsync()
    {
        // If a refresh is already running, this call returns without queuing anything. The finally
        // block below catches up if the account changed in the meantime.
        if (_disposed || !_auth.IsSignedIn || Interlocked.Exchange(ref _refreshing, 1) != 0)
        {
            return;
        }
        var generation = _auth.CaptureAccount().Generation;
        var entered = false;
        try
        {
            await _gate.WaitAsync(_lifetime.Token).ConfigureAwait(false);
            entered = true;
            if (!IsCurrent(generation))
            {
                return;
            }
            var slugs = await LoadAsync(generation, _lifetime.Token).ConfigureAwait(false);
            Publish(generation, slugs);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Cancellations end quietly. Any other failure shows retry feedback, but only if the
            // same account is still current.
            Failure(generation);
        }
        finally
        {
            if (entered)
            {
                _gate.Release();
            }
            Interlocked.Exchange(ref _refreshing, 0);
            // Worked case: a refresh for generation 4 is running when the account changes to 5.
            // SessionChanged's Refresh returns early because _refreshing is 1, so this check
            // starts the refresh for generation 5 once the flag is cleared.
            if (!_disposed && _auth.IsSignedIn && _auth.CaptureAccount().Generation != generation)
            {
                Refresh();
            }
        }
    }

    /// <summary>
    /// The generation is checked again inside the authorized callback. A mismatch throws
    /// cancellation, so callers drop the result without showing an error.
    /// </summary>
    private Task<IReadOnlyList<string>> LoadAsync(long generation, CancellationToken token) =>
        _auth.ExecuteAuthorizedAsync(
            (access, ct) =>
            {
                if (!IsCurrent(generation))
                {
                    throw new OperationCanceledException(ct);
                }
                return _api.GetLibraryAsync(access, ct);
            },
            token);

    /// <summary>
    /// Not coalesced by _refreshing: it waits on the gate, writes the change, then reloads and
    /// publishes the whole library so the UI shows the server's resulting list.
    /// </summary>
    private async Task ChangeMembershipAsync(string slug, bool added)
    {
        var generation = _auth.CaptureAccount().Generation;
        var entered = false;
        try
        {
            await _gate.WaitAsync(_lifetime.Token).ConfigureAwait(false);
            entered = true;
            if (!IsCurrent(generation))
            {
                return;
            }
            await _auth.ExecuteAuthorizedAsync(
                async (access, ct) =>
                {
                    if (!IsCurrent(generation))
                    {
                        throw new OperationCanceledException(ct);
                    }
                    await _api.SetLibraryMembershipAsync(slug, added, access, ct).ConfigureAwait(false);
                    return true;
                },
                _lifetime.Token).ConfigureAwait(false);
            var slugs = await LoadAsync(generation, _lifetime.Token).ConfigureAwait(false);
            Publish(generation, slugs);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            Failure(generation);
        }
        finally
        {
            if (entered)
            {
                _gate.Release();
            }
        }
    }

    private async Task ReportInstallationAsync(InstalledGameRecord record)
    {
        var generation = _auth.CaptureAccount().Generation;
        // Including the generation keeps a report made for one account from suppressing the same
        // artifact and version for another account.
        var key = $"{generation}:{record.ArtifactId:D}:{record.Version}";
        var entered = false;
        try
        {
            await _gate.WaitAsync(_lifetime.Token).ConfigureAwait(false);
            entered = true;
            lock (_sync)
            {
                // Checked only after entering the gate, so two queued reports with the same key
                // cannot both reach the server.
                if (_reported.Contains(key))
                {
                    return;
                }
            }
            if (!IsCurrent(generation))
            {
                return;
            }
            await _auth.ExecuteAuthorizedAsync(
                async (access, ct) =>
                {
                    if (!IsCurrent(generation))
                    {
                        throw new OperationCanceledException(ct);
                    }
                    await _api.ReportInstallationAsync(record.GameSlug, record.ArtifactId, record.Version, access, ct)
                        .ConfigureAwait(false);
                    return true;
                },
                _lifetime.Token).ConfigureAwait(false);
            // The key is recorded only after the server accepted the report and the account is
            // unchanged. Report failures are swallowed without feedback, and because their key is
            // never recorded, a later call retries them.
            lock (_sync)
            {
                if (IsCurrent(generation))
                {
                    _reported.Add(key);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
        finally
        {
            if (entered)
            {
                _gate.Release();
            }
        }
    }

    private async Task PollAsync()
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
            // Each tick awaits its refresh before waiting for the next tick, so polls never
            // overlap; cancelling _lifetime ends the loop.
            while (await timer.WaitForNextTickAsync(_lifetime.Token).ConfigureAwait(false))
            {
                await RefreshCoreAsync().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void Track(Task task)
    {
        lock (_sync)
        {
            // The task is added before its remover starts, so the removal can never run ahead of
            // the add; tasks that are already complete are never stored.
            if (!task.IsCompleted)
            {
                _pending.Add(task);
            }
        }
        _ = RemoveWhenDoneAsync(task);
    }

    private async Task RemoveWhenDoneAsync(Task task)
    {
        try
        {
            // Exceptions are swallowed here; the tracked operations catch and handle their own
            // failures.
            await task.ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
        finally
        {
            lock (_sync)
            {
                _pending.Remove(task);
            }
        }
    }

    /// <summary>Stops future work, unsubscribes from account changes and waits for in-flight work.</summary>
    public async ValueTask DisposeAsync()
    {
        Task[] inFlight;
        lock (_sync)
        {
            // Only the first call disposes. Setting _disposed under the lock stops SessionChanged
            // from acting, and the snapshot of pending tasks is taken at the same moment.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _auth.SessionChanged -= SessionChanged;
            _lifetime.Cancel();
            inFlight = [.. _pending];
        }
        try
        {
            await Task.WhenAll(inFlight.Append(_poll)).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
        // The gate and token source are disposed only after the poll loop and the snapshot of
        // tracked tasks have finished.
        _gate.Dispose();
        _lifetime.Dispose();
    }
}
