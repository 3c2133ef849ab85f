/*
 * Turns a stream of download progress reports into a smoothed transfer rate and a time-remaining
 * estimate. Observe keeps the last sample for the current artifact and updates an exponential
 * moving average; Estimate divides the bytes still to come by that average. The clock can be
 * injected.
 */
using System;

using BelneDor.Services.Downloads;

namespace BelneDor.Services.Updates;

/// <summary>Smoothed transfer rate for visible update progress.</summary>
internal sealed record UpdateTransferSnapshot(double? BytesPerSecond, TimeSpan? EstimatedRemaining);

internal sealed class UpdateTransferTelemetry(Func<DateTimeOffset>? clock = null)
{
    private readonly Func<DateTimeOffset> _clock = clock ?? (() => DateTimeOffset.UtcNow);
    private Guid _artifactId = Guid.Empty;
    private DateTimeOffset? _lastSampleAt;
    private long _lastBytes;
    private double? _smoothedBytesPerSecond;

    public UpdateTransferSnapshot Observe(PackageTransferProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        // Stages other than downloading report the current figures without taking a sample.
        if (progress.Stage != PackageTransferStage.Downloading)
        {
            return new(_smoothedBytesPerSecond, Estimate(progress));
        }

        DateTimeOffset now = _clock();
        // A new artifact, the first call, or a byte count that went backwards restarts
        // measurement, and no figures are shown yet.
        if (_artifactId != progress.ArtifactId
            || _lastSampleAt is null
            || progress.TotalBytesTransferred < _lastBytes)
        {
            _artifactId = progress.ArtifactId;
            _lastSampleAt = now;
            _lastBytes = progress.TotalBytesTransferred;
            _smoothedBytesPerSecond = null;
            return new(null, null);
        }

        double elapsed = (now - _lastSampleAt.Value).TotalSeconds;
        long delta = progress.TotalBytesTransferred - _lastBytes;
        // Samples less than 0.2 s apart are not consumed; their bytes count toward the next
        // interval that is long enough.
        if (elapsed >= 0.20 && delta >= 0)
        {
            double instant = delta / elapsed;
            if (instant > 0 && double.IsFinite(instant))
            {
                // Weights 0.72 old and 0.28 new: with 1000 B/s smoothed and a 2000 B/s sample, the
                // rate becomes 720 + 560 = 1280 B/s.
                _smoothedBytesPerSecond = _smoothedBytesPerSecond is null
                    ? instant
                    : (_smoothedBytesPerSecond.Value * 0.72) + (instant * 0.28);
            }
            _lastSampleAt = now;
            _lastBytes = progress.TotalBytesTransferred;
        }
        return new(_smoothedBytesPerSecond, Estimate(progress));
    }

    private TimeSpan? Estimate(PackageTransferProgress progress)
    {
        if (_smoothedBytesPerSecond is not > 0
            || progress.TotalSizeBytes <= progress.TotalBytesTransferred)
        {
            return null;
        }
        double seconds = (progress.TotalSizeBytes - progress.TotalBytesTransferred)
            / _smoothedBytesPerSecond.Value;
        // Estimates beyond 30 days are dropped; 10 MB left at 1 MB/s gives 10 s.
        if (!double.IsFinite(seconds) || seconds is < 0 or > 30 * 24 * 3_600)
        {
            return null;
        }
        return TimeSpan.FromSeconds(seconds);
    }
}
