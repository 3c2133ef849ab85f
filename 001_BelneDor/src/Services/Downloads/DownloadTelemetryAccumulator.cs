/*
 * Turns cumulative byte counts into smoothed and peak speed, a session average and an ETA, and
 * reports each snapshot through the context. A lock serializes calls, and bytes is the running
 * total that includes initialBytes.
 */
namespace BelneDor.Services.Downloads;

internal sealed class DownloadTelemetryAccumulator
{
    private readonly DownloadExecutionContext _context;
    private readonly long _totalBytes;
    private readonly long _initialBytes;
    private readonly DateTimeOffset _startedAt;
    private DateTimeOffset _lastAt;
    private long _lastBytes;
    private double _current;
    private double _peak;
    private readonly object _sync = new();

    public DownloadTelemetryAccumulator(
        DownloadExecutionContext context,
        long initialBytes,
        long totalBytes)
    {
        _context = context;
        _totalBytes = totalBytes;
        _initialBytes = initialBytes;
        _startedAt = context.UtcNow;
        _lastAt = _startedAt;
        _lastBytes = initialBytes;
    }

    public DownloadTransferTelemetry Observe(
        long bytes,
        int connections,
        long diskAvailable)
    {
        lock (_sync)
        {
            var now = _context.UtcNow;
            var elapsedSeconds = (now - _lastAt).TotalSeconds;
            var deltaBytes = bytes - _lastBytes;
            // A new speed sample needs at least one second since the last sample. A drop in the
            // count leaves the previous sample point in place.
            if (elapsedSeconds >= 1.0 && deltaBytes >= 0)
            {
                var observed = deltaBytes / elapsedSeconds;
                if (double.IsFinite(observed))
                {
                    // Exponential smoothing: with 1000 B/s current and 2000 B/s observed, the new
                    // value is 650 + 700 = 1350 B/s. Peak keeps the raw observation.
                    _current = _current <= 0
                        ? observed
                        : (_current * 0.65) + (observed * 0.35);
                    _peak = Math.Max(_peak, observed);
                }
                _lastAt = now;
                _lastBytes = bytes;
            }

            var wallSeconds = Math.Max(0.0, (now - _startedAt).TotalSeconds);
            // Counts only bytes gained since construction, so resumed bytes do not inflate the
            // average.
            var average = wallSeconds > 0
                ? Math.Max(0L, bytes - _initialBytes) / wallSeconds
                : 0.0;
            // Before the first sample, the average stands in for the current speed.
            var displayedSpeed = _current > 0 ? _current : average;
            // Null when speed is zero or the total is reached, and capped at 30 days. For example,
            // 10,000,000 bytes left at 2,000,000 B/s gives 5 seconds.
            TimeSpan? eta = displayedSpeed > 0 && bytes < _totalBytes
                ? TimeSpan.FromSeconds(Math.Min(
                    TimeSpan.FromDays(30).TotalSeconds,
                    (_totalBytes - bytes) / displayedSpeed))
                : null;
            var telemetry = new DownloadTransferTelemetry(
                connections,
                _current,
                _peak,
                average,
                bytes,
                _totalBytes,
                eta,
                diskAvailable,
                _context.IsThrottled,
                PackageTransferStage.Downloading);
            _context.Report(telemetry);
            return telemetry;
        }
    }
}
