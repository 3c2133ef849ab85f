/*
 * Runs one Core child process per path set and reports traffic that keeps adding up across
 * restarts. StartAsync checks the paths and opens the verified core once. It then takes a free
 * loopback port, builds the config from the delegate and starts the process in a job object. It
 * writes the config to stdin and polls ReadAsync until the traffic endpoint answers.
 * ReplacePathsAsync takes a final reading, stops the child, stores Last as the offset and starts a
 * new child. StopAsync kills the process tree and waits for it to exit and for both output pipes
 * to drain.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace BelneDor.Services.Beshkan;

// Owns one Core process: its config goes in over stdin, stdout/stderr are drained, and traffic is read from a loopback port.
internal sealed class BeshkanCoreChild(Func<string[], int, string> configuration, Action validateStart) : IAsyncDisposable
{
    private Process? _process; private WindowsJobObject? _job; private FileStream? _verifiedCore; private readonly BeshkanTrafficReader _meter = new(null);
    private Task _output = Task.CompletedTask, _errors = Task.CompletedTask; private int _port; private bool _started; private BeshkanTraffic _offset = new(0, 0);
    internal BeshkanTraffic Last { get; private set; } = new(0, 0);
    internal bool IsRunning => _started && _process is { HasExited: false };
    internal async Task StartAsync(IReadOnlyList<string> paths, CancellationToken ct)
    {
        // Each instance holds at most one child, so calling StartAsync again without StopAsync
        // throws.
        if (_process is not null) throw new InvalidOperationException("beshkan_core_already_running");
        var validated = BeshkanCoreConfiguration.ValidatePaths(paths, true);
        _verifiedCore ??= await BeshkanBrokerProtocol.OpenVerifiedCoreAsync(ct).ConfigureAwait(false);
        // Binding port 0 lets the OS pick a free port, and the listener is stopped before launch
        // so the Core can bind that port.
        using var reservation = new TcpListener(IPAddress.Loopback, 0); reservation.Start(); _port = ((IPEndPoint)reservation.LocalEndpoint).Port; reservation.Stop();
        // validateStart runs before launch and again on every poll, so a throwing validator aborts
        // startup.
        var child = configuration(validated, _port); ct.ThrowIfCancellationRequested(); validateStart();
        // Any failure from here on, the startup timeout included, runs StopAsync before the error
        // is rethrown.
        _process = new Process { StartInfo = BeshkanBrokerProtocol.CoreStartInfo("run") };
        try
        {
            // _started is set only after Start succeeds, which lets StopAsync tell a launched
            // child from one that never ran.
            if (!_process.Start()) throw new InvalidOperationException("beshkan_start_failed"); _started = true; _job = new WindowsJobObject(); _job.Add(_process);
            // Both pipes are drained so the child cannot block on a full output buffer, and
            // StopAsync awaits these tasks.
            _output = _process.StandardOutput.BaseStream.CopyToAsync(Stream.Null); _errors = _process.StandardError.BaseStream.CopyToAsync(Stream.Null);
            // Closing stdin gives the child end-of-file right after the config.
            await _process.StandardInput.WriteAsync(child.AsMemory(), ct).ConfigureAwait(false); _process.StandardInput.Close();
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromSeconds(13));
            while (true)
            {
                deadline.Token.ThrowIfCancellationRequested(); validateStart();
                if (_process.HasExited) throw new InvalidOperationException("beshkan_core_stopped");
                // The first successful read means the endpoint is up and startup is done. HTTP, IO
                // and cancellation errors are retried every 150 ms until 13 seconds pass or the
                // caller cancels.
                try { await ReadAsync(deadline.Token).ConfigureAwait(false); return; }
                catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException) { deadline.Token.ThrowIfCancellationRequested(); }
                await Task.Delay(150, deadline.Token).ConfigureAwait(false);
            }
        }
        catch { await StopAsync().ConfigureAwait(false); throw; }
    }
    internal async Task<BeshkanTraffic> ReadAsync(CancellationToken ct)
    { // The native counter restarts with each Core process; the offset preserves the session total.
        if (!IsRunning) throw new InvalidOperationException("beshkan_core_stopped");
        var offset = _offset;
        var native = await _meter.ReadAsync(_port, ct).ConfigureAwait(false);
        Last = BeshkanTraffic.Accumulate(offset, native, Last);
        return Last;
    }
    // Path switches stop the running child, wait for it to exit, then start a fresh one. This never interleaves two Core configs.
    internal async Task ReplacePathsAsync(IReadOnlyList<string> paths, CancellationToken ct)
    {
        var validated = BeshkanCoreConfiguration.ValidatePaths(paths, true);
        // Commit the cumulative value before StopAsync, so the replacement child starts from that snapshot.
        await ReadAsync(ct).ConfigureAwait(false);
        // The offset is taken after StopAsync because its own final read may have moved Last
        // forward.
        await StopAsync().ConfigureAwait(false); _offset = Last; await StartAsync(validated, ct).ConfigureAwait(false);
    }
    internal async Task StopAsync()
    {
        // A process object that was never started is only disposed, with no reading and no kill.
        if (_process is null) return; if (!_started) { _process.Dispose(); _process = null; return; }
        // The final reading is best-effort, and errors are ignored so shutdown still goes ahead.
        try { if (IsRunning) await ReadAsync(CancellationToken.None).ConfigureAwait(false); } catch { }
        _job?.Dispose(); _job = null;
        // If exit or draining takes longer than 8 seconds, a pending-stop error is thrown and
        // _process stays set, so StopAsync can be called again.
        try { if (!_process.HasExited) _process.Kill(true); using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(8)); await _process.WaitForExitAsync(deadline.Token).ConfigureAwait(false); await Task.WhenAll(_output, _errors).WaitAsync(deadline.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw new InvalidOperationException("beshkan_stop_pending"); }
        _process.Dispose(); _process = null; _started = false;
    }
    /// <summary>
    /// The finally block releases the job, the verified core stream and the meter even when
    /// StopAsync throws.
    /// </summary>
    public async ValueTask DisposeAsync() { try { await StopAsync().ConfigureAwait(false); } finally { _job?.Dispose(); _verifiedCore?.Dispose(); _meter.Dispose(); } }
}
