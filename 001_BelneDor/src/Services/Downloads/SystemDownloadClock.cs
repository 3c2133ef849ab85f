/*
 * Single shared clock that reads the real UTC time and waits with Task.Delay.
 */
namespace BelneDor.Services.Downloads;

public sealed class SystemDownloadClock : IDownloadClock
{
    public static SystemDownloadClock Instance { get; } = new();

    private SystemDownloadClock()
    {
    }

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        // Zero or negative delays finish at once without checking the token, which also keeps -1
        // ms from becoming an infinite Task.Delay wait.
        return delay <= TimeSpan.Zero ? Task.CompletedTask : Task.Delay(delay, cancellationToken);
    }
}
