/*
 * Runs a tunnel through a separate elevated broker process and shares a lease with it through
 * files in a per-session directory. StartAsync writes a request and a lease, then relaunches the
 * current executable with a broker flag. It then polls the broker's status file until the broker
 * reports running or stopped, or until 25 seconds pass. While a session is live, a background
 * heartbeat rewrites the lease every two seconds, and Renew, UpdateApplicationsAsync and
 * RequestStop change that same lease under _sync. _gate serializes start, application updates and
 * stop, and a failure in start or update tears the session down before the error is rethrown.
 */
using System.Runtime.ExceptionServices;
using System.Diagnostics;
using System.Security.Principal;

namespace BelneDor.Services.Beshkan;

public sealed class BeshkanTunnelHost : IBeshkanTunnelHost, IAsyncDisposable
{
    /// <summary>
    /// Serializes the long async operations (start, update, stop) so they cannot interleave; a
    /// SemaphoreSlim is used because it can be held across awaits, which a lock cannot.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards the lease, directory, id, counters and stop code, which the heartbeat task, the
    /// cancellation callback and public callers reach from different threads.
    /// </summary>
    private readonly object _sync = new();
    private Process? _broker;
    private Guid _id;
    private string? _directory;
    private BeshkanBrokerLease? _lease;
    private CancellationTokenSource? _heartbeatCancellation;
    private Task? _heartbeat;
    private BeshkanTraffic _last = new(0, 0);
    /// <summary>
    /// Error code thrown when a caller needs a live session and there is none; it is replaced as
    /// the session goes through start, failure or a broker-reported stop.
    /// </summary>
    private string _stopCode = "beshkan_disconnected";

    public bool IsRunning
    {
        get
        {
            lock (_sync)
            {
                // A session counts as running only with a lease that is not flagged to stop and
                // not expired, and a broker process that has not exited.
                if (_lease is null || _lease.Stop || _lease.ExpiresAt <= DateTimeOffset.UtcNow)
                    return false;
                // HasExited can throw when the process handle cannot be queried, and that case is
                // reported as not running.
                try { return _broker is { HasExited: false }; }
                catch { return false; }
            }
        }
    }

