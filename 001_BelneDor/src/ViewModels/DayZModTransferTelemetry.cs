/*
 * Turns a stream of mod operation progress reports into a smoothed transfer speed and an estimated
 * time remaining. Observe and Reset share the sample state under one lock, and Current holds the
 * last snapshot produced. Any stage other than downloading clears the state. A first sample, or a
 * drop in transferred bytes, starts measuring again and returns no figures. The clock can be
 * passed in, so timing can be driven by a fixed time source.
 */
using BelneDor.Services.Games;

namespace BelneDor.ViewModels;

internal sealed record DayZModTransferSnapshot(
    double? BytesPerSecond,
    TimeSpan? EstimatedRemaining);

internal sealed class DayZModTransferTelemetry
{
    private readonly Func<DateTimeOffset> _clock;
    private readonly object _sync = new();
    private DateTimeOffset? _lastSampleAt;
    private long _lastBytes;
    private double? _smoothedBytesPerSecond;

    /// <summary>
    /// Starts empty, and both values stay null until two samples at least 0.2 seconds apart show
    /// bytes moving.
    /// </summary>
    public DayZModTransferSnapshot Current { get; private set; } = new(null, null);

    public DayZModTransferTelemetry(Func<DateTimeOffset>? clock = null)
    {
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public DayZModTransferSnapshot Observe(DayZModOperationProgress progress)
    {
        lock (_sync)
        {
            // ObserveCore can call Reset, which takes the same lock again; C# Monitor locks are
            // reentrant, so this does not deadlock.
            return ObserveCore(progress);
        }
    }

    private DayZModTransferSnapshot ObserveCore(DayZModOperationProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        if (progress.Stage != DayZModOperationStage.Downloading)
        {
            Reset();
            return Current;
        }

        var now = _clock();
        if (_lastSampleAt is null || progress.BytesTransferred < _lastBytes)
        {
            _lastSampleAt = now;
            _lastBytes = progress.BytesTransferred;
            _smoothedBytesPerSecond = null;
            return Current = new(null, null);
        }

        var elapsedSeconds = (now - _lastSampleAt.Value).TotalSeconds;
        var deltaBytes = progress.BytesTransferred - _lastBytes;
        // Samples that arrive less than 0.2 seconds after the baseline leave it unchanged, so
        // bytes keep adding up until the interval is long enough to give a rate.
        if (elapsedSeconds >= 0.2 && deltaBytes >= 0)
        {
            var sample = deltaBytes / elapsedSeconds;
            if (sample > 0.0 && double.IsFinite(sample))
            {
                // This is an exponential moving average that gives the new sample a weight of
                // 0.28. For example, a smoothed speed of 10 MB/s and a new sample of 20 MB/s give
                // 7.2 + 5.6 = 12.8 MB/s.
                _smoothedBytesPerSecond = _smoothedBytesPerSecond is null
                    ? sample
                    : (_smoothedBytesPerSecond.Value * 0.72) + (sample * 0.28);
            }

            _lastSampleAt = now;
            _lastBytes = progress.BytesTransferred;
        }

        // The ETA stays null when there is no speed yet, when the total is not above the bytes
        // transferred, or when the estimate is over 30 days. For example, 100 MB left at 12.8 MB/s
        // gives about 7.8 seconds.
        TimeSpan? eta = null;
        if (_smoothedBytesPerSecond is { } speed
            && speed > 0.0
            && progress.TotalBytes > progress.BytesTransferred)
        {
            var seconds = (progress.TotalBytes - progress.BytesTransferred) / speed;
            if (double.IsFinite(seconds)
                && seconds >= 0
                && seconds <= TimeSpan.FromDays(30).TotalSeconds)
            {
                eta = TimeSpan.FromSeconds(seconds);
            }
        }

        return Current = new(_smoothedBytesPerSecond, eta);
    }

    public void Reset()
    {
        lock (_sync)
        {
            _lastSampleAt = null;
            _lastBytes = 0;
            _smoothedBytesPerSecond = null;
            Current = new(null, null);
        }
    }
}
