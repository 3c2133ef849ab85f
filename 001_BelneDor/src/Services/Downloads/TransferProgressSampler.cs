/*
 * Throttles progress reports so that, for the same artifact, stage and attempt, about four per
 * second reach the wrapped receiver. A change in any of those three always goes through, and so
 * does a report that reaches its known total while the previous forwarded report had not.
 */
using System.Diagnostics;

namespace BelneDor.Services.Downloads;

internal sealed class TransferProgressSampler : IProgress<PackageTransferProgress>
{
    private readonly IProgress<PackageTransferProgress> _destination;
    private readonly Func<long> _timestamp;
    private readonly long _interval;
    private readonly object _gate = new();
    private PackageTransferProgress? _last;
    private long _lastAt;

    internal TransferProgressSampler(
        IProgress<PackageTransferProgress> destination,
        Func<long>? timestamp = null,
        long? frequency = null)
    {
        _destination = destination;
        _timestamp = timestamp ?? Stopwatch.GetTimestamp;
        // A quarter of the tick frequency: at 10,000,000 ticks per second the interval is
        // 2,500,000 ticks, or 250 ms. Max keeps it at least 1.
        _interval = Math.Max(1L, (frequency ?? Stopwatch.Frequency) / 4L);
    }

    /// <summary>
    /// Returns null or an existing sampler unchanged, so a receiver is never wrapped twice.
    /// </summary>
    internal static IProgress<PackageTransferProgress>? Wrap(IProgress<PackageTransferProgress>? progress) =>
        progress is null or TransferProgressSampler
            ? progress
            : new TransferProgressSampler(progress);

    /// <summary>
    /// Only System.Progress receivers are sampled; any other receiver gets every report.
    /// </summary>
    internal static IProgress<PackageTransferProgress>? WrapPresentation(IProgress<PackageTransferProgress>? progress) =>
        progress is not System.Progress<PackageTransferProgress>
            ? progress
            : Wrap(progress);

    public void Report(PackageTransferProgress value)
    {
        // The lock keeps the comparison with _last and its update together when reports arrive
        // from several threads.
        lock (_gate)
        {
            var now = _timestamp();
            // A report is dropped only if it matches the last forwarded key, is not a first
            // completion, and arrives within the interval. A completion 10 ms after a partial
            // report is still forwarded.
            if (_last is not null
                && value.ArtifactId == _last.ArtifactId
                && value.Stage == _last.Stage
                && value.Attempt == _last.Attempt
                && (value.TotalSizeBytes <= 0
                    || value.TotalBytesTransferred < value.TotalSizeBytes
                    || (_last.TotalSizeBytes == value.TotalSizeBytes
                        && _last.TotalBytesTransferred >= _last.TotalSizeBytes))
                && now - _lastAt < _interval)
            {
                return;
            }

            // Only forwarded reports update these, so the interval is counted from the last
            // delivered report.
            _last = value;
            _lastAt = now;
            _destination.Report(value);
        }
    }
}