    public async Task StartAsync(
        string configuration,
        IReadOnlyList<string> executablePaths,
        DateTimeOffset expiresAt,
        long remainingBytes,
        CancellationToken cancellationToken = default,
        bool allowUnencryptedVless = false)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Any previous session is torn down first, so a host drives at most one broker session
            // at a time.
            await StopCoreAsync().ConfigureAwait(false);
            string[] paths = BeshkanCoreConfiguration.ValidatePaths(executablePaths, true);
            await BeshkanBrokerProtocol.VerifyCoreAsync(cancellationToken).ConfigureAwait(false);
            // A fresh id for each start ties the request, lease and status files to this session,
            // and a status carrying another id is rejected below.
            Guid id = Guid.NewGuid();
            string directory = BeshkanBrokerProtocol.SessionDirectory(id);
            BeshkanBrokerProtocol.CheckPath(directory);
            Directory.CreateDirectory(directory);
            CurrentUserAcl.ApplyToDirectory(directory);
            using Process current = Process.GetCurrentProcess();
            var request = new BeshkanBrokerRequest(
                1,
                id,
                current.Id,
                current.StartTime.ToUniversalTime().Ticks,
                configuration,
                paths,
                expiresAt,
                remainingBytes,
                allowUnencryptedVless);
            // The first lease has the stop flag off and selection revision 1, and it is validated
            // against zero counters before anything is written.
            var lease = new BeshkanBrokerLease(
                id,
                DateTimeOffset.UtcNow,
                expiresAt,
                remainingBytes,
                false,
                1,
                null);
            BeshkanBrokerProtocol.ValidateLease(lease, id, DateTimeOffset.UtcNow, new BeshkanTraffic(0, 0));
            string requestPath = Path.Combine(directory, "request.bin");
            BeshkanBrokerProtocol.WriteProtected(requestPath, request);
            BeshkanBrokerProtocol.WriteProtected(Path.Combine(directory, "lease.bin"), lease);
            string launcher = Environment.ProcessPath
                ?? throw new InvalidOperationException("beshkan_start_failed");
            // The broker is this same executable run with --beshkan-broker, so start is refused
            // unless the current process is that launcher.
            if (!string.Equals(Path.GetFileName(launcher), "PSPlay.exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("beshkan_launcher_required");
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            // When the process is already elevated, the broker starts directly with no window.
            // Otherwise the shell's runas verb is used, which needs UseShellExecute and shows an
            // elevation prompt.
            bool elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            var psi = new ProcessStartInfo(launcher)
            {
                UseShellExecute = !elevated,
                CreateNoWindow = elevated,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = AppContext.BaseDirectory
            };
            if (!elevated)
                psi.Verb = "runas";
            psi.ArgumentList.Add("--beshkan-broker");
            psi.ArgumentList.Add(requestPath);
            // Session state is published before the launch so that RequestStop and the heartbeat,
            // started next, act on this session; the stop code reads as a start failure until the
            // broker reports otherwise.
            lock (_sync)
            {
                _id = id;
                _directory = directory;
                _lease = lease;
                _last = new BeshkanTraffic(0, 0);
                _stopCode = "beshkan_start_failed";
            }
            using CancellationTokenRegistration cancellationRegistration = cancellationToken.Register(RequestStop);
            _heartbeatCancellation = new CancellationTokenSource();
            // The heartbeat starts before the broker launches, so the lease file carries a current
            // HeartbeatAt from the moment the broker can read it.
            _heartbeat = HeartbeatAsync(_heartbeatCancellation.Token);
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                _broker = Process.Start(psi) ?? throw new InvalidOperationException("beshkan_start_failed");
            }
            catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
            {
                throw new InvalidOperationException("beshkan_permission_cancelled");
            }
            using CancellationTokenSource waitCancellation =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Startup waits at most 25 seconds; on timeout the OperationCanceledException reaches
            // the catch below, which tears the session down.
            waitCancellation.CancelAfter(TimeSpan.FromSeconds(25));
            while (true)
            {
                waitCancellation.Token.ThrowIfCancellationRequested();
                // If the broker exited before reporting running, its status code is preferred,
                // with _stopCode as the fallback.
                if (_broker.HasExited)
                    throw new InvalidOperationException(ReadStopCode());
                try
                {
                    BeshkanBrokerStatus status = BeshkanBrokerProtocol.ReadStatus(directory);
                    if (status.Id != id)
                        throw new InvalidOperationException("beshkan_status_invalid");
                    if (status.State == "stopped")
                        throw new InvalidOperationException(status.Code);
                    if (status.State == "running")
                        return;
                }
                catch (FileNotFoundException)
                {
                    // The elevated broker creates its first status after verifying and starting.
                }
                await Task.Delay(200, waitCancellation.Token).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            // Capturing keeps the original stack trace across the awaited teardown. If
            // StopCoreAsync itself throws, for example beshkan_stop_pending, that exception
            // replaces the original. The trailing throw is never reached because capture.Throw
            // always throws.
            ExceptionDispatchInfo capture = ExceptionDispatchInfo.Capture(exception);
            await StopCoreAsync().ConfigureAwait(false);
            capture.Throw();
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs synchronously under _sync, including the status file read, and returns a completed
    /// task.
    /// </summary>
    public Task<BeshkanTraffic> ReadCountersAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            if (_directory is null)
                throw new InvalidOperationException(_stopCode);
            BeshkanBrokerStatus status = BeshkanBrokerProtocol.ReadStatus(_directory);
            // Counters may never go backwards, and the status must be under 8 seconds old. For
            // example, a last upload of 5000 followed by a status showing 4000 throws
            // beshkan_meter_unavailable.
            if (status.Id != _id || status.UploadedBytes < _last.UploadedBytes ||
                status.DownloadedBytes < _last.DownloadedBytes ||
                status.UpdatedAt < DateTimeOffset.UtcNow.AddSeconds(-8))
                throw new InvalidOperationException("beshkan_meter_unavailable");
            _last = new BeshkanTraffic(status.UploadedBytes, status.DownloadedBytes);
            // A broker-reported stop records the broker's code and flags the lease, so IsRunning
            // turns false and Renew throws that code; the counters are still returned.
            if (status.State == "stopped")
            {
                _stopCode = status.Code;
                if (_lease is not null)
                    _lease = _lease with { Stop = true };
            }
            return Task.FromResult(_last);
        }
    }

    public void Renew(DateTimeOffset expiresAt, long remainingBytes, BeshkanTraffic reportedCounters)
    {
        lock (_sync)
        {
            if (_lease is null || _lease.Stop)
                throw new InvalidOperationException(_stopCode);
            // Reported counters must be non-negative and no larger than the last counters read, so
            // a caller can only report traffic it has already seen through ReadCountersAsync.
            if (reportedCounters.UploadedBytes < 0 || reportedCounters.DownloadedBytes < 0 ||
                reportedCounters.UploadedBytes > _last.UploadedBytes ||
                reportedCounters.DownloadedBytes > _last.DownloadedBytes)
                throw new InvalidOperationException("beshkan_meter_invalid");
            // LimitBytes is cumulative: remaining 1000 with a reported total of 4000 gives 5000.
            // long.MaxValue is kept as is, and checked addition throws OverflowException instead
            // of wrapping. Renew changes only memory, and the next heartbeat writes the change to
            // the file within two seconds.
            BeshkanBrokerLease candidate = _lease with
            {
                ExpiresAt = expiresAt,
                LimitBytes = remainingBytes == long.MaxValue
                    ? long.MaxValue
                    : checked(remainingBytes + reportedCounters.TotalBytes),
                HeartbeatAt = DateTimeOffset.UtcNow
            };
            BeshkanBrokerProtocol.ValidateLease(candidate, _id, DateTimeOffset.UtcNow, _last);
            _lease = candidate;
        }
    }

