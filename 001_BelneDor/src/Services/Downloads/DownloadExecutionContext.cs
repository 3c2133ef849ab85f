/*
 * Combines a file attempt's pause gates, schedule and bandwidth limiters into the gate that
 * workers pass before moving bytes, and routes telemetry to a callback. WaitUntilRunnableAsync
 * waits on the global pause, then the item pause, then the schedule. ThrottleAsync runs that wait
 * and then reserves the bytes with both limiters. Report remembers the latest telemetry and
 * forwards it unless a batch presentation lease is held; during a lease, ReportBatch sends
 * summaries built on the remembered value.
 */
namespace BelneDor.Services.Downloads;

/// <summary>
/// Per-attempt runtime dependencies and pause/resume state for one file attempt.
/// </summary>
internal sealed class DownloadExecutionContext
{
    private DownloadTransferTelemetry? _latestTelemetry;
    private bool _batchPresentation;
    private readonly IDownloadClock _clock;
    private readonly IDownloadSchedule _schedule;
    private readonly AsyncDownloadPauseGate _globalPause;
    private readonly AsyncDownloadPauseGate _itemPause;
    private readonly DownloadBandwidthLimiter _global;
    private readonly DownloadBandwidthLimiter? _perDownload;
    private readonly Action<DownloadTransferTelemetry> _telemetry;

    /// <summary>
    /// Only one lease can be held at a time, and disposing it clears the flag, so calling again
    /// before disposing throws.
    /// </summary>
    public IDisposable BeginBatchPresentation()
    {
        if (_batchPresentation)
            throw new InvalidOperationException("Batch presentation is already owned.");
        _batchPresentation = true;
        return new BatchPresentationLease(this);
    }

    private sealed class BatchPresentationLease(DownloadExecutionContext owner) : IDisposable
    {
        public void Dispose() => owner._batchPresentation = false;
    }

    public void ReportBatch(PackageTransferStage stage, long received, long total, double progress, int completed, int parts)
    {
        // When nothing has been reported yet, the base is an all-zero Downloading record that
        // carries only the current throttling state.
        var baseTelemetry = _latestTelemetry ?? new DownloadTransferTelemetry(0, 0, 0, 0, 0, 0, null, 0,
            IsThrottled, PackageTransferStage.Downloading, null, 0, 0);
        var downloading = stage == PackageTransferStage.Downloading;
        // Calls the callback directly, so the summary is sent even during a lease and never
        // replaces the remembered telemetry. Speed is kept only while downloading and ETA is
        // always cleared; received 120, total 100, progress 130 gives TotalBytes 120 and
        // OperationProgress 100.
        _telemetry(baseTelemetry with
        {
            Stage = stage,
            BytesTransferred = Math.Max(0, received), TotalBytes = Math.Max(received, total),
            CurrentBytesPerSecond = downloading ? baseTelemetry.CurrentBytesPerSecond : 0,
            EstimatedRemaining = null, OperationProgress = Math.Clamp(progress, 0, 100),
            CompletedParts = Math.Max(0, completed), TotalParts = Math.Max(0, parts)
        });
    }

    public void ReportStage(PackageTransferProgress progress)
    {
        var telemetry = progress.Telemetry ?? _latestTelemetry ?? new DownloadTransferTelemetry(0, 0, 0, 0,
            progress.TotalBytesTransferred, progress.TotalSizeBytes, null, 0, false,
            PackageTransferStage.Downloading, null, 0, 0);
        // Extracting takes byte counts from the package totals and zeroes speed and ETA, while
        // other stages change only Stage; going through Report means the result is suppressed
        // while a lease is held.
        Report(progress.Stage switch
        {
            PackageTransferStage.Extracting => telemetry with
            {
                Stage = progress.Stage, BytesTransferred = progress.TotalBytesTransferred,
                TotalBytes = progress.TotalSizeBytes, CurrentBytesPerSecond = 0, EstimatedRemaining = null
            },
            _ => telemetry with { Stage = progress.Stage }
        });
    }

    public DownloadExecutionContext(
        IDownloadClock clock,
        IDownloadSchedule schedule,
        AsyncDownloadPauseGate globalPause,
        AsyncDownloadPauseGate itemPause,
        DownloadBandwidthLimiter global,
        long? perDownloadBytesPerSecond,
        Action<DownloadTransferTelemetry> telemetry)
    {
        _clock = clock;
        _schedule = schedule;
        _globalPause = globalPause;
        _itemPause = itemPause;
        _global = global;
        // A per-download limiter exists only when a rate is given, and a zero or negative rate
        // throws from its constructor.
        _perDownload = perDownloadBytesPerSecond is { } bytesPerSecond
            ? new DownloadBandwidthLimiter(bytesPerSecond)
            : null;
        _telemetry = telemetry;
    }

    public DateTimeOffset UtcNow => _clock.UtcNow;
    public bool IsThrottled => _global.IsEnabled || _perDownload is not null;
    public bool IsPauseRequested => _globalPause.IsPaused || _itemPause.IsPaused;

    public async Task WaitUntilRunnableAsync(CancellationToken cancellationToken)
    {
        // Loops because a pause can start again during the schedule delay; it returns only after
        // both gates pass and the schedule reports no remaining delay.
        while (true)
        {
            await _globalPause.WaitAsync(cancellationToken).ConfigureAwait(false);
            await _itemPause.WaitAsync(cancellationToken).ConfigureAwait(false);
            var delay = _schedule.GetDelayUntilAllowed(_clock.UtcNow);
            if (delay <= TimeSpan.Zero) return;
            await _clock.DelayAsync(delay, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task ThrottleAsync(int bytes, CancellationToken cancellationToken)
    {
        if (bytes <= 0) return;
        await WaitUntilRunnableAsync(cancellationToken).ConfigureAwait(false);
        var now = _clock.UtcNow;
        var ready = now;
        // Both limiters are charged for the bytes, and the caller waits until the later of their
        // ready times.
        ready = Max(ready, _global.Reserve(bytes, now));
        if (_perDownload is not null) ready = Max(ready, _perDownload.Reserve(bytes, now));
        if (ready > now) await _clock.DelayAsync(ready - now, cancellationToken).ConfigureAwait(false);
    }

    public void Report(DownloadTransferTelemetry telemetry)
    {
        _latestTelemetry = telemetry;
        if (!_batchPresentation) _telemetry(telemetry);
    }

    private static DateTimeOffset Max(DateTimeOffset left, DateTimeOffset right) => left >= right ? left : right;
}
