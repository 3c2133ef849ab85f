/*
 * Spaces byte transfers out to a configured rate by keeping one shared reservation end time. Each
 * Reserve pushes that time forward by the bytes' share of a second and returns when the caller may
 * proceed. A null rate turns limiting off.
 */
namespace BelneDor.Services.Downloads;
internal sealed class DownloadBandwidthLimiter
{
    private readonly object _sync = new();
    private long? _bytesPerSecond;
    private DateTimeOffset? _reservedUntil;

    public DownloadBandwidthLimiter(long? bytesPerSecond)
    {
        if (bytesPerSecond is <= 0) throw new ArgumentOutOfRangeException(nameof(bytesPerSecond));
        _bytesPerSecond = bytesPerSecond;
    }

    public long? BytesPerSecond { get { lock (_sync) return _bytesPerSecond; } }
    public bool IsEnabled => BytesPerSecond is not null;

    public bool SetBytesPerSecond(long? bytesPerSecond)
    {
        if (bytesPerSecond is <= 0) throw new ArgumentOutOfRangeException(nameof(bytesPerSecond));
        lock (_sync)
        {
            if (_bytesPerSecond == bytesPerSecond) return false;
            _bytesPerSecond = bytesPerSecond;
            // Dropping the queued reservation makes the new rate apply from the next Reserve call.
            _reservedUntil = null;
            return true;
        }
    }

    public DateTimeOffset Reserve(int bytes, DateTimeOffset now)
    {
        lock (_sync)
        {
            if (_bytesPerSecond is not { } bytesPerSecond) return now;
            // Reservations queue behind earlier ones that are still in the future, so concurrent
            // callers add up; at 1000 bytes per second, two 500-byte calls at the same instant get
            // now+0.5s and now+1s.
            var start = _reservedUntil is { } reserved && reserved > now ? reserved : now;
            var duration = TimeSpan.FromSeconds(bytes / (double)bytesPerSecond);
            _reservedUntil = start + duration;
            return _reservedUntil.Value;
        }
    }
}