    public async Task UpdateApplicationsAsync(
        IReadOnlyList<string> paths,
        DateTimeOffset expiresAt,
        long remainingBytes,
        BeshkanTraffic reportedCounters,
        CancellationToken ct)
    {
        // Paths are validated before the gate is taken, so bad input fails without tearing the
        // live session down.
        string[] nextPaths = BeshkanCoreConfiguration.ValidatePaths(paths, true);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            int revision;
            lock (_sync)
            {
                if (_lease is null || _lease.Stop || _directory is null || _broker is null)
                    throw new InvalidOperationException("beshkan_disconnected");
                // Renew takes _sync again, which Monitor allows on the same thread; if Renew
                // throws, the catch below stops the session.
                Renew(expiresAt, remainingBytes, reportedCounters);
                // The broker acknowledges a selection change by echoing this revision in its
                // status.
                revision = checked(_lease.SelectionRevision + 1);
                _lease = _lease with { SelectionRevision = revision, ExecutablePaths = nextPaths };
                // The lease is written at once so the broker does not wait for the next heartbeat
                // to see the new paths.
                BeshkanBrokerProtocol.WriteProtected(Path.Combine(_directory, "lease.bin"), _lease);
            }

            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            wait.CancelAfter(TimeSpan.FromSeconds(25));
            // Polls up to 25 seconds for a running status with the new revision; an exited broker,
            // a foreign id or a stopped state fails at once.
            while (true)
            {
                wait.Token.ThrowIfCancellationRequested();
                lock (_sync)
                {
                    if (_broker is null || _broker.HasExited || _directory is null)
                        throw new InvalidOperationException("beshkan_core_stopped");
                    BeshkanBrokerStatus status = BeshkanBrokerProtocol.ReadStatus(_directory);
                    if (status.Id != _id || status.State == "stopped")
                        throw new InvalidOperationException("beshkan_core_stopped");
                    if (status.SelectionRevision == revision &&
                        status.State == "running")
                        return;
                }
                await Task.Delay(150, wait.Token).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            ExceptionDispatchInfo capture = ExceptionDispatchInfo.Capture(exception);
            await StopCoreAsync().ConfigureAwait(false);
            capture.Throw();
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task HeartbeatAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
            do
            {
                lock (_sync)
                {
                    if (_lease is null || _directory is null)
                        return;
                    // Each tick refreshes HeartbeatAt and rewrites the whole lease, which carries
                    // any renewal or stop flag set since the previous tick. The loop ends once the
                    // lease has been cleared.
                    _lease = _lease with { HeartbeatAt = DateTimeOffset.UtcNow };
                    BeshkanBrokerProtocol.WriteProtected(Path.Combine(_directory, "lease.bin"), _lease);
                }
            }
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Any failure other than cancellation, such as a write error, flags the lease as
            // stopped with beshkan_launcher_disconnected, so IsRunning turns false and Renew
            // fails.
            lock (_sync)
            {
                _stopCode = "beshkan_launcher_disconnected";
                if (_lease is not null)
                    _lease = _lease with { Stop = true };
            }
        }
    }

    private string ReadStopCode()
    {
        try
        {
            // Prefers the code the broker wrote in its status and falls back to _stopCode when
            // there is no directory or the read fails.
            return _directory is null ? _stopCode : BeshkanBrokerProtocol.ReadStatus(_directory).Code;
        }
        catch
        {
            return _stopCode;
        }
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void RequestStop()
    {
        lock (_sync)
        {
            if (_lease is null || _directory is null)
                return;
            // Write errors are swallowed so a failed write cannot break teardown or the
            // cancellation callback that call this method.
            _lease = _lease with { Stop = true, HeartbeatAt = DateTimeOffset.UtcNow };
            try
            {
                BeshkanBrokerProtocol.WriteProtected(Path.Combine(_directory, "lease.bin"), _lease);
            }
            catch
            {
            }
        }
    }

    private async Task StopCoreAsync()
    {
        // The stop flag is written first. The heartbeat is then cancelled and awaited, so no tick
        // runs after the lease is cleared at the end.
        RequestStop();
        _heartbeatCancellation?.Cancel();
        if (_heartbeat is not null)
            await _heartbeat.ConfigureAwait(false);
        _heartbeatCancellation?.Dispose();
        _heartbeatCancellation = null;
        _heartbeat = null;
        if (_broker is not null)
        {
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(16));
            try
            {
                await _broker.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw new InvalidOperationException("beshkan_stop_pending");
            }
            _broker.Dispose();
            _broker = null;
        }
        if (_directory is not null)
        {
            // Only the request and lease files are removed, with errors ignored; the broker's
            // status file and the directory are left in place.
            foreach (string name in new[] { "request.bin", "lease.bin" })
                try { File.Delete(Path.Combine(_directory, name)); } catch {}
        }
        lock (_sync)
        {
            // Clearing the lease last makes IsRunning false and lets HeartbeatAsync and
            // RequestStop return early.
            _lease = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Goes through StopAsync so disposal waits its turn on _gate, and it can throw
        // beshkan_stop_pending like any stop.
        await StopAsync().ConfigureAwait(false);
    }
}
